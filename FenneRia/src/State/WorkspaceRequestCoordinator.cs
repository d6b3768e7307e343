/*
 * Gives each workspace tab one live request per kind and branch, and cancels older work when newer
 * work for the same key starts. Begin and BeginAfterSupersededAsync register a request under the
 * lock and cancel any request it replaces. Each returns a lease whose Dispose unregisters the
 * request and signals its completion. Cancel, CancelKind, CancelTab and CancelAll cancel only the
 * newest request per matching key. CancelAllAndWaitAsync also blocks new registrations and waits
 * for every unfinished request, including replaced ones, until Resume is called.
 */
namespace FenneRia.State;

/// <summary>
/// Tracks in-flight per-tab workspace requests and supports active cancellation when newer
/// work must supersede older work. A parked HTTP request holds its database/license lease;
/// cancellation makes the whole query pipeline observable and lets that lease unwind.
/// </summary>
public sealed class WorkspaceRequestCoordinator : IDisposable
{
    /// <summary>
    /// Equality covers all three fields, so a null branch and each distinct branch string are
    /// separate keys for the same tab and kind.
    /// </summary>
    public readonly record struct WorkspaceRequestKey(Guid TabId, string RequestKind, string BranchId);

    /// <summary>
    /// Compared by reference, so a replaced request and its replacement stay distinct in the
    /// in-flight set even when they share a key.
    /// </summary>
    internal sealed class ActiveRequest(CancellationTokenSource source)
    {
        public CancellationTokenSource Source { get; } = source;
        public TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly object _gate = new();
    /// <summary>
    /// Holds only the newest request per key; an older one is removed from here as soon as a new
    /// one is registered for the same key.
    /// </summary>
    private readonly Dictionary<WorkspaceRequestKey, ActiveRequest> _active = [];
    /// <summary>
    /// Holds every request whose lease has not been disposed yet, including replaced ones, so a
    /// full cancel-and-wait can also wait for their cleanup.
    /// </summary>
    private readonly HashSet<ActiveRequest> _inFlight = [];
    private bool _admissionPaused;
    private bool _disposed;

    public WorkspaceRequestLease Begin(
        Guid tabId,
        string requestKind,
        string? branchId = null,
        CancellationToken cancellationToken = default)
    {
        var (key, request, supersededRequest) = Register(tabId, requestKind, branchId, cancellationToken);
        // Runs outside the lock, so token callbacks triggered by the cancel never execute while
        // the lock is held.
        CancelSource(supersededRequest);
        return new WorkspaceRequestLease(this, key, request);
    }

    /// <summary>
    /// Begins the newest request only after cancelling the previous one and waiting for its
    /// finally block. Use for operations that must never overlap per-connection metadata setup.
    /// </summary>
    public async Task<WorkspaceRequestLease> BeginAfterSupersededAsync(
        Guid tabId,
        string requestKind,
        string? branchId = null,
        CancellationToken cancellationToken = default)
    {
        var (key, request, previous) = Register(tabId, requestKind, branchId, cancellationToken);
        CancelSource(previous);
        if (previous is not null)
        {
            try
            {
                // The previous request's completion is only ever set to a result, so this await
                // does not throw; it resumes once that lease is disposed.
                await previous.Completion.Task;
                // Throws if this request was itself replaced, or the caller's token fired, while
                // it was waiting.
                request.Source.Token.ThrowIfCancellationRequested();
            }
            catch
            {
                // Unregisters the new request on failure, so it does not stay in the in-flight set
                // forever.
                Complete(key, request);
                throw;
            }
        }
        return new WorkspaceRequestLease(this, key, request);
    }

    private (WorkspaceRequestKey Key, ActiveRequest Request, ActiveRequest? Previous) Register(
        Guid tabId,
        string requestKind,
        string? branchId,
        CancellationToken cancellationToken)
    {
        if (tabId == Guid.Empty)
            throw new ArgumentException("A workspace tab id is required.", nameof(tabId));
        if (string.IsNullOrWhiteSpace(requestKind))
            throw new ArgumentException("A request kind is required.", nameof(requestKind));

        // The kind is trimmed, so " query " and "query" map to the same key.
        var key = new WorkspaceRequestKey(tabId, requestKind.Trim(), branchId);
        ActiveRequest request;
        ActiveRequest? supersededRequest = null;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_admissionPaused)
                throw new InvalidOperationException(
                    "Tenant switch in progress — no new workspace requests are being accepted.");
            // For example, a second query for the same tab and branch takes the key, but the first
            // query stays in the in-flight set until its lease is disposed.
            if (_active.Remove(key, out var previous))
                supersededRequest = previous;
            // Linking means cancelling the caller's token also cancels this request.
            request = new ActiveRequest(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
            _active[key] = request;
            _inFlight.Add(request);
        }
        return (key, request, supersededRequest);
    }

    public void Cancel(Guid tabId, string requestKind, string? branchId = null) =>
        CancelWhere(key => key.TabId == tabId
            && string.Equals(key.RequestKind, requestKind, StringComparison.Ordinal)
            && string.Equals(key.BranchId, branchId, StringComparison.Ordinal));

    public void CancelKind(Guid tabId, string requestKind) =>
        CancelWhere(key => key.TabId == tabId && string.Equals(key.RequestKind, requestKind, StringComparison.Ordinal));

    public void CancelTab(Guid tabId) => CancelWhere(key => key.TabId == tabId);

    public void CancelAll() => CancelWhere(_ => true);

    /// <summary>
    /// Pauses admission, signals every in-flight request, and waits for their cleanup.
    /// Admission must resume only after its owner is definitively switching or disposing the
    /// services that could otherwise start another parked workspace request.
    /// </summary>
    public async Task<bool> CancelAllAndWaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        ActiveRequest[] requests;
        lock (_gate)
        {
            _admissionPaused = true;
            // This snapshot includes replaced requests, unlike the snapshot CancelWhere takes from
            // the key map.
            requests = [.. _inFlight];
            // After clearing, later Complete calls find no key entry and only remove the request
            // from the in-flight set.
            _active.Clear();
        }
        foreach (var request in requests)
            CancelSource(request);
        if (requests.Length == 0)
            return true;
        try
        {
            await Task.WhenAll(requests.Select(request => request.Completion.Task))
                .WaitAsync(timeout, cancellationToken);
            return true;
        }
        catch (TimeoutException)
        {
            // Admission stays paused after a timeout as well as after success; only Resume reopens
            // it.
            return false;
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _admissionPaused = false;
        }
    }

    private void Complete(WorkspaceRequestKey key, ActiveRequest request)
    {
        lock (_gate)
        {
            // The reference check keeps a replaced request's cleanup from removing a newer request
            // registered under the same key.
            if (_active.TryGetValue(key, out var current) && ReferenceEquals(current, request))
                _active.Remove(key);
            _inFlight.Remove(request);
        }
        // The source is disposed before completion is signalled, so any waiter resumes only after
        // cleanup has finished.
        request.Source.Dispose();
        request.Completion.TrySetResult();
    }

    private void CancelWhere(Func<WorkspaceRequestKey, bool> predicate)
    {
        List<ActiveRequest> requests;
        lock (_gate)
            requests = _active.Where(pair => predicate(pair.Key)).Select(pair => pair.Value).ToList();
        foreach (var request in requests)
            CancelSource(request);
    }

    private static void CancelSource(ActiveRequest? request)
    {
        if (request is null)
            return;
        try { request.Source.Cancel(); }
        catch (ObjectDisposedException) { /* The request already completed and disposed its source. */ }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Cancels the newest request per key but does not wait for any of them to finish.
        CancelWhere(_ => true);
    }

    public sealed class WorkspaceRequestLease : IDisposable
    {
        private readonly WorkspaceRequestCoordinator _owner;
        private readonly WorkspaceRequestKey _key;
        private ActiveRequest? _request;

        internal WorkspaceRequestLease(WorkspaceRequestCoordinator owner, WorkspaceRequestKey key, ActiveRequest request)
        {
            _owner = owner;
            _key = key;
            _request = request;
        }

        /// <summary>
        /// Once the lease is disposed, callers get a token that is already cancelled.
        /// </summary>
        public CancellationToken Token => _request?.Source.Token ?? new CancellationToken(canceled: true);

        public void Cancel() => _request?.Source.Cancel();

        public void Dispose()
        {
            // The atomic swap lets only the first Dispose call complete the request; later calls
            // do nothing.
            var request = Interlocked.Exchange(ref _request, null);
            if (request is not null)
                _owner.Complete(_key, request);
        }
    }
}
