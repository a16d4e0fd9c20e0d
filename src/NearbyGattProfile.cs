/*
 * Fixed GATT identifiers for the two directions of Nearby data between guest and host.
 */
namespace BravaVia.NearbyBluetoothHelper;

internal static class NearbyGattProfile {
	internal static readonly Guid GuestToHost = Guid.Parse("A98B70E5-8B9F-4EE5-BDF6-0D83C026FAC1");
	internal static readonly Guid HostToGuest = Guid.Parse("A98B70E6-8B9F-4EE5-BDF6-0D83C026FAC1");
}
