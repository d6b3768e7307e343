/*
 * Cancels and then disposes a token source, and does nothing for null. Cancel runs registered
 * callbacks synchronously, so on the UI thread the work is moved to the thread pool.
 */
using FenneRia.Common;
using Serilog;

namespace FenneRia.Async;

public static class CancellationTokenSourceExtensions
{
    public static void CancelAndDispose(this CancellationTokenSource? source)
    {
        if (source == null)
            return;

        if (UiThread.IsCurrent)
        {
            // The work is fire-and-forget, so on the UI thread this method returns before
            // cancellation has happened.
            _ = Task.Run(() => CancelThenDispose(source));
            return;
        }

        CancelThenDispose(source);
    }

    private static void CancelThenDispose(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (AggregateException exception)
        {
            // A failing callback is only logged, and the finally block still disposes the source.
            Log.Warning(exception, "A cancellation callback failed");
        }
        finally
        {
            source.Dispose();
        }
    }
}
