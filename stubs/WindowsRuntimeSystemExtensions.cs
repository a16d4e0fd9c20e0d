// Stand-in for the AsTask extension that the Windows SDK adds to its async operations; here the
// operations already are tasks, so a cancelled token only stops the wait. Compiled only when the
// helper is not built for Windows.
namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this Task<TResult> operation, CancellationToken cancellationToken) =>
        operation.WaitAsync(cancellationToken);
}
