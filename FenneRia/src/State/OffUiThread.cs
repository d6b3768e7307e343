namespace FenneRia.State;

/// <summary>
/// Hops UI-thread-bound work off it. The Blazor-level <see cref="SemaphoreSlim"/> queues
/// serialize the *calls*, but the turn itself would still run inline on the dispatcher
/// thread — which is what blocks the frame for the length of the OS round-trip.
/// </summary>
public static class OffUiThread
{
    /// <summary>
    /// The token goes both to Task.Run and to the work itself: Task.Run only skips starting when it
    /// is already cancelled, and after that the work has to watch the token.
    /// </summary>
    public static Task<T> RunAsync<T>(Func<CancellationToken, Task<T>> work, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Task.Run unwraps the inner Task<T>, so the caller awaits the work itself and not just
        // its scheduling.
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }

    public static Task RunAsync(Func<CancellationToken, Task> work, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(() => work(cancellationToken), cancellationToken);
    }
}
