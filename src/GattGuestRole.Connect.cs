using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BravaVia.NearbyBluetoothHelper;

internal sealed partial class GattGuestRole
{
    /// <summary>
    /// One attempt to reach the host behind a matching advertisement. It ends with a peer, a
    /// failure that goes through HandleAttemptFailureAsync, or quietly when the role moved on.
    /// </summary>
    private async Task ConnectAsync(ulong address, BluetoothAddressType addressType, int observedGeneration)
    {
        BluetoothLEDevice? attemptDevice = null;
        GattSession? attemptSession = null;
        GattDeviceService? attemptService = null;
        GattCharacteristic? attemptTransmit = null;
        try
        {
            await events.StageAsync(BluetoothStage.Connecting);
            EnsureCurrent(observedGeneration);
            using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime!.Token);
            attemptTimeout.CancelAfter(ConnectAttemptTimeout);
            var token = attemptTimeout.Token;

            attemptDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(address, addressType).AsTask(token);
            EnsureCurrent(observedGeneration);
            if (attemptDevice is null) throw new AttemptFailedException(BluetoothErrorText.Connecting);
            attemptDevice.ConnectionStatusChanged += OnConnectionStatusChanged;

            attemptSession = await GattSession.FromDeviceIdAsync(attemptDevice.BluetoothDeviceId).AsTask(token);
            EnsureCurrent(observedGeneration);
            if (attemptSession is null) throw new AttemptFailedException(BluetoothErrorText.Connecting);
            // The session holds the link open between writes, which Windows would otherwise drop
            // when the device looks idle.
            attemptSession.MaintainConnection = true;
            attemptSession.SessionStatusChanged += OnSessionStatusChanged;

            var services = await attemptDevice.GetGattServicesForUuidAsync(serviceUuid, BluetoothCacheMode.Uncached).AsTask(token);
            EnsureCurrent(observedGeneration);
            if (services.Status != GattCommunicationStatus.Success) throw new AttemptFailedException(BluetoothErrorText.Connecting);
            attemptService = services.Services.FirstOrDefault()
                ?? throw new AttemptFailedException(BluetoothErrorText.ServiceMissing);

            // The host names the characteristics from its side: it receives on GuestToHost, which
            // this role writes to, and transmits on HostToGuest, which notifies this role.
            var receive = await FindCharacteristicAsync(attemptService, NearbyGattProfile.GuestToHost, token);
            EnsureCurrent(observedGeneration);
            var transmit = await FindCharacteristicAsync(attemptService, NearbyGattProfile.HostToGuest, token);
            EnsureCurrent(observedGeneration);
            if (receive is null || transmit is null) throw new AttemptFailedException(BluetoothErrorText.ChannelsMissing);

            attemptTransmit = transmit;
            transmit.ValueChanged += OnNotificationReceived;
            var subscription = await transmit.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(
                GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask(token);
            EnsureCurrent(observedGeneration);
            if (subscription.Status != GattCommunicationStatus.Success) throw new AttemptFailedException(BluetoothErrorText.Notifications);

            lock (stateLock)
            {
                // Checked under the lock as well, so a dispose that already cleared the fields
                // never sees this attempt's objects stored after it.
                EnsureCurrent(observedGeneration);
                device = attemptDevice;
                session = attemptSession;
                service = attemptService;
                receiveCharacteristic = receive;
                transmitCharacteristic = transmit;
            }
            attemptDevice = null;
            attemptSession = null;
            attemptService = null;
            attemptTransmit = null;
            Interlocked.Exchange(ref hasPeer, 1);
            await events.PeerAsync();
        }
        catch (Exception ex)
        {
            ReleaseConnection(attemptDevice, attemptSession, attemptService, attemptTransmit);
            // A stale attempt ends quietly; anything else, a timeout included, is a failed attempt.
            try { EnsureCurrent(observedGeneration); }
            catch (OperationCanceledException) { return; }
            lastAttemptFailure = ex is AttemptFailedException ? ex.Message : BluetoothErrorText.Connecting;
            await HandleAttemptFailureAsync();
        }
    }

    private static async Task<GattCharacteristic?> FindCharacteristicAsync(
        GattDeviceService attemptService,
        Guid characteristicUuid,
        CancellationToken cancellationToken)
    {
        var result = await attemptService.GetCharacteristicsForUuidAsync(characteristicUuid, BluetoothCacheMode.Uncached)
            .AsTask(cancellationToken);
        if (result.Status != GattCommunicationStatus.Success) throw new AttemptFailedException(BluetoothErrorText.Connecting);
        return result.Characteristics.FirstOrDefault();
    }

    /// <summary>
    /// Releases a connection, a whole one on dispose or the part an attempt opened. Handlers are
    /// detached first so releasing the link raises nothing into this role.
    /// </summary>
    private void ReleaseConnection(
        BluetoothLEDevice? releasedDevice,
        GattSession? releasedSession,
        GattDeviceService? releasedService,
        GattCharacteristic? releasedTransmit)
    {
        if (releasedTransmit != null)
        {
            releasedTransmit.ValueChanged -= OnNotificationReceived;
        }
        if (releasedSession != null)
        {
            releasedSession.SessionStatusChanged -= OnSessionStatusChanged;
            // The session is told to stop holding the link before it is disposed.
            try { releasedSession.MaintainConnection = false; }
            catch { /* The Bluetooth connection may already be closed. */ }
            releasedSession.Dispose();
        }
        if (releasedDevice != null)
        {
            releasedDevice.ConnectionStatusChanged -= OnConnectionStatusChanged;
        }

        releasedService?.Dispose();
        releasedDevice?.Dispose();
    }
}
