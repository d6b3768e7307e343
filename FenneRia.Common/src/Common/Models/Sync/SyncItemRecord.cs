using System.Text.Json.Serialization;

namespace FenneRia.Common.Models.Sync;

/// <summary>
/// Represents a tracked item.
/// It is FenneRia's internal model
/// for tracking sync state, change detection, and operation history.
/// </summary>
public sealed record SyncItemRecord
{
    /// <summary>FenneRia-generated stable identifier for this record.</summary>
    public required string SyncId { get; init; }

    /// <summary>The Graph drive ID (or user ID for personal OneDrive).</summary>
    public required string DriveId { get; init; }

    /// <summary>The Graph item ID for this file or folder.</summary>
    public required string ItemId { get; init; }

    /// <summary>Current path relative to the sync root. May be empty for root items.</summary>
    public string RelativePath { get; init; } = string.Empty;

    /// <summary>Hash of the remote file content.</summary>
    public string? RemoteHash { get; init; }

    /// <summary>Hash of the local file content.</summary>
    public string? LocalHash { get; init; }

    /// <summary>Last modification timestamp as reported by Microsoft Graph.</summary>
    public DateTimeOffset? RemoteModifiedUtc { get; init; }

    /// <summary>Last modification timestamp of the local file at time of last scan.</summary>
    public DateTimeOffset? LocalModifiedUtc { get; init; }

    /// <summary>Size in bytes as reported by Microsoft Graph.</summary>
    public long SizeBytes { get; init; }

    /// <summary>Current synchronization state for this item.</summary>
    public SyncItemState State { get; init; } = SyncItemState.Pending;

    /// <summary>Number of times the sync service has attempted to process this item.</summary>
    public int AttemptCount { get; init; }

    /// <summary>UTC timestamp of the most recent sync attempt.</summary>
    public DateTimeOffset? LastAttemptUtc { get; init; }

    /// <summary>Human-readable message from the last failed attempt, if any.</summary>
    public string? LastError { get; init; }
}
