// Stand-in for the Windows SDK namespace that GattGuestRole imports; the helper calls nothing in
// it, so it stays empty. Compiled only when the helper is not built for Windows.
namespace System.Runtime.InteropServices.WindowsRuntime;
