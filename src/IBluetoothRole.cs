/*
 * Defines an asynchronously disposable Bluetooth role that starts for a service UUID, reports
 * whether it has a peer, and sends byte payloads.
 */
namespace BravaVia.NearbyBluetoothHelper;

internal interface IBluetoothRole : IAsyncDisposable
{
    bool HasPeer { get; }

    Task StartAsync(Guid serviceUuid, CancellationToken cancellationToken);

    Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken);
}
