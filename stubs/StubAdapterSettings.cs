// Part of the stand-in for Windows' Bluetooth LE stack, compiled only when the helper is not built
// for Windows: the adapter this machine pretends to have, and the "air" that carries a hosting
// helper's advertisement to the joining helpers on the same machine.
using Windows.Devices.Radios;

namespace NearbyBluetoothStub;

/// <summary>
/// A ready adapter unless NEARBY_BT_STUB, a comma list, says otherwise. It is read anew each time,
/// so every question answers for the setting of that moment.
/// </summary>
internal sealed class StubAdapterSettings
{
    internal const int DefaultMtu = 247;

    internal bool Adapter = true;
    internal bool Radio = true;
    internal RadioState RadioState = RadioState.On;
    internal bool LowEnergy = true;
    internal bool Peripheral = true;
    internal bool Central = true;
    internal bool AccessDenied;
    internal int Mtu = DefaultMtu;

    internal bool RadioOn => Radio && RadioState == RadioState.On;

    internal bool CanHost => Adapter && LowEnergy && Peripheral && !AccessDenied;

    internal bool CanScan => Adapter && LowEnergy && Central && !AccessDenied && RadioOn;

    internal static StubAdapterSettings Read()
    {
        var settings = new StubAdapterSettings();
        var words = (Environment.GetEnvironmentVariable("NEARBY_BT_STUB") ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            switch (word)
            {
                case "no-adapter": settings.Adapter = false; break;
                case "no-radio": settings.Radio = false; break;
                case "radio=Off": settings.RadioState = RadioState.Off; break;
                case "radio=Disabled": settings.RadioState = RadioState.Disabled; break;
                case "radio=Unknown": settings.RadioState = RadioState.Unknown; break;
                case "no-le": settings.LowEnergy = false; break;
                case "no-peripheral": settings.Peripheral = false; break;
                case "no-central": settings.Central = false; break;
                case "access-denied": settings.AccessDenied = true; break;
                // An ATT MTU is at least 23 bytes, the Bluetooth default.
                case var mtu when mtu.StartsWith("mtu=", StringComparison.Ordinal) &&
                    int.TryParse(mtu.AsSpan(4), out var size) && size >= 23:
                    settings.Mtu = size;
                    break;
                default:
                    // Standard output carries the JSON, so a mistyped word is told on standard error.
                    Console.Error.WriteLine($"NEARBY_BT_STUB: unknown word '{word}' ignored.");
                    break;
            }
        }
        return settings;
    }
}

/// <summary>
/// An advertisement is a file named after the host's loopback port that holds its service UUID,
/// in NEARBY_BT_AIR or else a folder in the temp directory.
/// </summary>
internal static class StubAir
{
    private static string Folder =>
        Environment.GetEnvironmentVariable("NEARBY_BT_AIR") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Path.GetTempPath(), "nearby-bt-air");

    internal static string Publish(int port, Guid serviceUuid)
    {
        Directory.CreateDirectory(Folder);
        var file = Path.Combine(Folder, $"{port}.adv");
        // Written aside and moved in, so a watcher never reads half an advertisement.
        var pending = file + ".tmp";
        File.WriteAllText(pending, serviceUuid.ToString());
        File.Move(pending, file, overwrite: true);
        return file;
    }

    internal static void Withdraw(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
    }

    internal static List<(ulong Port, Guid ServiceUuid)> Read()
    {
        var heard = new List<(ulong, Guid)>();
        try
        {
            foreach (var file in Directory.EnumerateFiles(Folder, "*.adv"))
            {
                if (ushort.TryParse(Path.GetFileNameWithoutExtension(file), out var port) &&
                    Guid.TryParse(File.ReadAllText(file), out var serviceUuid))
                {
                    heard.Add((port, serviceUuid));
                }
            }
        }
        catch (IOException)
        {
            // Nothing advertised yet, or a host withdrew its file while it was being read; the
            // next look hears the rest.
        }
        return heard;
    }
}
