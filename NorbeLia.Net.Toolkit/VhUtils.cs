/*
 * Small helpers that do not fit a narrower namespace.
 */
namespace NorbeLia.Net.Toolkit;

public static class VhUtils
{
    // Cancels unless the source is already disposed; a callback's failure is swallowed too, since
    // the caller is tearing down.
    public static void TryCancel(this CancellationTokenSource cancellationTokenSource)
    {
        try
        {
            cancellationTokenSource.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (AggregateException)
        {
        }
    }
}
