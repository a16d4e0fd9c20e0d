// Stand-in for Windows' Bluetooth adapter and LE devices, compiled only when the helper is not
// built for Windows. The adapter follows NEARBY_BT_STUB (see StubAdapterSettings); a device is a
// hosting helper on this machine, reached over loopback (see StubLink).
using NearbyBluetoothStub;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothError
{
    Success = 0,
    NotSupported = 6,
}

public enum BluetoothConnectionStatus
{
    Disconnected = 0,
    Connected = 1,
}

public enum BluetoothAddressType
{
    Public = 0,
}

public enum BluetoothCacheMode
{
    Uncached = 1,
}

public sealed class BluetoothAdapter
{
    private readonly StubAdapterSettings settings;
    private readonly Radio? radio;

    private BluetoothAdapter(StubAdapterSettings settings)
    {
        this.settings = settings;
        radio = settings.Radio ? new Radio(settings.RadioState) : null;
    }

    public bool IsLowEnergySupported => settings.LowEnergy;

    public bool IsPeripheralRoleSupported => settings.Peripheral;

    public bool IsCentralRoleSupported => settings.Central;

    public static Task<BluetoothAdapter?> GetDefaultAsync()
    {
        var settings = StubAdapterSettings.Read();
        if (settings.AccessDenied) throw new UnauthorizedAccessException("Access to the Bluetooth adapter is denied.");
        return Task.FromResult(settings.Adapter ? new BluetoothAdapter(settings) : null);
    }

    public Task<Radio?> GetRadioAsync() => Task.FromResult(radio);
}

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId(string id, StubGuestLink? link)
    {
        Id = id;
        Link = link;
    }

    public string Id { get; }

    /// <summary>
    /// The link a joining helper opened to this device; null for a joiner seen by the host.
    /// </summary>
    internal StubGuestLink? Link { get; }
}

public sealed class BluetoothLEDevice : IDisposable
{
    private readonly StubGuestLink link;

    private BluetoothLEDevice(ulong address, StubGuestLink link)
    {
        this.link = link;
        BluetoothDeviceId = new BluetoothDeviceId($"BluetoothLE#stub-{address}", link);
        link.Closed += () => ConnectionStatusChanged?.Invoke(this, EventArgs.Empty);
    }

    public BluetoothDeviceId BluetoothDeviceId { get; }

    public BluetoothConnectionStatus ConnectionStatus =>
        link.Connected ? BluetoothConnectionStatus.Connected : BluetoothConnectionStatus.Disconnected;

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    /// <summary>
    /// The address is the loopback port that the host advertised; null where nothing answers there.
    /// </summary>
    public static async Task<BluetoothLEDevice?> FromBluetoothAddressAsync(
        ulong bluetoothAddress,
        BluetoothAddressType bluetoothAddressType)
    {
        var link = await StubGuestLink.ConnectAsync(bluetoothAddress);
        return link is null ? null : new BluetoothLEDevice(bluetoothAddress, link);
    }

    public async Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode)
    {
        var (status, body) = await link.RequestAsync(StubFrameKind.FindService, writer => writer.Write(serviceUuid));
        var found = status == GattCommunicationStatus.Success && body!.ReadBoolean();
        return new GattDeviceServicesResult(status, found ? [new GattDeviceService(link)] : []);
    }

    public void Dispose() => link.Close();
}
