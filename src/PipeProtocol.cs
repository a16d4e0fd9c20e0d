using System.Text.Json;

namespace BravaVia.NearbyBluetoothHelper;

/// <summary>
/// Standard input and output carry one JSON object per line, UTF-8 without a byte order mark.
/// </summary>
internal static class PipeProtocol
{
    internal static async Task WriteControlAsync<T>(
        Stream output,
        SemaphoreSlim outputGate,
        T message,
        CancellationToken cancellationToken)
    {
        // The line is built whole before the gate is taken, so the gate is held only for the
        // write and a message is never split by another one.
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var line = new byte[json.Length + 1];
        json.CopyTo(line, 0);
        line[^1] = (byte)'\n';
        await outputGate.WaitAsync(cancellationToken);
        try
        {
            await output.WriteAsync(line, cancellationToken);
            await output.FlushAsync(cancellationToken);
        }
        finally
        {
            outputGate.Release();
        }
    }
}
