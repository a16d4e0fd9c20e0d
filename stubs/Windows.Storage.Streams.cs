// Stand-in for the Windows buffers that carry GATT values, compiled only when the helper is not
// built for Windows.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Length { get; }
}

internal sealed class StubBuffer(byte[] bytes) : IBuffer
{
    internal byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}

public sealed class DataWriter : IDisposable
{
    private readonly MemoryStream written = new();

    public void WriteBytes(byte[] value) => written.Write(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new StubBuffer(written.ToArray());
        written.SetLength(0);
        return buffer;
    }

    public void Dispose() => written.Dispose();
}

public sealed class DataReader : IDisposable
{
    private readonly byte[] bytes;
    private int position;

    private DataReader(byte[] bytes) => this.bytes = bytes;

    public static DataReader FromBuffer(IBuffer buffer) => new(((StubBuffer)buffer).Bytes);

    public void ReadBytes(byte[] value)
    {
        // Like Windows, reading past the end of the buffer fails instead of returning less.
        if (bytes.Length - position < value.Length)
            throw new InvalidOperationException("The buffer holds fewer bytes than were asked for.");
        bytes.AsSpan(position, value.Length).CopyTo(value);
        position += value.Length;
    }

    public void Dispose()
    {
    }
}
