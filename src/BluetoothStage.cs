/*
 * Holds the stage names used as string values in stage events.
 */
namespace BravaVia.NearbyBluetoothHelper;

internal static class BluetoothStage
{
    internal const string Scanning = "scanning";
    internal const string Connecting = "connecting";
}
