using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Live-mode write calls against Microsoft 365.
/// </summary>
public interface IGraphWriteService
{
    /// <summary>
    /// Column definitions read ahead of a write, so field names can be matched before anything is
    /// pushed.
    /// </summary>
    Task<List<ListColumnInfo>> GetListColumnsAsync(
        string siteId, string listId, CancellationToken ct);

    /// <summary>List-item fields for every item of the list, keyed by drive
    /// item id — the map <see cref="UpdateItemFieldsAsync"/> consumes.
    /// <paramref name="onProgress"/> reports the running item total.</summary>
    Task<Dictionary<string, Dictionary<string, string>>> GetListItemFieldsBatchAsync(
        string siteId,
        string listId,
        CancellationToken ct,
        Action<int, string> onProgress = null);

    /// <summary>Push draft metadata to Graph before committing to the local
    /// store, so external changes stick.</summary>
    Task UpdateItemFieldsAsync(string driveId, string itemId,
        Dictionary<string, string> fields, CancellationToken ct);

    /// <summary>Rename a drive item via Graph before committing to the local
    /// store (same Graph-first/local-second contract as
    /// UpdateItemFieldsAsync).</summary>
    Task RenameItemAsync(string driveId, string itemId, string newName,
        CancellationToken ct);

    /// <summary>Delete a drive item via Graph before committing the local-store
    /// delete (same Graph-first/local-second contract as
    /// UpdateItemFieldsAsync).</summary>
    Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>
    /// Delete each listed item, one item at a time. A failed item never
    /// blocks the others; all are attempted.
    /// </summary>
    /// <param name="items">(driveId, itemId) per item to delete.</param>
    /// <param name="onProgress">Invoked after each item completes (success
    /// or failure) with the completed count, deleted count so far, and
    /// failed count so far.</param>
    Task<BulkDeleteResult> DeleteItemsAsync(
        IReadOnlyList<(string driveId, string itemId)> items,
        Func<int, int, int, Task> onProgress = null,
        CancellationToken ct = default);
}
