// Stand-in for Windows' Bluetooth LE advertisement watcher, compiled only when the helper is not
// built for Windows: it hears the advertisements that hosting helpers on this machine publish as
// files (see StubAir), a few times a second.
using NearbyBluetoothStub;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Active = 1,
}

public enum BluetoothLEAdvertisementWatcherStatus
{
    Created = 0,
    Started = 1,
    Stopped = 3,
    Aborted = 4,
}

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(Guid serviceUuid) => ServiceUuids = [serviceUuid];

    public IList<Guid> ServiceUuids { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong address, Guid serviceUuid)
    {
        BluetoothAddress = address;
        Advertisement = new BluetoothLEAdvertisement(serviceUuid);
    }

    public BluetoothLEAdvertisement Advertisement { get; }

    public ulong BluetoothAddress { get; }

    public BluetoothAddressType BluetoothAddressType => BluetoothAddressType.Public;
}

public sealed class BluetoothLEAdvertisementWatcherStoppedEventArgs
{
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private static readonly TimeSpan ScanInterval = TimeSpan.FromMilliseconds(250);
    private CancellationTokenSource? scanning;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementWatcherStatus Status { get; private set; }

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementWatcherStoppedEventArgs>? Stopped;

    public void Start()
    {
        // As on Windows, a watcher that cannot scan aborts instead of throwing.
        if (!StubAdapterSettings.Read().CanScan)
        {
            Status = BluetoothLEAdvertisementWatcherStatus.Aborted;
            return;
        }
        scanning = new CancellationTokenSource();
        Status = BluetoothLEAdvertisementWatcherStatus.Started;
        _ = ScanAsync(scanning.Token);
    }

    public void Stop()
    {
        if (Status != BluetoothLEAdvertisementWatcherStatus.Started) return;
        scanning?.Cancel();
        Status = BluetoothLEAdvertisementWatcherStatus.Stopped;
        Stopped?.Invoke(this, new BluetoothLEAdvertisementWatcherStoppedEventArgs());
    }

    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The first look waits too, so nothing is heard before Start has returned.
            while (true)
            {
                await Task.Delay(ScanInterval, cancellationToken);
                foreach (var (port, serviceUuid) in StubAir.Read())
                {
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(port, serviceUuid));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
