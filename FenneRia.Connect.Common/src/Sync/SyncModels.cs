/*
 * Immutable records carrying sync data: a per-sync summary of settings and item counts, a create
 * request, and response wrappers for listing syncs, starting a sync job and returning a sync's
 * conflicts.
 */
namespace FenneRia.Connect.Common.Sync;

public sealed record SyncSummary(
    string SyncId,
    string DriveId,
    string SiteName,
    string LibraryName,
    string ScopePath,
    string LocalPath,
    SyncDirectionChoice Direction,
    bool Enabled,
    int IntervalMinutes,
    DateTimeOffset? LastSyncAt,
    string LastStatus,
    int SyncedCount,
    int ConflictCount,
    int FailedCount,
    int PendingCount);

/// <summary>
/// Object initializers must set DriveId and LocalPath; any property left unset keeps its default,
/// so the scope strings are null and IntervalMinutes is zero.
/// </summary>
public sealed record CreateSyncRequest
{
    public required string DriveId { get; init; }
    public string ScopeFolderId { get; init; }
    public string ScopePath { get; init; }
    public required string LocalPath { get; init; }
    public SyncDirectionChoice Direction { get; init; }
    public int IntervalMinutes { get; init; }
}

public sealed record ListSyncsResponse(IReadOnlyList<SyncSummary> Syncs);

public sealed record StartSyncResponse(string JobId, string Summary);

public sealed record SyncConflict(string ItemId, string RelativePath, string LastError);
public sealed record SyncConflictsResponse(string SyncId, IReadOnlyList<SyncConflict> Conflicts);
