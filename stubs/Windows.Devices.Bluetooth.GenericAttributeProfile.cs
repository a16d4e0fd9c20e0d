// Stand-in for Windows' GATT client and server, compiled only when the helper is not built for
// Windows. A hosting helper's service answers the joining helpers over loopback (see StubLink).
using System.Net;
using System.Net.Sockets;
using NearbyBluetoothStub;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

/// <summary>
/// Joining-side calls become StubGuestLink requests that the hosting side answers from its
/// GattLocalCharacteristic objects, and a host write waits until the host's handler responds or its
/// deferral completes. Unlike Windows, this GattCommunicationStatus has no AccessDenied value.
/// </summary>
public enum GattCommunicationStatus
{
    Success = 0,
    Unreachable = 1,
    ProtocolError = 2,
}

public enum GattSessionStatus
{
    Closed = 0,
}

[Flags]
public enum GattCharacteristicProperties : uint
{
    Write = 8,
    Notify = 16,
}

public enum GattWriteOption
{
    WriteWithResponse = 0,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    Notify = 1,
}

public enum GattServiceProviderAdvertisementStatus
{
    Created = 0,
    Stopped = 1,
    Started = 2,
    Aborted = 3,
    StartedWithoutAllAdvertisementData = 4,
}

public static class GattProtocolError
{
    public static byte InvalidPdu => 0x04;

    public static byte InsufficientAuthorization => 0x08;
}

public sealed record GattSessionStatusChangedEventArgs(GattSessionStatus Status);

public sealed record GattServiceProviderAdvertisementStatusChangedEventArgs(GattServiceProviderAdvertisementStatus Status);

public sealed record GattValueChangedEventArgs(IBuffer CharacteristicValue);

public sealed record GattWriteResult(GattCommunicationStatus Status);

public sealed record GattClientNotificationResult(GattCommunicationStatus Status);

public sealed record GattDeviceServicesResult(GattCommunicationStatus Status, IReadOnlyList<GattDeviceService> Services);

public sealed record GattCharacteristicsResult(GattCommunicationStatus Status, IReadOnlyList<GattCharacteristic> Characteristics);

public sealed record GattServiceProviderResult(BluetoothError Error, GattServiceProvider? ServiceProvider);

public sealed record GattLocalCharacteristicResult(BluetoothError Error, GattLocalCharacteristic? Characteristic);

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }
}

public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }

    public bool IsDiscoverable { get; set; }
}

public sealed class GattSession : IDisposable
{
    private int closed;

    internal GattSession(BluetoothDeviceId deviceId, ushort maxPduSize)
    {
        DeviceId = deviceId;
        MaxPduSize = maxPduSize;
    }

    public BluetoothDeviceId DeviceId { get; }

    public ushort MaxPduSize { get; }

    /// <summary>
    /// Setting MaintainConnection has no effect in this stub, and the link stays open either way;
    /// on Windows, true asks the system to hold the connection open.
    /// </summary>
    public bool MaintainConnection { get; set; }

    public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs>? SessionStatusChanged;

    public static Task<GattSession> FromDeviceIdAsync(BluetoothDeviceId deviceId)
    {
        var link = deviceId.Link ?? throw new ArgumentException("The stand-in has no link to that device.", nameof(deviceId));
        var session = new GattSession(deviceId, link.Mtu);
        link.Closed += session.Close;
        return Task.FromResult(session);
    }

    internal void Close()
    {
        if (Interlocked.Exchange(ref closed, 1) == 0)
            SessionStatusChanged?.Invoke(this, new GattSessionStatusChangedEventArgs(GattSessionStatus.Closed));
    }

    /// <summary>
    /// Dispose does nothing in this stub, so the session ends only when its link closes; on
    /// Windows, disposing a session releases it.
    /// </summary>
    public void Dispose()
    {
    }
}

// The joining side.

public sealed class GattDeviceService : IDisposable
{
    private readonly StubGuestLink link;

    internal GattDeviceService(StubGuestLink link) => this.link = link;

    /// <summary>
    /// The cache mode is ignored here, and every lookup goes to the host; on Windows, Cached may
    /// answer from the system's cache.
    /// </summary>
    public async Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
    {
        var (status, body) = await link.RequestAsync(StubFrameKind.FindCharacteristic, writer => writer.Write(characteristicUuid));
        var found = status == GattCommunicationStatus.Success && body!.ReadBoolean();
        return new GattCharacteristicsResult(status, found ? [new GattCharacteristic(characteristicUuid, link)] : []);
    }

    /// <summary>
    /// Dispose does nothing in this stub, unlike Windows, where it releases the service.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class GattCharacteristic
{
    private readonly Guid uuid;
    private readonly StubGuestLink link;

    internal GattCharacteristic(Guid uuid, StubGuestLink link)
    {
        this.uuid = uuid;
        this.link = link;
        link.Notified += (characteristicUuid, value) =>
        {
            if (characteristicUuid == uuid)
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new StubBuffer(value)));
        };
    }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    /// <summary>
    /// The write option is ignored, so every write waits for the host's answer, unlike
    /// WriteWithoutResponse on Windows. The value must be a StubBuffer, or the cast throws, whereas
    /// Windows accepts any IBuffer.
    /// </summary>
    public async Task<GattWriteResult> WriteValueWithResultAsync(IBuffer value, GattWriteOption writeOption)
    {
        var (status, _) = await link.RequestAsync(StubFrameKind.Write, writer =>
        {
            writer.Write(uuid);
            writer.WriteValue(((StubBuffer)value).Bytes);
        });
        return new GattWriteResult(status);
    }

    public async Task<GattWriteResult> WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        var (status, _) = await link.RequestAsync(StubFrameKind.Subscribe, writer =>
        {
            writer.Write(uuid);
            writer.Write((byte)clientCharacteristicConfigurationDescriptorValue);
        });
        return new GattWriteResult(status);
    }
}

// The hosting side.

public sealed class GattServiceProvider
{
    private readonly object advertisingLock = new();
    private TcpListener? listener;
    private string? advertisement;

    private GattServiceProvider(Guid serviceUuid) => Service = new GattLocalService(serviceUuid);

    public GattLocalService Service { get; }

    public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; }

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    public static Task<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
    {
        // Without an adapter that can take the peripheral role there is nothing to host on.
        return Task.FromResult(StubAdapterSettings.Read().CanHost
            ? new GattServiceProviderResult(BluetoothError.Success, new GattServiceProvider(serviceUuid))
            : new GattServiceProviderResult(BluetoothError.NotSupported, null));
    }

    /// <summary>
    /// The advertising parameters are ignored in this stub, while Windows applies IsConnectable and
    /// IsDiscoverable.
    /// </summary>
    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        lock (advertisingLock)
        {
            // As on Windows, advertising with the radio off aborts instead of throwing.
            if (!StubAdapterSettings.Read().RadioOn)
            {
                SetStatus(GattServiceProviderAdvertisementStatus.Aborted);
                return;
            }
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = AcceptLinksAsync(listener);
            advertisement = StubAir.Publish(((IPEndPoint)listener.LocalEndpoint).Port, Service.Uuid);
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
            SetStatus(GattServiceProviderAdvertisementStatus.Started);
        }
    }

    public void StopAdvertising()
    {
        lock (advertisingLock)
        {
            // Links already open stay open; only new joiners are no longer heard or let in.
            listener?.Stop();
            listener = null;
            if (advertisement is null) return;
            StubAir.Withdraw(advertisement);
            advertisement = null;
            AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
            SetStatus(GattServiceProviderAdvertisementStatus.Stopped);
        }
    }

    private void OnProcessExit(object? sender, EventArgs args) => StopAdvertising();

    private void SetStatus(GattServiceProviderAdvertisementStatus status)
    {
        AdvertisementStatus = status;
        AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs(status));
    }

    private async Task AcceptLinksAsync(TcpListener listening)
    {
        try
        {
            while (true)
            {
                _ = new StubHostLink(Service, await listening.AcceptTcpClientAsync()).RunAsync();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // StopAdvertising closed the listener.
        }
    }
}

public sealed class GattLocalService
{
    private readonly List<GattLocalCharacteristic> characteristics = [];

    internal GattLocalService(Guid uuid) => Uuid = uuid;

    internal Guid Uuid { get; }

    internal IReadOnlyList<GattLocalCharacteristic> Characteristics
    {
        get { lock (characteristics) return characteristics.ToArray(); }
    }

    public Task<GattLocalCharacteristicResult> CreateCharacteristicAsync(
        Guid characteristicUuid,
        GattLocalCharacteristicParameters parameters)
    {
        var characteristic = new GattLocalCharacteristic(characteristicUuid, parameters.CharacteristicProperties);
        lock (characteristics) characteristics.Add(characteristic);
        return Task.FromResult(new GattLocalCharacteristicResult(BluetoothError.Success, characteristic));
    }

    internal GattLocalCharacteristic? Find(Guid characteristicUuid)
    {
        lock (characteristics) return characteristics.FirstOrDefault(candidate => candidate.Uuid == characteristicUuid);
    }
}

public sealed class GattLocalCharacteristic
{
    private readonly object subscribersLock = new();
    private GattSubscribedClient[] subscribers = [];

    internal GattLocalCharacteristic(Guid uuid, GattCharacteristicProperties properties)
    {
        Uuid = uuid;
        Properties = properties;
    }

    internal Guid Uuid { get; }

    internal GattCharacteristicProperties Properties { get; }

    public IReadOnlyList<GattSubscribedClient> SubscribedClients => Volatile.Read(ref subscribers);

    public event TypedEventHandler<GattLocalCharacteristic, GattWriteRequestedEventArgs>? WriteRequested;

    public event TypedEventHandler<GattLocalCharacteristic, object>? SubscribedClientsChanged;

    public async Task<GattClientNotificationResult> NotifyValueAsync(IBuffer value, GattSubscribedClient subscribedClient)
    {
        var sent = await subscribedClient.Link.NotifyAsync(Uuid, ((StubBuffer)value).Bytes);
        return new GattClientNotificationResult(sent ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable);
    }

    internal void SetSubscribed(StubHostLink link, bool subscribed)
    {
        bool changed;
        lock (subscribersLock)
        {
            var isSubscribed = subscribers.Any(client => client.Link == link);
            changed = isSubscribed != subscribed;
            if (changed)
            {
                subscribers = subscribed
                    ? [.. subscribers, new GattSubscribedClient(link)]
                    : subscribers.Where(client => client.Link != link).ToArray();
            }
        }
        if (changed) SubscribedClientsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises WriteRequested and waits for the host's answer. A write that nobody defers or answers
    /// is refused, as is one whose deferral completes unanswered.
    /// </summary>
    internal async Task<GattCommunicationStatus> RequestWriteAsync(GattSession session, byte[] value)
    {
        var answered = new TaskCompletionSource<GattCommunicationStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        var args = new GattWriteRequestedEventArgs(session, new GattWriteRequest(new StubBuffer(value), answered), answered);
        WriteRequested?.Invoke(this, args);
        if (!args.Deferred) answered.TrySetResult(GattCommunicationStatus.ProtocolError);
        return await answered.Task;
    }
}

public sealed class GattSubscribedClient
{
    internal GattSubscribedClient(StubHostLink link) => Link = link;

    internal StubHostLink Link { get; }

    public GattSession Session => Link.Session;

    // Three bytes of each notification are the ATT header.
    public ushort MaxNotificationSize => (ushort)(Link.Mtu - 3);
}

public sealed class GattWriteRequestedEventArgs
{
    private readonly GattWriteRequest request;
    private readonly TaskCompletionSource<GattCommunicationStatus> answered;

    internal GattWriteRequestedEventArgs(
        GattSession session,
        GattWriteRequest request,
        TaskCompletionSource<GattCommunicationStatus> answered)
    {
        Session = session;
        this.request = request;
        this.answered = answered;
    }

    internal bool Deferred { get; private set; }

    public GattSession Session { get; }

    public Deferral GetDeferral()
    {
        Deferred = true;
        return new Deferral(() => answered.TrySetResult(GattCommunicationStatus.ProtocolError));
    }

    public Task<GattWriteRequest> GetRequestAsync() => Task.FromResult(request);
}

public sealed class GattWriteRequest
{
    private readonly TaskCompletionSource<GattCommunicationStatus> answered;

    internal GattWriteRequest(IBuffer value, TaskCompletionSource<GattCommunicationStatus> answered)
    {
        Value = value;
        this.answered = answered;
    }

    // Writes with response arrive whole, so the stand-in never sends an offset.
    public uint Offset => 0;

    public IBuffer Value { get; }

    public void Respond() => answered.TrySetResult(GattCommunicationStatus.Success);

    /// <summary>
    /// The error byte is dropped, so the joiner sees only ProtocolError; on Windows, the given ATT
    /// error code reaches the client.
    /// </summary>
    public void RespondWithProtocolError(byte protocolError) => answered.TrySetResult(GattCommunicationStatus.ProtocolError);
}
