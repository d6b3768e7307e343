namespace FenneRia.Common.Models.Sync;

/// <summary>
/// One configured sync pair: a library scope and a local folder (SyncDefinitions table). An
/// IntervalMinutes of 0 means the pair syncs only on request.
/// </summary>
public sealed record SyncDefinitionRecord
{
    public required string SyncId { get; init; }

    public string SiteId { get; init; } = string.Empty;

    public required string DriveId { get; init; }

    /// <summary>Graph id of the synced folder; null when the whole drive is synced.</summary>
    public string? ScopeFolderId { get; init; }

    /// <summary>Drive-relative path of the synced folder; empty for the drive root.</summary>
    public string ScopePath { get; init; } = string.Empty;

    public required string LocalPath { get; init; }

    public SyncDirection Direction { get; init; }

    public bool Enabled { get; init; }

    public int IntervalMinutes { get; init; }

    public DateTimeOffset CreatedUtc { get; init; }

    public DateTimeOffset? LastSyncUtc { get; init; }

    public SyncRunStatus LastSyncStatus { get; init; }

    public string? LastError { get; init; }
}
