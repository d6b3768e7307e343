using Serilog;

namespace FenneRia.Components.Common;

/// <summary>
/// Coalesces repeated update notifications into a single queued render turn.
/// </summary>
/// <remarks>
/// <para>
/// Rapid signals from progress pumps, long-running callers, <c>StateChanged</c> events, and
/// timers can call <see cref="Notify"/> many times per second. Each call would otherwise
/// post a fresh <c>InvokeAsync</c> render turn — a full Blazor diff. A "render pending" latch
/// collapses every signal that lands while a render is already queued into that one turn.
/// </para>
/// <para>
/// The wrapped <c>update</c> action is expected to read the <i>latest</i> state when it runs
/// (e.g. ignores which payload triggered it), so coalescing only drops redundant renders and
/// never drops data. Signals that cannot contribute to the render — because the latch was
/// captured by a turn already queued, or because the owner has been disposed — are no-ops.
/// </para>
/// <para>
/// <b>Threading.</b> <see cref="Notify"/> is freely callable from any thread; the caller-supplied
/// <c>dispatch</c> is what marshals work onto the renderer's synchronization context, so e.g. a
/// window-message pump can call <see cref="Notify"/> directly while tests pass an inline
/// <c>dispatch</c>.
/// </para>
/// <para>
/// <b>Exception safety.</b> If <c>dispatch</c> itself fails to schedule a turn (e.g. the renderer
/// is already disposed), the latch is released so the signal is not swallowed forever. Once the
/// owner has been disposed, dispatch failures are no longer logged.
/// </para>
/// </remarks>
public sealed class RenderCoalescer : IDisposable
{
    private readonly Func<Func<Task>, Task> _dispatch;
    private readonly Func<Task> _update;

    /// <summary>
    /// Each pending turn owns a unique claim object. Release clears the latch only if that same
    /// claim is still held, so a stale turn cannot clear a newer turn's latch.
    /// </summary>
    private object? _pendingClaim;
    private int _disposed;

    public RenderCoalescer(Func<Func<Task>, Task> dispatch, Action update)
        : this(dispatch, () =>
        {
            update();
            return Task.CompletedTask;
        })
    {
    }

    public RenderCoalescer(Func<Func<Task>, Task> dispatch, Func<Task> update)
    {
        _dispatch = dispatch;
        _update = update;
    }

    /// <summary>
    /// Requests a render. A no-op when one is already queued and unclaimed, or when the owner
    /// has been disposed.
    /// </summary>
    public void Notify()
    {
        // This is a cheap pre-check to avoid allocating a claim when a turn is already queued. The
        // CompareExchange below is the real gate.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _pendingClaim) is not null)
            return;

        var claim = new object();
        // If another thread won the race, its turn will render the latest state, so this signal is
        // dropped.
        if (Interlocked.CompareExchange(ref _pendingClaim, claim, null) is not null)
            return;

        Task posted;
        try
        {
            // If dispatch throws synchronously, the turn was never queued, so the latch is freed
            // and the next Notify can try again.
            posted = _dispatch(() => RunAsync(claim));
        }
        catch (Exception ex)
        {
            Release(claim);
            LogDispatchFailure(ex);
            return;
        }

        // A dispatch task that completed successfully needs no follow-up. The continuation runs
        // only on fault or cancellation.
        if (!posted.IsCompletedSuccessfully)
            posted.ContinueWith(
                static (task, state) =>
                {
                    var (self, claim) = (ValueTuple<RenderCoalescer, object>)state!;
                    self.OnDispatchIncomplete(task, claim);
                },
                (this, claim),
                CancellationToken.None,
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    /// <summary>
    /// Disposal is only a flag. Turns already queued still run, but RunAsync then skips the update.
    /// </summary>
    public void Dispose() => Volatile.Write(ref _disposed, 1);

    private async Task RunAsync(object claim)
    {
        // Release the latch before running the update so signals arriving while the turn executes
        // queue a follow-up turn instead of being lost behind this one.
        Release(claim);
        if (Volatile.Read(ref _disposed) != 0)
            return;

        await _update();
    }

    private bool Release(object claim) =>
        Interlocked.CompareExchange(ref _pendingClaim, null, claim) == claim;

    private void OnDispatchIncomplete(Task task, object claim)
    {
        // Release returns true only if this claim was still held, meaning the turn never ran. An
        // already-cleared claim on a live owner means the turn ran or was superseded, so nothing
        // is logged.
        var released = !Release(claim);
        var disposed = Volatile.Read(ref _disposed) != 0;
        if (released && !disposed)
            return;

        var error = task.Exception?.GetBaseException();
        if (!disposed && error is not null)
            LogDispatchFailure(error);
    }

    private static void LogDispatchFailure(Exception error)
    {
        // These two exceptions are expected while the renderer or circuit shuts down, so they are
        // not worth a warning.
        if (error is ObjectDisposedException or OperationCanceledException)
            return;

        Log.Warning(error, "Render update could not be dispatched");
    }
}
