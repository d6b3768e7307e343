using FenneRia.Common.Models.Sync;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Tenant-scoped persistence for sync definitions and the sync item ledger.
/// </summary>
public interface ISyncRepository
{
    /// <summary>Persists a sync definition (upsert by SyncId).</summary>
    void SaveDefinition(SyncDefinitionRecord definition);

    /// <summary>Fetches one sync definition by id.</summary>
    SyncDefinitionRecord? GetDefinition(string syncId);

    /// <summary>Lists all sync definitions, optionally filtered by enabled state.</summary>
    /// <param name="enabledOnly">When true, only return enabled definitions; when false, return all.</param>
    IReadOnlyList<SyncDefinitionRecord> GetDefinitions(bool enabledOnly = false);

    /// <summary>Deletes a sync definition and all its sync items.</summary>
    /// <param name="syncId">The sync definition id.</param>
    void DeleteDefinition(string syncId);

    /// <summary>Records the outcome of a completed sync run for a definition.</summary>
    /// <param name="syncId">The sync definition id.</param>
    /// <param name="status">Terminal run status.</param>
    /// <param name="completedUtc">UTC timestamp of run completion.</param>
    /// <param name="error">Error summary (null on success).</param>
    void RecordRunOutcome(string syncId, SyncRunStatus status, DateTimeOffset completedUtc, string? error);

    /// <summary>Bulk-upserts sync items (insert or update by SyncId+DriveId+ItemId).</summary>
    /// <param name="items">Collection of sync item records to persist.</param>
    void UpsertItems(IReadOnlyList<SyncItemRecord> items);

    /// <summary>Lists sync items for a sync definition, optionally filtered by state.</summary>
    /// <param name="syncId">The sync definition id.</param>
    /// <param name="state">Optional state filter (null returns all).</param>
    IReadOnlyList<SyncItemRecord> GetItems(string syncId, SyncItemState? state = null);

    /// <summary>Fetches one sync item by its composite key.</summary>
    /// <param name="syncId">The sync definition id.</param>
    /// <param name="driveId">The drive id.</param>
    /// <param name="itemId">The Graph item id.</param>
    SyncItemRecord? GetItem(string syncId, string driveId, string itemId);

    /// <summary>Removes sync items whose IDs are in the provided set.</summary>
    /// <param name="syncId">The sync definition id.</param>
    /// <param name="itemIds">Graph item ids to remove.</param>
    void RemoveItems(string syncId, IReadOnlyList<string> itemIds);

    /// <summary>Returns counts per state for a sync definition's items.</summary>
    /// <param name="syncId">The sync definition id.</param>
    IReadOnlyDictionary<SyncItemState, int> CountByState(string syncId);
}
