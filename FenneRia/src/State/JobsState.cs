namespace FenneRia.State;

/// <summary>
/// One live background job: a crawl or export. There's no server-side job store — these only live in the UI
/// circuit's memory, so a browser refresh drops the display (the work keeps running; reconnecting picks up new
/// updates). Shown in the global jobs drawer.
/// </summary>
public sealed class ActiveJob
{
    public string JobId { get; set; } = "";
    public string JobType { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string Status { get; set; } = "Running";
    public int Progress { get; set; }
    public int? EstimatedTotal { get; set; }
    public bool Silent { get; set; }
    public bool IsMetadataScan { get; set; }
    public string Message { get; set; } = "";
    public DateTime StartedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public long? BytesTransferred { get; set; }
    public long? TotalBytes { get; set; }
    public double? Rate { get; set; }
    public int? EtaSeconds { get; set; }
    public string? Unit { get; set; }
}

/// <summary>A finished job, for the drawer's "Recent" list. Kept newest-first by JobsState, capped at MaxHistory entries.</summary>
public sealed class CompletedJob
{
    public string JobId { get; set; } = "";
    public string JobType { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string Status { get; set; } = "";
    public int? FinalCount { get; set; }
    public string? Error { get; set; }
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
    public bool Silent { get; set; }
    public bool IsMetadataScan { get; set; }
    public bool UpdatesDriveSummary { get; set; }
    public DateTime StartedAt { get; set; }
}

/// <summary>
/// All collections and counters are read and changed only under _gate. Transition events and
/// OnChange are raised after the lock is released, so handlers may call back into this class.
/// </summary>
public sealed class JobsState
{
    private const int MaxHistory = 200;
    private readonly Dictionary<string, ActiveJob> _active = new();
    private readonly LinkedList<CompletedJob> _history = new();
    /// <summary>
    /// These indexes map a drive or site id (case-insensitive) to its active job ids. A key is
    /// removed once its set is empty, so ContainsKey means at least one active job. They must
    /// change only through AddActiveIndexes and RemoveActiveIndexes to stay in step with _active.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _activeByDrive = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _activeBySite = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _indicatorByDrive = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _indicatorBySite = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    /// <summary>
    /// These counters mirror _active so the counts are O(1). Visible means non-silent; indicator
    /// means non-metadata-scan.
    /// </summary>
    private int _visibleActiveCount;
    private int _indicatorActiveCount;

    // Coalesces high-frequency OnChange so rapid progress ticks don't each trigger a re-render
    // of every subscriber. A pending trailing notify carries the latest snapshot after the throttle window.
    private const int MinNotifyIntervalMs = 250;
    private DateTime _lastNotify = DateTime.MinValue;
    private int _notifyPending;

    /// <summary>Non-silent jobs only — what the drawer's Active tab shows.</summary>
    public IReadOnlyList<ActiveJob> ActiveJobs
    {
        get
        {
            lock (_gate)
            {
                // StartedAt then JobId gives a stable order when two jobs share a start time. The
                // list is a copy, but its items are the live ActiveJob objects.
                return _active.Values.Where(j => !j.Silent).OrderBy(j => j.StartedAt).ThenBy(j => j.JobId).ToList();
            }
        }
    }

    /// <summary>All jobs, silent included.</summary>
    public IReadOnlyList<ActiveJob> ActiveJobsAll
    {
        get
        {
            lock (_gate)
            {
                return _active.Values.OrderBy(j => j.StartedAt).ThenBy(j => j.JobId).ToList();
            }
        }
    }

    /// <summary>Jobs that should visibly signal "work in progress" elsewhere in the shell.</summary>
    public IReadOnlyList<ActiveJob> ActiveIndicatorJobs
    {
        get
        {
            lock (_gate)
            {
                return _active.Values.Where(j => !j.IsMetadataScan).OrderBy(j => j.StartedAt).ThenBy(j => j.JobId).ToList();
            }
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (_gate)
            {
                return _visibleActiveCount;
            }
        }
    }

    public int ActiveCountAll
    {
        get
        {
            lock (_gate)
            {
                return _active.Count;
            }
        }
    }

    public bool HasAnyActiveIndicatorJob
    {
        get
        {
            lock (_gate)
            {
                return _indicatorActiveCount > 0;
            }
        }
    }

    public bool HasActiveJobForSite(string siteId)
    {
        // A blank id returns false without locking. Jobs with a blank DriveId or SiteId are never
        // indexed anyway.
        if (string.IsNullOrWhiteSpace(siteId))
        {
            return false;
        }

        lock (_gate)
        {
            return _activeBySite.ContainsKey(siteId);
        }
    }

    public bool HasActiveJobForDrive(string driveId)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return false;
        }

        lock (_gate)
        {
            return _activeByDrive.ContainsKey(driveId);
        }
    }

    public bool HasActiveIndicatorJobForSite(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId))
        {
            return false;
        }

        lock (_gate)
        {
            return _indicatorBySite.ContainsKey(siteId);
        }
    }

    public bool HasActiveIndicatorJobForDrive(string driveId)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return false;
        }

        lock (_gate)
        {
            return _indicatorByDrive.ContainsKey(driveId);
        }
    }

    /// <summary>
    /// True when this site has an indicator (non-metadata-scan) active job whose status is anything other than
    /// "Queued" — i.e. it's actually running.
    /// </summary>
    /// <remarks>Cost condition: sites→jobs index + per-job status check, so O(k) where k is jobs per site.</remarks>
    public bool HasNonQueuedActiveIndicatorJobForSite(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return false;
        lock (_gate)
        {
            if (!_indicatorBySite.TryGetValue(siteId, out var set)) return false;
            // The status comparison is case-insensitive. An id missing from _active counts as no
            // match.
            return set.Any(id => _active.TryGetValue(id, out var j) && !string.Equals(j.Status, "Queued", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// True when this site has an indicator (non-metadata-scan) active job whose status is "Queued".
    /// </summary>
    /// <remarks>Cost condition: sites→jobs index + per-job status check, so O(k) small.</remarks>
    public bool HasQueuedActiveIndicatorJobForSite(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return false;
        lock (_gate)
        {
            if (!_indicatorBySite.TryGetValue(siteId, out var set)) return false;
            return set.Any(id => _active.TryGetValue(id, out var j) && string.Equals(j.Status, "Queued", StringComparison.OrdinalIgnoreCase));
        }
    }

    public ActiveJob? GetActiveIndicatorJobForDrive(string driveId)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return null;
        }

        lock (_gate)
        {
            // Returns the earliest-started indicator job for the drive, or null when there is
            // none.
            return !_indicatorByDrive.TryGetValue(driveId, out var ids)
                ? null
                : ids.Select(id => _active.TryGetValue(id, out var job) ? job : null)
                    .Where(job => job != null)
                    .OrderBy(job => job!.StartedAt)
                    .ThenBy(job => job!.JobId)
                    .FirstOrDefault();
        }
    }

    public IReadOnlyList<CompletedJob> History
    {
        get
        {
            lock (_gate)
            {
                return _history.ToList();
            }
        }
    }

    public IReadOnlyList<CompletedJob> VisibleHistory
    {
        get
        {
            lock (_gate)
            {
                return _history.Where(job => !job.Silent).ToList();
            }
        }
    }

    public int VisibleHistoryCount
    {
        get
        {
            lock (_gate)
            {
                return _history.Count(job => !job.Silent);
            }
        }
    }

    public event Action? OnChange;
    public event Action<ActiveJob>? JobQueued;
    public event Action<ActiveJob>? JobStarted;
    public event Action<ActiveJob>? JobPausing;
    public event Action<CompletedJob>? JobCompleted;
    public event Action<CompletedJob>? JobFailed;
    public event Action<CompletedJob>? JobPaused;
    public event Action<CompletedJob>? JobCancelled;

    public void UpdateProgress(ActiveJob job)
    {
        if (string.IsNullOrEmpty(job.JobId)) return;
        Action<ActiveJob>? transitionEvent = null;
        lock (_gate)
        {
            // The caller's object itself becomes the stored entry. StartedAt is carried over from
            // the previous entry, so progress updates never reorder the lists.
            job.UpdatedAt = DateTime.UtcNow;
            string? previousStatus = null;
            if (_active.TryGetValue(job.JobId, out var existing))
            {
                previousStatus = existing.Status;
                job.StartedAt = existing.StartedAt;
                // The old entry's indexes are removed before the new ones are added, because
                // Silent, IsMetadataScan, DriveId or SiteId may differ between updates. This keeps
                // counts and sets exact.
                RemoveActiveIndexes(existing);
            }
            _active[job.JobId] = job;
            AddActiveIndexes(job);
            var node = _history.First;
            // A job reported active again drops any Recent row with the same id, so one job never
            // shows in both lists.
            while (node != null) { var next = node.Next; if (node.Value.JobId == job.JobId) _history.Remove(node); node = next; }
            // A null previous status means the first update for an id also fires its status event.
            // Statuses other than these three fire nothing.
            if (!string.Equals(previousStatus, job.Status, StringComparison.OrdinalIgnoreCase))
            {
                // Why: status transitions are detected on the delta against the previous update, so repeated
                // updates with the same status cannot re-fire the transition event.
                if (string.Equals(job.Status, "Queued", StringComparison.OrdinalIgnoreCase))
                    transitionEvent = JobQueued;
                else if (string.Equals(job.Status, "Running", StringComparison.OrdinalIgnoreCase))
                    transitionEvent = JobStarted;
                else if (string.Equals(job.Status, "Pausing", StringComparison.OrdinalIgnoreCase))
                    transitionEvent = JobPausing;
            }
        }
        // The event is raised outside the lock and before the throttled OnChange.
        transitionEvent?.Invoke(job);
        Notify();
    }

    /// <summary>Clears the Recent list. Active jobs are untouched. Paused rows stay
    /// so they remain resumable; only transient states (cancelled, failed, completed) are wiped.</summary>
    public void ClearHistory()
    {
        lock (_gate)
        {
            // Paused rows survive, as the summary says. Everything else in Recent goes, silent
            // rows included.
            var node = _history.First;
            while (node != null)
            {
                var next = node.Next;
                if (!string.Equals(node.Value.Status, "Paused", StringComparison.OrdinalIgnoreCase))
                    _history.Remove(node);
                node = next;
            }
        }
        Notify();
    }

    /// <summary>Clears visible Recent rows only; silent maintenance jobs remain available to the shell indicators.</summary>
    public void ClearVisibleHistory()
    {
        lock (_gate)
        {
            var node = _history.First;
            while (node != null)
            {
                var next = node.Next;
                // Silent rows are skipped here as well as Paused rows.
                if (!node.Value.Silent && !string.Equals(node.Value.Status, "Paused", StringComparison.OrdinalIgnoreCase))
                    _history.Remove(node);
                node = next;
            }
        }
        Notify();
    }

    public void ResetTenantSession()
    {
        lock (_gate)
        {
            // The reset wipes jobs, history, indexes, counters and throttle state together. It
            // then raises OnChange directly, bypassing the throttle, so subscribers see the empty
            // state at once.
            _active.Clear();
            _history.Clear();
            _activeByDrive.Clear();
            _activeBySite.Clear();
            _indicatorByDrive.Clear();
            _indicatorBySite.Clear();
            _visibleActiveCount = 0;
            _indicatorActiveCount = 0;
            _lastNotify = DateTime.MinValue;
            _notifyPending = 0;
        }
        OnChange?.Invoke();
    }

    /// <summary>Moves a job from active to the front of Recent. Caller sets Status / FinalCount / Error first.</summary>
    public void Complete(CompletedJob done)
    {
        if (string.IsNullOrEmpty(done.JobId)) return;
        Action<CompletedJob>? transitionEvent;
        lock (_gate)
        {
            // An id that isn't active still gets a Recent row. Its StartedAt then keeps whatever
            // the caller set.
            if (_active.TryGetValue(done.JobId, out var active))
            {
                done.StartedAt = active.StartedAt;
                // Only a blank SiteId is filled from the active entry.
                if (string.IsNullOrWhiteSpace(done.SiteId)) done.SiteId = active.SiteId;
                RemoveActiveIndexes(active);
            }
            _active.Remove(done.JobId);
            var node = _history.First;
            while (node != null) { var next = node.Next; if (node.Value.JobId == done.JobId) _history.Remove(node); node = next; }
            // The newest row goes at the front and the oldest rows fall off the end past
            // MaxHistory. The 201st completion evicts the tail row, even a Paused one.
            _history.AddFirst(done);
            while (_history.Count > MaxHistory) _history.RemoveLast();
        }
        // Statuses match case-insensitively. Any other status still records history but fires no
        // event.
        transitionEvent = string.Equals(done.Status, "Completed", StringComparison.OrdinalIgnoreCase) ? JobCompleted
            : string.Equals(done.Status, "Failed", StringComparison.OrdinalIgnoreCase) ? JobFailed
            : string.Equals(done.Status, "Paused", StringComparison.OrdinalIgnoreCase) ? JobPaused
            : string.Equals(done.Status, "Cancelled", StringComparison.OrdinalIgnoreCase) ? JobCancelled
            : null;
        transitionEvent?.Invoke(done);
        Notify();
    }

    /// <summary>
    /// Throttled fire of <see cref="OnChange"/>. If the previous notify fired within <see cref="MinNotifyIntervalMs"/>,
    /// schedules a single trailing fire so the latest snapshot is never lost. Bursty progress updates thus collapse
    /// to ≤4/sec, which keeps subscribers from re-rendering on every tick.
    /// </summary>
    private void Notify()
    {
        // With no subscribers nothing is scheduled and _lastNotify stays unchanged.
        var handlers = OnChange;
        if (handlers == null) return;

        var now = DateTime.UtcNow;
        var elapsed = (now - _lastNotify).TotalMilliseconds;
        // Example: the last notify was at t and a call arrives at t+100 ms. It schedules a
        // trailing fire after 150 ms; further calls before then return at the pending check.
        if (elapsed >= MinNotifyIntervalMs)
        {
            _lastNotify = now;
            handlers();
            return;
        }

        // Within the throttle window. If a trailing notify is already pending, it'll emit the latest snapshot —
        // just skip. Otherwise schedule one at the remaining window.
        if (System.Threading.Interlocked.CompareExchange(ref _notifyPending, 1, 0) != 0) return;
        var waitMs = (int)(MinNotifyIntervalMs - elapsed);
        // The trailing OnChange runs on a thread-pool thread, not the caller's thread.
        _ = System.Threading.Tasks.Task.Delay(waitMs).ContinueWith(_ =>
        {
            // The pending flag is cleared before invoking, so an update arriving during the
            // handler can schedule the next trailing fire.
            System.Threading.Interlocked.Exchange(ref _notifyPending, 0);
            _lastNotify = DateTime.UtcNow;
            try { OnChange?.Invoke(); } catch { /* handler errors don't crash the timer */ }
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    private void AddActiveIndexes(ActiveJob job)
    {
        // Every increment and AddIndex here must be matched by RemoveActiveIndexes, or the counts
        // and ContainsKey checks drift.
        if (!job.Silent) _visibleActiveCount++;
        if (!string.IsNullOrWhiteSpace(job.DriveId)) AddIndex(_activeByDrive, job.DriveId, job.JobId);
        if (!string.IsNullOrWhiteSpace(job.SiteId)) AddIndex(_activeBySite, job.SiteId, job.JobId);
        if (job.IsMetadataScan) return;
        _indicatorActiveCount++;
        if (!string.IsNullOrWhiteSpace(job.DriveId)) AddIndex(_indicatorByDrive, job.DriveId, job.JobId);
        if (!string.IsNullOrWhiteSpace(job.SiteId)) AddIndex(_indicatorBySite, job.SiteId, job.JobId);
    }

    private void RemoveActiveIndexes(ActiveJob job)
    {
        // The counters are floored at zero, so an extra removal cannot make them negative.
        if (!job.Silent && _visibleActiveCount > 0) _visibleActiveCount--;
        if (!string.IsNullOrWhiteSpace(job.DriveId)) RemoveIndex(_activeByDrive, job.DriveId, job.JobId);
        if (!string.IsNullOrWhiteSpace(job.SiteId)) RemoveIndex(_activeBySite, job.SiteId, job.JobId);
        if (job.IsMetadataScan) return;
        if (_indicatorActiveCount > 0) _indicatorActiveCount--;
        if (!string.IsNullOrWhiteSpace(job.DriveId)) RemoveIndex(_indicatorByDrive, job.DriveId, job.JobId);
        if (!string.IsNullOrWhiteSpace(job.SiteId)) RemoveIndex(_indicatorBySite, job.SiteId, job.JobId);
    }

    private static void AddIndex(Dictionary<string, HashSet<string>> index, string key, string jobId)
    {
        if (!index.TryGetValue(key, out var ids))
        {
            // Job ids inside each set are also compared case-insensitively.
            ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            index[key] = ids;
        }

        ids.Add(jobId);
    }

    private static void RemoveIndex(Dictionary<string, HashSet<string>> index, string key, string jobId)
    {
        if (!index.TryGetValue(key, out var ids))
        {
            return;
        }

        ids.Remove(jobId);
        // Empty sets are dropped, so the HasActive… lookups can rely on key presence alone.
        if (ids.Count == 0)
        {
            index.Remove(key);
        }
    }
}
