namespace FenneRia.Connect.Common.Sync;

/// <summary>Request body for <c>sync_conflict_resolved</c>.</summary>
public sealed record ResolveConflictRequest
{
    /// <summary>Sync installation that owns the conflict.</summary>
    public required string SyncId { get; init; }

    /// <summary>Conflict id returned by <c>sync_conflict_opened</c>.</summary>
    public required string ItemId { get; init; }

    /// <summary>Resolution strategy.</summary>
    public required ConflictResolution Resolution { get; init; }

    /// <summary>When <c>true</c>, only persists preferences; does not enqueue replay.</summary>
    public bool DryRun { get; init; }
}

/// <summary>Response returned by <c>sync_conflict_resolved</c>.</summary>
public sealed record ResolveConflictResponse(
    string SyncId,
    string ItemId,
    string? JobId,
    bool Applied,
    string Summary);

/// <summary>Request body for <c>sync_updated</c>.</summary>
public sealed record UpdateSyncRequest
{
    /// <summary>Sync installation id to modify.</summary>
    public required string SyncId { get; init; }

    /// <summary>When provided, updates the enabled flag.</summary>
    public bool? Enabled { get; init; }

    /// <summary>When provided, updates the interval in minutes (0 = inbound-only).</summary>
    public int? IntervalMinutes { get; init; }

    /// <summary>When provided, updates the sync direction.</summary>
    public SyncDirectionChoice? Direction { get; init; }
}

/// <summary>Response returned when a sync installation is deleted.</summary>
public sealed record DeleteSyncResponse(
    string SyncId,
    int RemovedItems,
    string Summary);
