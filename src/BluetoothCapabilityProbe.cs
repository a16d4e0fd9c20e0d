using System;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace BravaVia.NearbyBluetoothHelper;

// Answers whether this PC can both host and join a Nearby session right now. Hosting and joining
// are reported separately because an adapter may support only one of the two roles.
internal static class BluetoothCapabilityProbe
{
    /// <summary>
    /// Never throws. Every failure becomes a message with both roles false and a reason, so the
    /// caller only has to handle one shape of result.
    /// </summary>
    internal static async Task<CapabilityMessage> ProbeAsync()
    {
        try
        {
            var adapter = await BluetoothAdapter.GetDefaultAsync();
            if (adapter == null) return Unavailable("This PC has no Bluetooth adapter.");

            var radio = await adapter.GetRadioAsync();
            if (radio == null) return Unavailable("Windows could not query the Bluetooth radio.");
            // Checked before IsLowEnergySupported, so a radio that is only switched off is not
            // reported as a hardware problem.
            switch (radio.State)
            {
                case RadioState.Off:
                    return Unavailable("Bluetooth is turned off in Windows.");
                case RadioState.Disabled:
                    return Unavailable("Bluetooth is disabled by hardware or system policy.");
                case RadioState.Unknown:
                    return Unavailable("The Bluetooth radio is not ready.");
            }

            // Low Energy support is checked only once the radio is known to be on. An adapter
            // reporting no LE support is therefore a hardware answer, not a side effect of the
            // radio being off.
            if (!adapter.IsLowEnergySupported)
            {
                return Unavailable("This Bluetooth adapter does not support Bluetooth Low Energy.");
            }

            bool hosts = adapter.IsPeripheralRoleSupported;
            bool joins = adapter.IsCentralRoleSupported;
            string? reason = null;
            // The reason stays null only when the adapter supports both roles, so a null reason
            // means both host and join are possible.
            if (!hosts && !joins)
            {
                reason = "This adapter cannot host or join a Bluetooth Low Energy Nearby session.";
            }
            else if (!hosts)
            {
                reason = "This adapter can join but cannot host a Bluetooth Nearby session.";
            }
            else if (!joins)
            {
                reason = "This adapter can host but cannot join a Bluetooth Nearby session.";
            }

            // The two flags are passed through as the adapter reports them. Joining alone still
            // counts as a partial success, and a reason is attached.
            return new CapabilityMessage(hosts, joins, reason, "capability");
        }
        catch (UnauthorizedAccessException)
        {
            // This catch has to stay ahead of the general one, or a permission refusal would be
            // reported as a generic query failure.
            return Unavailable("Windows denied access to the Bluetooth radio.");
        }
        catch (Exception)
        {
            // A probe failure is reported as unavailable rather than thrown.
            return Unavailable("Windows could not query the Bluetooth adapter.");
        }
    }

    /// <summary>
    /// Both roles are false here, so every early exit means the PC can neither host nor join.
    /// </summary>
    private static CapabilityMessage Unavailable(string reason)
    {
        return new CapabilityMessage(false, false, reason, "capability");
    }
}
