/*
 * Groups the asynchronous callbacks a Bluetooth role uses to report readiness, peers, received
 * data, failures, stages and scanning.
 */
namespace BravaVia.NearbyBluetoothHelper;

internal sealed record BluetoothRoleEvents(
    Func<Task> ReadyAsync,
    Func<Task> PeerAsync,
    Func<Task> PeerLostAsync,
    Func<ReadOnlyMemory<byte>, Task> DataAsync,
    Func<string, Task> FatalAsync,
    Func<string, Task> StageAsync,
    Func<long, long, Task> ScanAsync);
