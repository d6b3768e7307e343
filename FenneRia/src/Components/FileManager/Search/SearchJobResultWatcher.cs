using FenneRia.Common.Models.Search;
using FenneRia.Components.Common;
using FenneRia.Services.Services.Search;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Subscribes to <see cref="JobsState.OnChange"/> and waits for the background-routed
/// SearchSession to record a terminal <see cref="CompletedJob"/> for the search we armed.
///
/// <para>This replaces the retired <c>TaskCompletionSource</c> ferry. The old ferry was armed
/// <i>before</i> the subscription, so a sub-millisecond fast-path completion won the
/// <c>TrySetResult</c> race and the caller drained an empty queue – "No Results" against a
/// committed journal. Reading the live <c>JobsState.History</c> instead means a fast
/// completion just shows up as a history entry the very next time we look, and the
/// compare-and-swap on <c>jobId</c> means only the in-flight search's entry is ever consumed.</para>
///
/// <para>Deliberately renderer-free so the wire-up is unit-testable without a Blazor
/// component. The component owns marshalling (<c>OnChange</c> fires on the background
/// worker's <c>ThreadPool</c> thread) and the post-completion DB read-back.</para>
/// </summary>
internal sealed class SearchJobResultWatcher
{
    private readonly JobsState _jobs;

    private readonly ISearchResultsStore _store;

    private readonly SearchTelemetryTracker _telemetry;

    private readonly Func<int> _currentRunId;

    private readonly Func<bool> _isDisposed;

    private readonly RenderCoalescer _readBack;

    private readonly Action _stateHasChanged;

    private readonly Action<SearchResultSet> _setResult;

    // Handoff from OnSearch (UI thread) to JobsState.OnChange (background thread). No lock is
    // required: the UI writes while armed, and the background thread only reads while armed.
    private string? _pendingJobId;

    /// <summary>
    /// These pending fields are read only while _pendingJobId is non-null. Clear and
    /// TakePendingJobId leave them stale, but a null job id makes the read-back ignore them.
    /// </summary>
    private Guid _pendingSearchId;

    private int _pendingRunId;

    private SearchScope _pendingScope;

    private DateTimeOffset _pendingStartedAt;

    /// <summary>True while we are waiting for the pending search's result to land.</summary>
    public bool IsPending { get; private set; }

    /// <summary>
    /// True when the job completed but the result never reached SQLite (store unavailable or
    /// evicted before the read-back). Distinct from the legitimate zero-result case, which still
    /// reads back a persisted empty set and renders the normal "no files found" state.
    /// </summary>
    public bool ResultUnavailable { get; private set; }

    public SearchJobResultWatcher(
        JobsState jobs,
        ISearchResultsStore store,
        SearchTelemetryTracker telemetry,
        Func<int> currentRunId,
        Func<bool> isDisposed,
        Func<Func<Task>, Task> invokeOnRenderThread,
        Action stateHasChanged,
        Action<SearchResultSet> setResult)
    {
        _jobs = jobs;
        _store = store;
        _telemetry = telemetry;
        _currentRunId = currentRunId;
        _isDisposed = isDisposed;
        // Job changes and Arm only notify this coalescer, which also holds the render-thread
        // invoker. ReadBackPendingJob is never called directly.
        _readBack = new RenderCoalescer(invokeOnRenderThread, ReadBackPendingJob);
        _stateHasChanged = stateHasChanged;
        _setResult = setResult;
    }

    public void Subscribe()
    {
        _jobs.OnChange += HandleJobsChanged;
    }

    public void Unsubscribe()
    {
        _jobs.OnChange -= HandleJobsChanged;
        // The handler is detached before the coalescer is disposed, so a late job change finds
        // nothing to notify.
        _readBack.Dispose();
    }

    /// <summary>
    /// Drops any armed watch without side effects. Used on a run-id advance or a query change,
    /// where the in-flight watch no longer corresponds to what should be displayed. The run-id
    /// filter in the read-back already guarantees a cancelled watch can never write results, so
    /// this only tidies the UI flags (it must not cancel the underlying job – the search may
    /// still be wanted).
    /// </summary>
    public void Clear()
    {
        _pendingJobId = null;
        IsPending = false;
        ResultUnavailable = false;
    }

    /// <summary>
    /// Consumes and returns the armed job id, clearing the handoff. The caller uses this to
    /// retire any job that is superseded by a newer search before it can land.
    /// </summary>
    public string? TakePendingJobId()
    {
        // IsPending and the captured fields are left as they are. With the id gone, a later
        // completion of this job is never claimed.
        var jobId = _pendingJobId;
        _pendingJobId = null;
        return jobId;
    }

    /// <summary>
    /// Starts watching for the terminal job of a freshly dispatched search.
    ///
    /// <para>The caller (<c>BlazorFileManager.OnSearch</c>) holds <c>_searchLock</c> and captures
    /// <paramref name="runId"/> from <c>IncrementSearchRun()</c> – i.e. the same run id that was
    /// just consumed by <c>BeginRun</c>. The (jobId, runId) pair is the whole contract: if JobId
    /// were allowed to be null, the run cancelled between <c>SubmitJobAsync</c> and this call
    /// would leak a permanent spinner, which is why the caller treats a null job id as a hard
    /// error and does not arm.</para>
    /// </summary>
    public void Arm(string jobId, Guid searchId, int runId, SearchScope scope, DateTimeOffset startedAt)
    {
        _pendingJobId = jobId;
        _pendingSearchId = searchId;
        _pendingRunId = runId;
        _pendingScope = scope;
        _pendingStartedAt = startedAt;
        IsPending = true;
        ResultUnavailable = false;

        // Catch a completion that raced ahead of us.
        HandleJobsChanged();
    }

    private void HandleJobsChanged()
    {
        _readBack.Notify();
    }

    private void ReadBackPendingJob()
    {
        // A null id means nothing is armed or the completion was already claimed, so repeated
        // notifications do nothing.
        if (_isDisposed() || _pendingJobId == null)
            return;

        // No matching entry means the job is still running. The next notification looks again, and
        // entries for other jobs are ignored.
        var completed = _jobs.History.FirstOrDefault(h => h.JobId == _pendingJobId);
        if (completed == null)
            return;

        // Compare-and-swap: claim this completion exactly once. Capture the pending fields
        // before clearing so the rest of the method no longer depends on shared mutable state.
        var searchId = _pendingSearchId;
        var runId = _pendingRunId;
        var scope = _pendingScope;
        var startedAt = _pendingStartedAt;
        // Clearing the id before any further work means a second notification for the same job
        // finds nothing to claim.
        _pendingJobId = null;

        // Failed or cancelled: surface nothing, just clear the spinner. Do not set
        // ResultUnavailable – that flag means "completed but results gone", which would
        // misdescribe a crash or cancellation. A superseded or cancelled run gets no telemetry:
        // the replacement run records its own terminal event and double-counting would skew the
        // count / failure-rate signals. A failed run still records, with an Unknown category.
        if (!string.Equals(completed.Status, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            IsPending = false;

            if (runId == _currentRunId() && !string.Equals(completed.Status, "Cancelled", StringComparison.OrdinalIgnoreCase))
            {
                // A failure records zero results and the time since startedAt. It flushes any
                // earlier pending event, as every RecordCompleted call does.
                _telemetry.RecordCompleted(scope, 0, DateTimeOffset.UtcNow - startedAt, SearchErrorCategory.Unknown);
            }

            _stateHasChanged();
            return;
        }

        // A superseded run must not overwrite the newer search's results. An unconsumed
        // JobGroup entry still sits in JobsState.History until trimmed, so this guard is the
        // only thing standing between a slow search and stale results painting over fresh ones.
        if (_isDisposed() || runId != _currentRunId())
            return;

        // A null set from a successful TryGet is treated the same as a missing entry.
        if (!_store.TryGet(searchId, out var allResults) || allResults == null)
        {
            // Eviction or store failure – the job finished but the result never reached us.
            // Distinct from a legitimate zero-result search, which still has a persisted empty set.
            IsPending = false;
            ResultUnavailable = true;
            _stateHasChanged();
            return;
        }

        _setResult(allResults);
        IsPending = false;

        // TotalCount feeds the bucket. IsPartial is reported as PartialResult rather than None.
        _telemetry.RecordCompleted(scope, allResults.TotalCount, DateTimeOffset.UtcNow - startedAt,
            allResults.IsPartial ? SearchErrorCategory.PartialResult : SearchErrorCategory.None);

        _stateHasChanged();
    }
}
