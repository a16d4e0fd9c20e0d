/*
 * User-facing error messages for the Bluetooth Nearby helper. Most describe a Windows step that
 * failed, from setting up the service to sending data. Two describe a connected peer that lacks
 * the expected service or encrypted channels.
 */
namespace BravaVia.NearbyBluetoothHelper;

internal static class BluetoothErrorText
{
    internal static string HostSetup = "Windows could not create the Bluetooth Nearby service.";
    internal static string Advertising = "Windows could not start Bluetooth Nearby advertising.";
    internal static string Scanning = "Windows could not start scanning for the Bluetooth Nearby device.";
    internal static string Connecting = "Windows could not connect to the Bluetooth Nearby device.";
    internal static string ServiceMissing = "The nearby device does not expose the BravaVia Bluetooth service.";
    internal static string ChannelsMissing = "The nearby device is missing a required encrypted Bluetooth channel.";
    internal static string Notifications = "Windows could not enable encrypted Bluetooth Nearby notifications.";
    internal static string Sending = "The Bluetooth Nearby link failed while sending data.";
}
