/*
 * Runs a Windows Bluetooth helper process whose mode is picked from its arguments, and writes JSON
 * event records to standard output. The `--probe`, `--diagnose` and `--fix` modes each collect one
 * result, write it as a single control message and exit. Doctor mode runs when asked for, or when
 * there are no arguments and the console is interactive. With no arguments and redirected input, a
 * HelperRuntime serves standard input and output until it returns. Every write in this file goes
 * through PipeProtocol with one shared one-slot semaphore. WinRtBuffer converts between byte
 * memory and WinRT buffers and caps incoming values at 512 bytes.
 */
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace BravaVia.NearbyBluetoothHelper;

/// <summary>
/// Each message record ends with an Event parameter whose default is its event name, serialized as
/// "ev", so callers build records without naming the event.
/// </summary>
internal sealed record ScanMessage(
    [property: JsonPropertyName("seen")] long Seen,
    [property: JsonPropertyName("matched")] long Matched,
    [property: JsonPropertyName("ev")] string Event = "scan");

internal sealed record ErrorMessage(
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("ev")] string Event = "error");

internal sealed record CapabilityMessage(
    [property: JsonPropertyName("peripheral")] bool Peripheral,
    [property: JsonPropertyName("central")] bool Central,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("ev")] string Event = "capability");

internal sealed record DiagnosticsMessage(
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("arch")] string Arch,
    [property: JsonPropertyName("osOk")] bool OsOk,
    [property: JsonPropertyName("adapter")] bool Adapter,
    [property: JsonPropertyName("radio")] string? Radio,
    [property: JsonPropertyName("radioName")] string? RadioName,
    [property: JsonPropertyName("ble")] bool Ble,
    [property: JsonPropertyName("peripheral")] bool Peripheral,
    [property: JsonPropertyName("central")] bool Central,
    [property: JsonPropertyName("problems")] IReadOnlyList<string> Problems,
    [property: JsonPropertyName("detail")] string? Detail,
    [property: JsonPropertyName("canHost")] bool CanHost,
    [property: JsonPropertyName("canJoin")] bool CanJoin,
    [property: JsonPropertyName("ev")] string Event = "diagnostics");

internal sealed record FixResultMessage(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("ev")] string Event = "fix");

internal sealed record ReadyMessage(
    [property: JsonPropertyName("ev")] string Event = "ready");

internal sealed record StageMessage(
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("ev")] string Event = "stage");

internal sealed record PeerMessage(
    [property: JsonPropertyName("ev")] string Event = "peer");

internal sealed record DataMessage(
    [property: JsonPropertyName("data")] string Data,
    [property: JsonPropertyName("ev")] string Event = "data");

internal sealed record PeerLostMessage(
    [property: JsonPropertyName("ev")] string Event = "peer-lost");

/// <summary>
/// The platform attribute limits these calls to Windows 10 build 19041 or later for the platform
/// analyzer.
/// </summary>
[SupportedOSPlatform("windows10.0.19041")]
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        await using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();
        // A semaphore with one slot, handed to every write call and to the runtime.
        using var outputGate = new SemaphoreSlim(1, 1);

        if (args.Length == 1 && args[0] == "--probe")
        {
            var capability = await BluetoothCapabilityProbe.ProbeAsync();
            await PipeProtocol.WriteControlAsync(output, outputGate, capability, CancellationToken.None);
            return 0;
        }

        if (args.Length == 1 && args[0] == "--diagnose")
        {
            var diagnostics = await BluetoothDiagnostics.CollectAsync();
            await PipeProtocol.WriteControlAsync(output, outputGate, diagnostics, CancellationToken.None);
            return 0;
        }

        // Here the exit code follows the fix result: 0 when Ok, otherwise 1.
        if (args.Length == 2 && args[0] == "--fix")
        {
            var result = await BluetoothDiagnostics.ApplyFixAsync(args[1]);
            await PipeProtocol.WriteControlAsync(output, outputGate, result, CancellationToken.None);
            return result.Ok ? 0 : 1;
        }

        // `--diagnose` given alone was already handled above, so it reaches doctor mode only with
        // other arguments. For example, `--diagnose --verbose` lands here.
        if (args.Any(a => a is "--doctor" or "--diagnose" or "/doctor") ||
            (args.Length == 0 && !Console.IsInputRedirected))
        {
            return await BluetoothDoctor.RunAsync(args);
        }

        // Any other non-empty argument list is rejected with exit code 2.
        if (args.Length != 0)
        {
            await PipeProtocol.WriteControlAsync(
                output,
                outputGate,
                new ErrorMessage("The Bluetooth helper command line is invalid."),
                CancellationToken.None);
            return 2;
        }

        // Exit codes: 0 after a normal runtime finish, 1 after any exception.
        try
        {
            await using var runtime = new HelperRuntime(input, output, outputGate);
            await runtime.RunAsync();
            return 0;
        }
        catch
        {
            // If writing the error report fails too, that failure is ignored so the process still
            // returns 1.
            try
            {
                await PipeProtocol.WriteControlAsync(
                    output,
                    outputGate,
                    new ErrorMessage("The Bluetooth helper stopped after an unexpected failure."),
                    CancellationToken.None);
            }
            catch
            {
            }
            return 1;
        }
    }
}

internal static class WinRtBuffer
{
    /// <summary>
    /// 512 bytes is the largest incoming value that ToBytes accepts.
    /// </summary>
    internal const int MaxGattAttributeBytes = 512;
    internal static IBuffer FromBytes(ReadOnlyMemory<byte> bytes)
    {
        using DataWriter writer = new();
        // DataWriter takes an array, so the memory is copied out first.
        writer.WriteBytes(bytes.ToArray());
        return writer.DetachBuffer();
    }

    internal static byte[] ToBytes(IBuffer buffer)
    {
        // The size is checked before allocating, so the checked cast below only sees values up to
        // 512.
        if (buffer.Length > MaxGattAttributeBytes)
        {
            throw new InvalidOperationException("The Bluetooth peer sent an oversized ATT value.");
        }

        // An uninitialized array is enough because ReadBytes fills every element.
        var result = GC.AllocateUninitializedArray<byte>(checked((int)buffer.Length));
        using var reader = DataReader.FromBuffer(buffer);
        // An empty buffer returns an empty array without reading.
        if (result.Length > 0)
        {
            reader.ReadBytes(result);
        }
        return result;
    }
}
