// Stand-in for the part of Windows.Foundation that the helper calls, compiled only when the helper
// is not built for Windows. Windows' IAsyncOperation is a Task<T> throughout the stand-in.
namespace Windows.Foundation;

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

public sealed class Deferral
{
    private readonly Action completed;

    internal Deferral(Action completed) => this.completed = completed;

    public void Complete() => completed();
}
