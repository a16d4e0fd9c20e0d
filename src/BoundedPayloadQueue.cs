/*
 * Buffers outbound payloads between one writer and one reader. Writers wait while 64 items or 8
 * MiB of payload bytes are queued. A writer first reserves its bytes on a shared counter, then
 * writes to a bounded channel. The reader frees each payload's bytes as it dequeues it and signals
 * the semaphore so that waiting writers retry.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace BravaVia.NearbyBluetoothHelper;

internal sealed class BoundedPayloadQueue
{
    private const int MaxItems = 64;
    private const long MaxBytes = 8L * 1024 * 1024;
    private readonly Channel<byte[]> channel = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(MaxItems)
    {
        AllowSynchronousContinuations = false,
        FullMode = BoundedChannelFullMode.Wait,
        SingleReader = true,
        SingleWriter = true
    });
    private readonly SemaphoreSlim bytesChanged = new(0, int.MaxValue);
    private long queuedBytes;

    internal async ValueTask EnqueueAsync(byte[] payload, CancellationToken cancellationToken)
    {
        // A payload larger than the whole byte budget could never be reserved, so it fails at once
        // instead of waiting forever.
        if (payload.Length > MaxBytes) throw new InvalidOperationException("The Bluetooth outbound item is too large.");
        await ReserveBytesAsync(payload.Length, cancellationToken);
        // If the write is cancelled or the channel is completed, the reserved bytes are returned
        // before rethrowing.
        try { await channel.Writer.WriteAsync(payload, cancellationToken); }
        catch { ReleaseBytes(payload.Length); throw; }
    }

    internal async IAsyncEnumerable<byte[]> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var payload in channel.Reader.ReadAllAsync(cancellationToken))
        {
            ReleaseBytes(payload.Length);
            yield return payload;
        }
    }

    internal void Complete() => channel.Writer.TryComplete();

    private async ValueTask ReserveBytesAsync(long count, CancellationToken cancellationToken)
    {
        while (true)
        {
            var observed = Interlocked.Read(ref queuedBytes);
            // Comparing against MaxBytes - count avoids overflow; with 7 MiB queued, a 2 MiB
            // payload waits until at least 1 MiB is released.
            if (observed <= MaxBytes - count && Interlocked.CompareExchange(ref queuedBytes, observed + count, observed) == observed) return;
            await bytesChanged.WaitAsync(cancellationToken);
        }
    }

    private void ReleaseBytes(long count)
    {
        Interlocked.Add(ref queuedBytes, -count);
        try { bytesChanged.Release(); } catch (SemaphoreFullException) { }
    }
}
