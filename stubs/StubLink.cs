// Part of the stand-in for Windows' Bluetooth LE stack, compiled only when the helper is not built
// for Windows: the GATT link between a joining and a hosting helper, carried over a loopback TCP
// connection in length-prefixed frames.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace NearbyBluetoothStub;

internal enum StubFrameKind : byte
{
    Hello = 1,
    FindService = 2,
    FindCharacteristic = 3,
    Subscribe = 4,
    Write = 5,
    Response = 6,
    Notify = 7,
}

internal sealed class StubFrames(Stream stream)
{
    private const int MaxFrameBytes = 64 * 1024;
    private readonly SemaphoreSlim writeGate = new(1, 1);

    internal async Task WriteAsync(StubFrameKind kind, Action<BinaryWriter> writeBody)
    {
        var frame = new MemoryStream();
        using (var writer = new BinaryWriter(frame, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(0);
            writer.Write((byte)kind);
            writeBody(writer);
        }
        var bytes = frame.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(bytes, bytes.Length - 4);
        // Responses and notifications come from different threads; a frame is written whole.
        await writeGate.WaitAsync();
        try
        {
            await stream.WriteAsync(bytes);
            await stream.FlushAsync();
        }
        finally
        {
            writeGate.Release();
        }
    }

    /// <summary>
    /// The next frame, or null where the other end closed the link.
    /// </summary>
    internal async Task<(StubFrameKind Kind, BinaryReader Body)?> ReadAsync()
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false) < header.Length) return null;
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length < 1 || length > MaxFrameBytes) throw new InvalidDataException("The stand-in link sent a bad frame.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body);
        return ((StubFrameKind)body[0], new BinaryReader(new MemoryStream(body, 1, length - 1)));
    }
}

internal static class StubFrameFields
{
    internal static void Write(this BinaryWriter writer, Guid value) => writer.Write(value.ToByteArray());

    internal static Guid ReadGuid(this BinaryReader reader) => new(reader.ReadBytes(16));

    internal static void WriteValue(this BinaryWriter writer, byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    internal static byte[] ReadValue(this BinaryReader reader) => reader.ReadBytes(reader.ReadInt32());
}

/// <summary>
/// The joining end: one request at a time, as ATT allows, while notifications arrive between them.
/// </summary>
internal sealed class StubGuestLink
{
    private readonly TcpClient client;
    private readonly StubFrames frames;
    private readonly SemaphoreSlim requestGate = new(1, 1);
    private TaskCompletionSource<BinaryReader?>? pending;
    private int closed;

    private StubGuestLink(TcpClient client)
    {
        this.client = client;
        frames = new StubFrames(client.GetStream());
    }

    internal ushort Mtu { get; private set; }

    internal bool Connected => Volatile.Read(ref closed) == 0;

    internal event Action<Guid, byte[]>? Notified;

    internal event Action? Closed;

    /// <summary>
    /// Null where no host listens on that port any more.
    /// </summary>
    internal static async Task<StubGuestLink?> ConnectAsync(ulong address)
    {
        if (address > ushort.MaxValue) return null;
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, (int)address);
            var link = new StubGuestLink(client);
            // The joiner's id stays the same for this link; both ends keep the smaller MTU, as an
            // ATT MTU exchange does.
            var ownMtu = StubAdapterSettings.Read().Mtu;
            await link.frames.WriteAsync(StubFrameKind.Hello, writer =>
            {
                writer.Write($"BluetoothLE#stub-{Guid.NewGuid():N}");
                writer.Write(ownMtu);
            });
            if (await link.frames.ReadAsync() is not { Kind: StubFrameKind.Hello } hello)
            {
                client.Dispose();
                return null;
            }
            link.Mtu = (ushort)Math.Min(ownMtu, hello.Body.ReadInt32());
            _ = link.ReadFramesAsync();
            return link;
        }
        catch (Exception ex) when (ex is SocketException or IOException)
        {
            client.Dispose();
            return null;
        }
    }

    /// <summary>
    /// The answer's status and the rest of its body; Unreachable once the link is gone.
    /// </summary>
    internal async Task<(GattCommunicationStatus Status, BinaryReader? Body)> RequestAsync(
        StubFrameKind kind,
        Action<BinaryWriter> writeBody)
    {
        await requestGate.WaitAsync();
        try
        {
            var answer = new TaskCompletionSource<BinaryReader?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Interlocked.Exchange(ref pending, answer);
            if (!Connected) return (GattCommunicationStatus.Unreachable, null);
            try
            {
                await frames.WriteAsync(kind, writeBody);
            }
            catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
            {
                Close();
            }
            var body = await answer.Task;
            return body is null
                ? (GattCommunicationStatus.Unreachable, null)
                : ((GattCommunicationStatus)body.ReadByte(), body);
        }
        finally
        {
            Interlocked.Exchange(ref pending, null);
            requestGate.Release();
        }
    }

    private async Task ReadFramesAsync()
    {
        try
        {
            // Frames are handled in the order they arrive, notifications included.
            while (await frames.ReadAsync() is { } frame)
            {
                if (frame.Kind == StubFrameKind.Notify)
                {
                    Notified?.Invoke(frame.Body.ReadGuid(), frame.Body.ReadValue());
                }
                else if (frame.Kind == StubFrameKind.Response)
                {
                    Volatile.Read(ref pending)?.TrySetResult(frame.Body);
                }
            }
        }
        catch
        {
            // A reset link ends the same way as a closed one.
        }
        Close();
    }

    internal void Close()
    {
        if (Interlocked.Exchange(ref closed, 1) != 0) return;
        client.Dispose();
        Volatile.Read(ref pending)?.TrySetResult(null);
        Closed?.Invoke();
    }
}

/// <summary>
/// The hosting end of one joiner's link: answers its discovery, subscription and writes from the
/// provider's service, in the order they arrive, and carries the service's notifications to it.
/// </summary>
internal sealed class StubHostLink(GattLocalService service, TcpClient client)
{
    private readonly StubFrames frames = new(client.GetStream());

    internal GattSession Session { get; private set; } = null!;

    internal ushort Mtu => Session.MaxPduSize;

    internal async Task RunAsync()
    {
        try
        {
            if (await frames.ReadAsync() is not { Kind: StubFrameKind.Hello } hello) return;
            var joinerId = hello.Body.ReadString();
            var mtu = Math.Min(hello.Body.ReadInt32(), StubAdapterSettings.Read().Mtu);
            Session = new GattSession(new BluetoothDeviceId(joinerId, null), (ushort)mtu);
            await frames.WriteAsync(StubFrameKind.Hello, writer => writer.Write(mtu));
            while (await frames.ReadAsync() is { } frame)
            {
                await AnswerAsync(frame.Kind, frame.Body);
            }
        }
        catch
        {
            // A reset link ends the same way as a closed one.
        }
        client.Dispose();
        if (Session is null) return;
        // The joiner is gone: its subscriptions end, then its session closes.
        foreach (var characteristic in service.Characteristics)
        {
            characteristic.SetSubscribed(this, false);
        }
        Session.Close();
    }

    private async Task AnswerAsync(StubFrameKind kind, BinaryReader body)
    {
        switch (kind)
        {
            case StubFrameKind.FindService:
                var found = body.ReadGuid() == service.Uuid;
                await RespondAsync(GattCommunicationStatus.Success, writer => writer.Write(found));
                break;
            case StubFrameKind.FindCharacteristic:
                var exists = service.Find(body.ReadGuid()) is not null;
                await RespondAsync(GattCommunicationStatus.Success, writer => writer.Write(exists));
                break;
            case StubFrameKind.Subscribe:
                var notifying = service.Find(body.ReadGuid());
                var notify = body.ReadByte() == (byte)GattClientCharacteristicConfigurationDescriptorValue.Notify;
                if (notifying is null || !notifying.Properties.HasFlag(GattCharacteristicProperties.Notify))
                {
                    await RespondAsync(GattCommunicationStatus.ProtocolError);
                    break;
                }
                // The host hears of the subscriber before the joiner hears that it subscribed.
                notifying.SetSubscribed(this, notify);
                await RespondAsync(GattCommunicationStatus.Success);
                break;
            case StubFrameKind.Write:
                var written = service.Find(body.ReadGuid());
                var value = body.ReadValue();
                var status = written is not null && written.Properties.HasFlag(GattCharacteristicProperties.Write)
                    ? await written.RequestWriteAsync(Session, value)
                    : GattCommunicationStatus.ProtocolError;
                await RespondAsync(status);
                break;
            default:
                await RespondAsync(GattCommunicationStatus.ProtocolError);
                break;
        }
    }

    private Task RespondAsync(GattCommunicationStatus status, Action<BinaryWriter>? writeRest = null) =>
        frames.WriteAsync(StubFrameKind.Response, writer =>
        {
            writer.Write((byte)status);
            writeRest?.Invoke(writer);
        });

    internal async Task<bool> NotifyAsync(Guid characteristicUuid, byte[] value)
    {
        try
        {
            await frames.WriteAsync(StubFrameKind.Notify, writer =>
            {
                writer.Write(characteristicUuid);
                writer.WriteValue(value);
            });
            return true;
        }
        catch (Exception ex) when (ex is SocketException or IOException or ObjectDisposedException)
        {
            return false;
        }
    }
}
