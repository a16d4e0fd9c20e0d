// Stand-in for Windows' radio control, compiled only when the helper is not built for Windows. The
// radio's state comes from NEARBY_BT_STUB (see StubAdapterSettings).
namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown = 0,
    On = 1,
    Off = 2,
    Disabled = 3,
}

public enum RadioAccessStatus
{
    Unspecified = 0,
    Allowed = 1,
    DeniedByUser = 2,
    DeniedBySystem = 3,
}

public sealed class Radio
{
    internal Radio(RadioState state) => State = state;

    public RadioState State { get; private set; }

    public string Name => "Bluetooth";

    public static Task<RadioAccessStatus> RequestAccessAsync() => Task.FromResult(RadioAccessStatus.Allowed);

    public Task<RadioAccessStatus> SetStateAsync(RadioState value)
    {
        // A disabled radio is held by a hardware switch or policy that no app can lift.
        if (State == RadioState.Disabled) return Task.FromResult(RadioAccessStatus.DeniedBySystem);
        State = value;
        return Task.FromResult(RadioAccessStatus.Allowed);
    }
}
