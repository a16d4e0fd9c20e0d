/*
 * Checks three limits in the nearby Bluetooth code against a stub radio. A GATT host only accepts
 * guest-to-host writes from a device that has subscribed to host-to-guest notifications. Values
 * over 512 bytes are refused when converted back to a byte array. A payload queue rejects single
 * payloads over 8 MiB outright, and holds senders back while the queued bytes sit at that cap.
 */
using NearbyBluetoothStub;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BravaVia.NearbyBluetoothHelper.Tests;

public class RuleTests
{
    [Fact]
    public async Task HostTakesWritesOnlyFromTheDeviceThatSubscribed()
    {
        // The lock keeps the list consistent if the host raises data callbacks on another thread.
        var received = new List<byte[]>();
        var events = new BluetoothRoleEvents(
            ReadyAsync: () => Task.CompletedTask,
            PeerAsync: () => Task.CompletedTask,
            PeerLostAsync: () => Task.CompletedTask,
            DataAsync: data => { lock (received) received.Add(data.ToArray()); return Task.CompletedTask; },
            FatalAsync: _ => Task.CompletedTask,
            StageAsync: _ => Task.CompletedTask,
            ScanAsync: (_, _) => Task.CompletedTask);
        // A fresh UUID per run means the Single lookup in StubAir matches only this host's
        // advertisement.
        var service = Guid.NewGuid();
        await using var host = new GattHostRole(events);
        await host.StartAsync(service, CancellationToken.None);

        // A joiner of its own, so it can write before it subscribes.
        var port = StubAir.Read().Single(advertisement => advertisement.ServiceUuid == service).Port;
        using var device = (await BluetoothLEDevice.FromBluetoothAddressAsync(port, BluetoothAddressType.Public))!;
        var gattService = (await device.GetGattServicesForUuidAsync(service, BluetoothCacheMode.Uncached)).Services.Single();
        var guestToHost = (await gattService.GetCharacteristicsForUuidAsync(NearbyGattProfile.GuestToHost, BluetoothCacheMode.Uncached)).Characteristics.Single();
        var hostToGuest = (await gattService.GetCharacteristicsForUuidAsync(NearbyGattProfile.HostToGuest, BluetoothCacheMode.Uncached)).Characteristics.Single();

        // Before any subscription, the write fails with ProtocolError and DataAsync is never
        // reached.
        var early = await guestToHost.WriteValueWithResultAsync(WinRtBuffer.FromBytes(new byte[] { 1 }), GattWriteOption.WriteWithResponse);
        Assert.Equal(GattCommunicationStatus.ProtocolError, early.Status);
        Assert.Empty(received);

        // Enabling notifications on the host-to-guest characteristic is what makes this device the
        // accepted peer.
        await hostToGuest.WriteClientCharacteristicConfigurationDescriptorWithResultAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
        var subscribed = await guestToHost.WriteValueWithResultAsync(WinRtBuffer.FromBytes(new byte[] { 2 }), GattWriteOption.WriteWithResponse);
        Assert.Equal(GattCommunicationStatus.Success, subscribed.Status);
        // Only the post-subscribe payload, the single byte 2, was delivered.
        Assert.Equal([[2]], received);
        Assert.True(host.HasPeer);
    }

    [Fact]
    public void PeerValuesOverTheAttributeLimitAreRefused()
    {
        // 512 bytes round-trip and 513 throw, so the limit is exactly 512.
        Assert.Equal(512, WinRtBuffer.ToBytes(WinRtBuffer.FromBytes(new byte[512])).Length);
        Assert.Throws<InvalidOperationException>(() => WinRtBuffer.ToBytes(WinRtBuffer.FromBytes(new byte[513])));
    }

    [Fact]
    public async Task QueueRefusesWhatCanNeverFitAndHoldsSendersAtTheByteCap()
    {
        var queue = new BoundedPayloadQueue();
        // 8 × 1024 × 1024 + 1 = 8,388,609 bytes can never fit, so it throws instead of waiting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync(new byte[8 * 1024 * 1024 + 1], default).AsTask());

        // Exactly 8,388,608 bytes fills the cap, so the next 1-byte enqueue must wait.
        await queue.EnqueueAsync(new byte[8 * 1024 * 1024], default);
        var waiting = queue.EnqueueAsync(new byte[1], default).AsTask();
        await Task.Delay(200);
        Assert.False(waiting.IsCompleted);

        await using var sending = queue.ReadAllAsync(default).GetAsyncEnumerator();
        // Reading one item frees space, and the 10-second timeout fails the test rather than
        // hanging if the sender stays blocked.
        Assert.True(await sending.MoveNextAsync());
        await waiting.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
