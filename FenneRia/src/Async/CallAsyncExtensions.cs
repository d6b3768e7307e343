/*
 * Runs a service call without blocking the UI thread. When UiThread.IsCurrent is true, the call is
 * queued to the thread pool with Task.Run; otherwise it runs inline on the calling thread. The
 * four overloads cover synchronous calls with and without a result and calls that return a task.
 */
using FenneRia.Common;

namespace FenneRia.Async;

public static class CallAsyncExtensions
{
    public static Task<TResult> CallAsync<T, TResult>(
        this T service,
        Func<T, TResult> call)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (UiThread.IsCurrent)
            return Task.Run(() => call(service));

        try
        {
            // On a non-UI thread the call runs at once, and any exception it throws is put into a
            // faulted task, so the caller sees it on await, as with the Task.Run branch.
            return Task.FromResult(call(service));
        }
        catch (Exception exception)
        {
            return Task.FromException<TResult>(exception);
        }
    }

    public static Task CallAsync<T>(
        this T service,
        Action<T> call)
    {
        ArgumentNullException.ThrowIfNull(call);

        if (UiThread.IsCurrent)
            return Task.Run(() => call(service));

        try
        {
            call(service);
            return Task.CompletedTask;
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }

    public static Task CallAsync<T>(
        this T service,
        Func<T, Task> call)
    {
        ArgumentNullException.ThrowIfNull(call);

        return UiThread.IsCurrent
            ? Task.Run(() => call(service))
            : call(service);
    }

    public static Task<TResult> CallAsync<T, TResult>(
        this T service,
        Func<T, Task<TResult>> call)
    {
        ArgumentNullException.ThrowIfNull(call);

        return UiThread.IsCurrent
            ? Task.Run(() => call(service))
            : call(service);
    }
}
