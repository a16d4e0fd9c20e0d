/*
 * Hosts a Bluetooth LE GATT service for a single peer, carrying bytes both ways: the guest writes
 * to one characteristic and the host sends notifications on another. StartAsync creates the
 * service and both characteristics, attaches handlers, starts advertising and waits up to 12
 * seconds for a terminal advertisement status before reporting ready. The first subscriber to the
 * notify characteristic becomes the peer. Its device id gates incoming writes, and its client is
 * the target of SendAsync, which splits payloads into notification-sized chunks. Peer arrival,
 * peer loss, data and fatal errors go out through the events object, and DisposeAsync detaches
 * every handler and clears peer state under stateLock.
 */
using System.Linq;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BravaVia.NearbyBluetoothHelper;

internal sealed class GattHostRole(BluetoothRoleEvents events) : IBluetoothRole, IAsyncDisposable
{
    /// <summary>
    /// Guards the subscribed client, session and device id and the characteristic fields, which
    /// SendAsync, the write handler, the subscription handler and DisposeAsync read or replace from
    /// different threads.
    /// </summary>
    private readonly object stateLock = new();
    /// <summary>
    /// Serializes SendAsync so the chunks of two payloads never interleave on the notify
    /// characteristic.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private CancellationTokenSource? lifetime;
    private GattServiceProvider? provider;
    private GattLocalCharacteristic? receiveCharacteristic;
    private GattLocalCharacteristic? transmitCharacteristic;
    private GattSubscribedClient? subscribedClient;
    private GattSession? subscribedSession;
    private string? subscribedDeviceId;
    private TaskCompletionSource<GattServiceProviderAdvertisementStatus>? advertisingStarted;
    /// <summary>
    /// Flags handled only through Interlocked and Volatile: active runs from StartAsync until
    /// DisposeAsync, and ready is set once advertising has started. peerLostSent is never reset
    /// here, so PeerLostAsync is raised at most once per instance.
    /// </summary>
    private int active;
    private int ready;
    private int hasPeer;
    private int peerLostSent;
    public bool HasPeer => Volatile.Read(ref hasPeer) != 0;

    public async Task StartAsync(Guid serviceUuid, CancellationToken cancellationToken)
    {
        // A second StartAsync while the role is active throws. A failed start leaves active at 1,
        // and DisposeAsync is what resets it.
        if (Interlocked.CompareExchange(ref active, 1, 0) != 0)
            throw new InvalidOperationException("The Bluetooth host is already active.");

        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // DisposeAsync clears lifetime, so its token is kept for use after the awaits below.
        var lifetimeToken = lifetime.Token;
        var created = await GattServiceProvider.CreateAsync(serviceUuid);
        if (created.Error != Windows.Devices.Bluetooth.BluetoothError.Success || created.ServiceProvider is null)
            throw new InvalidOperationException(BluetoothErrorText.HostSetup);
        provider = created.ServiceProvider;
        var receive = await provider.Service.CreateCharacteristicAsync(NearbyGattProfile.GuestToHost, new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Write
        });
        if (receive.Error != Windows.Devices.Bluetooth.BluetoothError.Success || receive.Characteristic is null)
            throw new InvalidOperationException(BluetoothErrorText.HostSetup);
        var transmit = await provider.Service.CreateCharacteristicAsync(NearbyGattProfile.HostToGuest, new GattLocalCharacteristicParameters
        {
            CharacteristicProperties = GattCharacteristicProperties.Notify
        });
        if (transmit.Error != Windows.Devices.Bluetooth.BluetoothError.Success || transmit.Characteristic is null)
            throw new InvalidOperationException(BluetoothErrorText.HostSetup);
        // A role disposed while its service was being created attaches no handlers and never
        // advertises; Start ends with cancellation, as when disposal interrupts the wait below.
        lifetimeToken.ThrowIfCancellationRequested();
        // Handlers are attached only after both characteristics exist, so no event can arrive with
        // a null characteristic field.
        receiveCharacteristic = receive.Characteristic;
        transmitCharacteristic = transmit.Characteristic;
        receiveCharacteristic.WriteRequested += OnWriteRequested;
        transmitCharacteristic.SubscribedClientsChanged += OnSubscribedClientsChanged;
        provider.AdvertisementStatusChanged += OnAdvertisementStatusChanged;
        // Continuations run asynchronously, so a TrySetResult made from the status event does not
        // run the rest of StartAsync on the Bluetooth event thread.
        advertisingStarted = new TaskCompletionSource<GattServiceProviderAdvertisementStatus>(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        provider.StartAdvertising(new GattServiceProviderAdvertisingParameters
        {
            IsConnectable = true,
            IsDiscoverable = true
        });
        // Bluetooth may have rejected the request before this role could attach
        // its event handler; never wait for an event that already happened.
        CompleteAdvertisingStartIfTerminal(provider.AdvertisementStatus);
        // If 12 seconds pass with no terminal status, WaitAsync throws while the lifetime token is
        // still live, so the catch turns it into the advertising error. If disposal cancelled the
        // wait, the cancellation propagates unchanged.
        using var startedTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        startedTimeout.CancelAfter(TimeSpan.FromSeconds(12));
        GattServiceProviderAdvertisementStatus startedStatus;
        try
        {
            startedStatus = await advertisingStarted.Task.WaitAsync(startedTimeout.Token);
        }
        catch (OperationCanceledException) when (!lifetimeToken.IsCancellationRequested)
        {
            throw new InvalidOperationException(BluetoothErrorText.Advertising);
        }
        if (startedStatus == GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData)
            throw new InvalidOperationException("Another app on this PC is using Bluetooth advertising, so the Nearby session cannot be discovered. Close other Bluetooth apps and try again.");
        if (startedStatus != GattServiceProviderAdvertisementStatus.Started)
            throw new InvalidOperationException(BluetoothErrorText.Advertising);
        // ready is set before ReadyAsync. From then on an Aborted status is handled by
        // OnAdvertisementStatusChanged as fatal; before that it only completes the start wait.
        Volatile.Write(ref ready, 1);
        await events.ReadyAsync();
    }

    public async Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        await sendGate.WaitAsync(cancellationToken);
        try
        {
            // An empty payload sends nothing. For example, a 500-byte payload with a notification
            // size of 182 goes out as 182, 182 and 136 bytes.
            for (var offset = 0; offset < payload.Length;)
            {
                cancellationToken.ThrowIfCancellationRequested();
                GattSubscribedClient client;
                GattLocalCharacteristic characteristic;
                // The client and characteristic are re-read for every chunk, so a peer that leaves
                // or a disposal in mid-payload ends the send with an exception at the next chunk.
                lock (stateLock)
                {
                    client = subscribedClient
                        ?? throw new InvalidOperationException("The Bluetooth peer is gone.");
                    characteristic = transmitCharacteristic
                        ?? throw new InvalidOperationException("The Bluetooth host is stopped.");
                }
                // The lower bound of 1 keeps the loop advancing even if the client reports a size
                // of 0.
                var notificationSize = Math.Clamp((int)client.MaxNotificationSize, 1, WinRtBuffer.MaxGattAttributeBytes);
                var thisSize = Math.Min(notificationSize, payload.Length - offset);
                var result = await characteristic.NotifyValueAsync(
                    WinRtBuffer.FromBytes(payload.Slice(offset, thisSize)),
                    client
                );
                if (result.Status != GattCommunicationStatus.Success)
                {
                    // A failed notification counts as losing the peer before the send error is
                    // thrown.
                    await SignalPeerLostAsync();
                    throw new InvalidOperationException(BluetoothErrorText.Sending);
                }
                offset += thisSize;
            }
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// This is an async void handler, so every failure is caught here and reported as fatal instead
    /// of escaping the event.
    /// </summary>
    private async void OnWriteRequested(
        GattLocalCharacteristic sender,
        GattWriteRequestedEventArgs args
    )
    {
        Windows.Foundation.Deferral? deferral = null;
        try
        {
            // The deferral keeps the write open across the awaits below, and the finally block
            // completes it on every path.
            deferral = args.GetDeferral();
            var request = await args.GetRequestAsync();
            if (request is null)
                return;
            string? expectedDeviceId;
            lock (stateLock)
                expectedDeviceId = subscribedDeviceId;
            // Writes are refused when no peer is tracked or when they come from any device other
            // than the subscribed peer.
            if (expectedDeviceId is null ||
                !string.Equals(args.Session.DeviceId.Id, expectedDeviceId, StringComparison.Ordinal))
            {
                request.RespondWithProtocolError(GattProtocolError.InsufficientAuthorization);
                return;
            }
            // Only whole writes at offset 0 are accepted; offset or empty-value writes are refused
            // rather than reassembled.
            if (request.Offset != 0 || request.Value is null)
            {
                request.RespondWithProtocolError(GattProtocolError.InvalidPdu);
                return;
            }
            var bytes = WinRtBuffer.ToBytes(request.Value);
            // The guest's write is answered only after DataAsync finishes. If DataAsync throws, no
            // response is sent and the catch raises a fatal error.
            await events.DataAsync(bytes);
            request.Respond();
        }
        catch
        {
            await SafeFatalAsync("The Bluetooth host could not receive peer data.");
        }
        finally
        {
            // Completing the deferral can fail once the session is gone, and that failure is
            // ignored.
            try { deferral?.Complete(); } catch { }
        }
    }

    private void OnAdvertisementStatusChanged(
        GattServiceProvider sender,
        GattServiceProviderAdvertisementStatusChangedEventArgs args)
    {
        // Terminal statuses go to the start wait first, whether or not the role is ready.
        CompleteAdvertisingStartIfTerminal(args.Status);
        // Once the role is ready, an Aborted status while still waiting for a peer is fatal. After
        // a peer arrives, advertising is stopped on purpose, so status changes are ignored.
        if (Volatile.Read(ref ready) == 0 || Volatile.Read(ref active) == 0 || HasPeer)
            return;
        if (args.Status == GattServiceProviderAdvertisementStatus.Aborted)
            _ = SafeFatalAsync(BluetoothErrorText.Advertising);
    }

    /// <summary>
    /// Only the first terminal status reaches the start wait, because TrySetResult ignores later
    /// calls. Any other status leaves the wait pending.
    /// </summary>
    private void CompleteAdvertisingStartIfTerminal(GattServiceProviderAdvertisementStatus status)
    {
        if (status is GattServiceProviderAdvertisementStatus.Started or
            GattServiceProviderAdvertisementStatus.Aborted or
            GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData)
        {
            advertisingStarted?.TrySetResult(status);
        }
    }

    private async void OnSubscribedClientsChanged(
        GattLocalCharacteristic sender,
        object args)
    {
        try
        {
            if (Volatile.Read(ref active) == 0)
                return;
            GattSubscribedClient? client = null;
            GattSession? oldSession = null;
            var peerArrived = false;
            var peerLeft = false;
            lock (stateLock)
            {
                // With a peer already tracked, only that device's subscription matters, and
                // subscribers from other devices are ignored.
                if (subscribedDeviceId is not null)
                {
                    client = sender.SubscribedClients.FirstOrDefault(candidate =>
                        string.Equals(
                            candidate.Session.DeviceId.Id,
                            subscribedDeviceId,
                            StringComparison.Ordinal
                        )
                    );
                    // The tracked device no longer subscribes, so all peer state is cleared. Its
                    // session handler is detached below, outside the lock.
                    if (client is null)
                    {
                        oldSession = subscribedSession;
                        subscribedClient = null;
                        subscribedSession = null;
                        subscribedDeviceId = null;
                        Interlocked.Exchange(ref hasPeer, 0);
                        peerLeft = true;
                    }
                    else
                    {
                        // The client object is refreshed in case the same device subscribed again
                        // with a new client.
                        subscribedClient = client;
                    }
                }
                else
                {
                    // With no peer, the first subscriber becomes the peer, and closing its session
                    // is watched as a second sign of loss.
                    client = sender.SubscribedClients.FirstOrDefault();
                    if (client is not null)
                    {
                        subscribedClient = client;
                        subscribedSession = client.Session;
                        subscribedDeviceId = subscribedSession.DeviceId.Id;
                        subscribedSession.SessionStatusChanged += OnPeerSessionStatusChanged;
                        Interlocked.Exchange(ref hasPeer, 1);
                        peerArrived = true;
                    }
                }
            }
            // Detached outside the lock so no event code runs while stateLock is held.
            if (oldSession is not null)
                oldSession.SessionStatusChanged -= OnPeerSessionStatusChanged;
            if (peerArrived)
            {
                // Some desktop Bluetooth drivers keep starting new sessions
                // after the first peer connects. Once a real characteristic
                // subscriber exists, the active manager should own discovery.
                provider?.StopAdvertising();
                // Setting provider to null in DisposeAsync makes this StopAdvertising call a no-op
                // after disposal.
                await events.PeerAsync();
            }
            else if (peerLeft)
            {
                await SignalPeerLostAsync();
            }
        }
        catch
        {
            await SafeFatalAsync("The Bluetooth host could not track its peer.");
        }
    }

    private void OnPeerSessionStatusChanged(
        GattSession sender,
        GattSessionStatusChangedEventArgs args)
    {
        // A closed session signals loss even if no subscription change arrives; peerLostSent keeps
        // PeerLostAsync from being raised twice.
        if (args.Status == GattSessionStatus.Closed)
            _ = SignalPeerLostAsync();
    }

    private async Task SignalPeerLostAsync()
    {
        // hasPeer is cleared even when the role is inactive or loss was already signalled.
        Interlocked.Exchange(ref hasPeer, 0);
        if (Volatile.Read(ref active) == 0 ||
            Interlocked.CompareExchange(ref peerLostSent, 1, 0) != 0)
            return;
        await events.PeerLostAsync();
    }

    private async Task SafeFatalAsync(string message)
    {
        // After disposal no fatal error is raised. Errors from FatalAsync are swallowed because
        // every caller is an event handler or a discarded task.
        if (Volatile.Read(ref active) == 0)
            return;
        try
        {
            await events.FatalAsync(message);
        }
        catch
        {
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the first call tears down; later calls return at once.
        if (Interlocked.Exchange(ref active, 0) == 0)
            return ValueTask.CompletedTask;
        // Cancelling the lifetime and the start wait makes a StartAsync still in progress end with
        // cancellation.
        lifetime?.Cancel();
        advertisingStarted?.TrySetCanceled();
        var currentProvider = provider;
        provider = null;
        if (currentProvider is not null)
        {
            currentProvider.AdvertisementStatusChanged -= OnAdvertisementStatusChanged;
            try { currentProvider.StopAdvertising(); } catch { }
        }
        if (receiveCharacteristic is not null)
            receiveCharacteristic.WriteRequested -= OnWriteRequested;
        if (transmitCharacteristic is not null)
            transmitCharacteristic.SubscribedClientsChanged -= OnSubscribedClientsChanged;
        // Clearing these under the lock makes SendAsync fail at its next chunk instead of
        // notifying through a stale client.
        lock (stateLock)
        {
            if (subscribedSession is not null)
                subscribedSession.SessionStatusChanged -= OnPeerSessionStatusChanged;
            subscribedClient = null;
            subscribedSession = null;
            subscribedDeviceId = null;
            receiveCharacteristic = null;
            transmitCharacteristic = null;
        }
        Interlocked.Exchange(ref hasPeer, 0);
        // lifetime is cleared here, which is why StartAsync keeps its own copy of the token.
        lifetime?.Dispose();
        lifetime = null;
        return ValueTask.CompletedTask;
    }
}
