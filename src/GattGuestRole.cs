/*
 * Runs the scanning side of a Bluetooth LE link: an advertisement watcher looks for adverts
 * carrying the rendezvous service UUID and, on a match, starts a connection attempt that is
 * limited by a one-attempt-at-a-time flag, a retry cooldown and a generation counter. Outbound
 * payloads are written in chunks to the receive characteristic, one payload at a time behind a
 * gate. Inbound notifications are queued in a bounded channel and passed to the events sink by a
 * single background reader. Cross-thread flags are ints changed through Interlocked and Volatile,
 * and stateLock guards the GATT objects. StartAsync throws if the guest is already active, and
 * DisposeAsync tears everything down and waits for the background tasks.
 */
using System.Threading.Channels;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BravaVia.NearbyBluetoothHelper;

internal sealed partial class GattGuestRole : IBluetoothRole, IAsyncDisposable
{
    private BluetoothRoleEvents events;

    private static readonly TimeSpan ConnectAttemptTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ScanReportInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Once the failure counter reaches 32, HandleAttemptFailureAsync reports lastAttemptFailure as
    /// fatal instead of scheduling another retry.
    /// </summary>
    private const int MaxConnectAttempts = 32;
    /// <summary>
    /// A failure at tick 10000 stores 11500 in retryNotBeforeTicks, so matching adverts are ignored
    /// for the next 1.5 seconds.
    /// </summary>
    private const long RetryCooldownMilliseconds = 1_500;

    private sealed class AttemptFailedException(string message) : Exception(message);

    /// <summary>
    /// Guards the device, service, session and characteristic fields, so SendAsync and DisposeAsync
    /// see them either all set or all cleared.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Lets only one SendAsync write at a time, so the chunks of two payloads cannot interleave on
    /// the characteristic.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly Channel<byte[]> inboundNotifications;
    private CancellationTokenSource? lifetime;
    private BluetoothLEAdvertisementWatcher? watcher;
    private BluetoothLEDevice? device;
    private GattDeviceService? service;
    private GattSession? session;
    private GattCharacteristic? receiveCharacteristic;
    private GattCharacteristic? transmitCharacteristic;
    private Task? connectTask;
    private Task? notificationTask;
    private Task? scanReportTask;
    private Guid serviceUuid;
    private long advertisementsSeen;
    private long advertisementsMatched;
    private int active;
    private int hasPeer;
    private int peerLostSent;
    private int connecting;
    private int expectedWatcherStop;
    private int watcherFailed;
    /// <summary>
    /// DisposeAsync increments this, and a connection attempt that captured an older value fails in
    /// EnsureCurrent.
    /// </summary>
    private int generation;
    private int failedAttempts;
    private long retryNotBeforeTicks;
    private string lastAttemptFailure;

    public GattGuestRole(BluetoothRoleEvents events)
    {
        this.events = events;
        // With FullMode Wait, TryWrite returns false once 1024 items are waiting unread.
        // OnNotificationReceived treats that as fatal rather than dropping data.
        inboundNotifications = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(1024)
        {
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        // This is the fatal message used when the retry limit is reached, unless a failed attempt
        // recorded a more specific one.
        lastAttemptFailure = BluetoothErrorText.Connecting;
    }

    public bool HasPeer => Volatile.Read(ref hasPeer) != 0;

    public async Task StartAsync(Guid rendezvousUuid, CancellationToken cancellationToken)
    {
        // The compare-exchange makes a second start while active throw, instead of creating a
        // second watcher and drain loop.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
        {
            throw new InvalidOperationException("The Bluetooth guest is already active.");
        }

        // Linked to the caller's token, so either the caller or DisposeAsync can stop the drain
        // and report loops.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        notificationTask = DrainNotificationsAsync(lifetime.Token);
        serviceUuid = rendezvousUuid;
        var watcher = new BluetoothLEAdvertisementWatcher
        {
            ScanningMode = BluetoothLEScanningMode.Active
        };
        watcher.Received += OnAdvertisementReceived;
        watcher.Stopped += OnWatcherStopped;
        this.watcher = watcher;
        watcher.Start();
        // The watcher is stored before this check, so if startup throws here, DisposeAsync can
        // still unhook and stop it.
        if (watcher.Status == BluetoothLEAdvertisementWatcherStatus.Aborted)
        {
            throw new InvalidOperationException(BluetoothErrorText.Scanning);
        }
        scanReportTask = ReportScanStatsAsync(lifetime.Token);
        await events.ReadyAsync();
    }

    private async Task ReportScanStatsAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation during the delay is the normal way out. Any other exception is
                // swallowed, so this background task never faults.
                await Task.Delay(ScanReportInterval, cancellationToken);
                if (Volatile.Read(ref active) == 0 || HasPeer) return;
                await events.ScanAsync(
                    Volatile.Read(ref advertisementsSeen),
                    Volatile.Read(ref advertisementsMatched));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch { }
    }

    public async Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            // An empty payload skips the loop and writes nothing.
            for (var offset = 0; offset < payload.Length;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                GattCharacteristic characteristic;
                GattSession currentSession;
                // The fields are re-read for each chunk, so a teardown in the middle of a payload
                // makes the send throw instead of writing through released objects.
                lock (stateLock)
                {
                    characteristic = receiveCharacteristic
                        ?? throw new InvalidOperationException("The Bluetooth peer is gone.");
                    currentSession = session
                        ?? throw new InvalidOperationException("The Bluetooth session is gone.");
                }
                // The size left after the 3-byte ATT write header is at least 1 and capped at the
                // buffer limit. With MaxPduSize 185, a 400-byte payload goes out as 182, 182 and
                // 36 bytes, as long as the cap is not below 182.
                var bounded = Math.Min(WinRtBuffer.MaxGattAttributeBytes, Math.Max(1, currentSession.MaxPduSize - 3));
                var count = Math.Min(bounded, payload.Length - offset);
                var result = await characteristic.WriteValueWithResultAsync(
                    WinRtBuffer.FromBytes(payload.Slice(offset, count)),
                    GattWriteOption.WriteWithResponse);
                // A rejected write is treated as a lost peer before the send fails.
                if (result.Status != GattCommunicationStatus.Success)
                {
                    await SignalPeerLostAsync();
                    throw new InvalidOperationException(BluetoothErrorText.Sending);
                }
                offset += count;
            }
        }
        finally
        {
            sendGate.Release();
        }
    }

    private void OnAdvertisementReceived(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementReceivedEventArgs args)
    {
        // Adverts are not counted once a peer is connected or after disposal.
        if (Volatile.Read(ref active) == 0 || HasPeer) return;

        Interlocked.Increment(ref advertisementsSeen);
        if (!args.Advertisement.ServiceUuids.Contains(serviceUuid)) return;
        Interlocked.Increment(ref advertisementsMatched);

        if (System.Environment.TickCount64 < Volatile.Read(ref retryNotBeforeTicks))
        {
            return;
        }
        // Only one connection attempt runs at a time, and HandleAttemptFailureAsync clears this
        // flag after a failure.
        if (Interlocked.CompareExchange(ref connecting, 1, 0) != 0) return;

        // The attempt captures the generation now, so a DisposeAsync that runs during the attempt
        // makes it stop at its next EnsureCurrent check.
        var observedGeneration = Volatile.Read(ref generation);
        connectTask = ConnectAsync(
            args.BluetoothAddress,
            args.BluetoothAddressType,
            observedGeneration);
    }

    private void OnWatcherStopped(
        BluetoothLEAdvertisementWatcher sender,
        BluetoothLEAdvertisementWatcherStoppedEventArgs args)
    {
        // DisposeAsync raises expectedWatcherStop before calling Stop, so a planned shutdown is
        // not reported as a scanning failure.
        if (Volatile.Read(ref active) == 0 || Volatile.Read(ref expectedWatcherStop) != 0) return;
        Interlocked.Exchange(ref watcherFailed, 1);
        // While an attempt is running, the fatal report is left to HandleAttemptFailureAsync,
        // which checks watcherFailed first.
        if (Volatile.Read(ref connecting) == 0)
        {
            _ = SafeFatalAsync(BluetoothErrorText.Scanning);
        }
    }

    private async Task HandleAttemptFailureAsync()
    {
        if (Volatile.Read(ref active) == 0) return;
        if (Volatile.Read(ref watcherFailed) != 0)
        {
            await SafeFatalAsync(BluetoothErrorText.Scanning);
            return;
        }

        if (Interlocked.Increment(ref failedAttempts) >= MaxConnectAttempts)
        {
            await SafeFatalAsync(lastAttemptFailure);
            return;
        }

        Volatile.Write(ref retryNotBeforeTicks, System.Environment.TickCount64 + RetryCooldownMilliseconds);
        await events.StageAsync(BluetoothStage.Scanning);
        // The flag is cleared last, after the cooldown is stored and the stage is reported, so the
        // next advert cannot start an attempt early.
        Interlocked.Exchange(ref connecting, 0);
    }

    private void OnNotificationReceived(
        GattCharacteristic sender,
        GattValueChangedEventArgs args)
    {
        // Notifications that arrive before a peer is established or after disposal are dropped.
        if (Volatile.Read(ref active) == 0 || !HasPeer) return;
        try
        {
            if (!inboundNotifications.Writer.TryWrite(WinRtBuffer.ToBytes(args.CharacteristicValue)))
                _ = SafeFatalAsync("The Bluetooth receive queue is full.");
        }
        catch { _ = SafeFatalAsync("The Bluetooth guest could not receive peer data."); }
    }

    private async Task DrainNotificationsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop ends when DisposeAsync completes the writer or when the lifetime token is
            // cancelled.
            await foreach (var bytes in inboundNotifications.Reader.ReadAllAsync(cancellationToken))
                await events.DataAsync(bytes);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch { await SafeFatalAsync("The Bluetooth guest could not receive peer data."); }
    }

    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        // The HasPeer check keeps a disconnect before any link was established from being reported
        // as a lost peer.
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected && HasPeer)
        {
            _ = SignalPeerLostAsync();
        }
    }

    private void OnSessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
    {
        if (args.Status == GattSessionStatus.Closed)
        {
            _ = SignalPeerLostAsync();
        }
    }

    private async Task SignalPeerLostAsync()
    {
        Interlocked.Exchange(ref hasPeer, 0);
        // hasPeer is cleared even when nothing is reported. peerLostSent lets a session close, a
        // disconnect and a failed write that describe the same loss raise PeerLostAsync only once.
        if (Volatile.Read(ref active) == 0 || Interlocked.CompareExchange(ref peerLostSent, 1, 0) != 0) return;
        await events.PeerLostAsync();
    }

    private async Task SafeFatalAsync(string message)
    {
        // After disposal, failures are dropped instead of being reported to the events sink.
        if (Volatile.Read(ref active) == 0) return;
        try { await events.FatalAsync(message); }
        catch { /* The outer process already owns the failure path. */ }
    }

    private void EnsureCurrent(int observedGeneration)
    {
        // Connection steps call this to abandon work after disposal, after a generation change or
        // after the lifetime is cancelled.
        if (Volatile.Read(ref active) == 0 ||
            observedGeneration != Volatile.Read(ref generation) || (lifetime?.IsCancellationRequested ?? false))
        {
            throw new OperationCanceledException();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing active first makes a repeated dispose return at once, and makes every event
        // handler ignore late callbacks.
        if (Interlocked.Exchange(ref active, 0) == 0) return;
        // Bumping the generation invalidates any connection attempt that is still running.
        Interlocked.Increment(ref generation);
        // Completing the writer ends the drain loop once the queued items are consumed.
        inboundNotifications.Writer.TryComplete();
        var localLifetime = lifetime;
        localLifetime?.Cancel();

        var localWatcher = watcher;
        watcher = null;
        if (localWatcher != null)
        {
            Interlocked.Exchange(ref expectedWatcherStop, 1);
            localWatcher.Received -= OnAdvertisementReceived;
            localWatcher.Stopped -= OnWatcherStopped;
            try { localWatcher.Stop(); }
            catch { /* The radio may already be closed or rejecting Stop. */ }
        }

        BluetoothLEDevice? localDevice;
        GattDeviceService? localService;
        GattSession? localSession;
        GattCharacteristic? localCharacteristic;
        // The objects are swapped out under the lock, so a concurrent SendAsync sees null and
        // throws instead of using objects being released.
        lock (stateLock)
        {
            localDevice = device;
            localService = service;
            localSession = session;
            localCharacteristic = transmitCharacteristic;
            device = null;
            service = null;
            session = null;
            receiveCharacteristic = null;
            transmitCharacteristic = null;
        }

        ReleaseConnection(localDevice, localSession, localService, localCharacteristic);
        Interlocked.Exchange(ref hasPeer, 0);
        // Both tasks are awaited before the lifetime source is disposed, because they still
        // observe its token.
        if (notificationTask != null)
        {
            try { await notificationTask; }
            catch { /* The channel was completed or cancelled. */ }
            notificationTask = null;
        }
        if (scanReportTask != null)
        {
            try { await scanReportTask; }
            catch { }
            scanReportTask = null;
        }
        localLifetime?.Dispose();
        lifetime = null;
    }
}
