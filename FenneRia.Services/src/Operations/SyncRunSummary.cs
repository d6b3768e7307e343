namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Immutable counts that the engine attaches to a <see cref="FenneRia.Common.Models.Sync.SyncRun"/>
/// at the end of a sync session. The overall <see cref="Status"/> is derived from the failure and
/// conflict counts.
/// </summary>
public sealed record SyncRunSummary(int Downloaded, int Uploaded, int DeletedLocally, int Conflicts, int Failed)
{
    /// <summary>
    /// Uses &lt;= 0 rather than == 0, so negative counts also read as Success; e.g. Failed 0,
    /// Conflicts 1 gives Partial regardless of Downloaded or Uploaded.
    /// </summary>
    public FenneRia.Common.Models.Sync.SyncRunStatus Status =>
        Failed <= 0 && Conflicts <= 0
            ? FenneRia.Common.Models.Sync.SyncRunStatus.Succeeded
            : FenneRia.Common.Models.Sync.SyncRunStatus.Partial;
}
