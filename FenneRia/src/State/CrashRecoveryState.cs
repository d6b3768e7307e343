namespace FenneRia.State;

using FenneRia.Services.Services.Orchestration;

/// <summary>
/// One-shot crash-recovery handoff from the Engine to the UI. After an unclean exit the Engine publishes the
/// re-queued WAL jobs here; the Index page reads them at load to offer the Resume/Cancel panel.
/// The panel stays up until every row is resolved (Resume/Dismiss/auto-finish) — dismissing the banner doesn't
/// hide it, so stranded rows stay discoverable rather than invisible.
/// </summary>
public sealed class CrashRecoveryState : IOrphanRecoverySink
{
    /// <summary>
    /// A single lock guards _jobs. OnChange is always raised after the lock is released, so
    /// handlers never run while _gate is held.
    /// </summary>
    private readonly object _gate = new();
    private IReadOnlyList<RecoveredJobInfo> _jobs = Array.Empty<RecoveredJobInfo>();

    public IReadOnlyList<RecoveredJobInfo> Jobs
    {
        get
        {
            lock (_gate) return _jobs;
        }
    }

    public event Action? OnChange;

    public void Publish(IReadOnlyList<RecoveredJobInfo> jobs)
    {
        // A null list is stored as empty, so Jobs never returns null.
        lock (_gate) _jobs = jobs ?? Array.Empty<RecoveredJobInfo>();
        OnChange?.Invoke();
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Clearing a list that is already empty raises no OnChange.
            if (_jobs.Count == 0)
            {
                return;
            }
            _jobs = Array.Empty<RecoveredJobInfo>();
        }
        OnChange?.Invoke();
    }

    /// <summary>Removes one resolved job row (resumed, dismissed, cancel failed, or its tree already exists).</summary>
    public void Resolved(string jobId)
    {
        lock (_gate)
        {
            var idx = _jobs.ToList().FindIndex(j => j.JobId == jobId);
            // An unknown id is a no-op with no notification.
            if (idx < 0)
            {
                return;
            }
            // A new list replaces _jobs instead of editing it in place, so a list already returned
            // by Jobs does not change under its reader.
            var next = _jobs.ToList();
            next.RemoveAt(idx);
            _jobs = next;
        }
        OnChange?.Invoke();
    }
}
