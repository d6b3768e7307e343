namespace FenneRia.Common.Models.Sync;

/// <summary>Outcome of the last sync run.</summary>
public enum SyncRunStatus
{
    /// <summary>No run yet.</summary>
    NeverRun = 0,

    /// <summary>Every item synced.</summary>
    Succeeded = 1,

    /// <summary>Some items failed.</summary>
    Partial = 2,

    /// <summary>The run failed.</summary>
    Failed = 3,

    /// <summary>Every item synced (older name).</summary>
    Success = Succeeded
}
