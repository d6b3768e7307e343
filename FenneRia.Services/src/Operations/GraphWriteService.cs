/*
 * Each member forwards its arguments unchanged to the injected browsing service and returns that
 * service's task. This covers list-column reads, batched field reads, field updates, renames, and
 * single and bulk deletes. No state, caching or validation is added here, so results, errors and
 * cancellation all come from the inner service.
 */
using FenneRia.Models;

namespace FenneRia.Services.Services.Operations
{
    /// <summary>
    /// Write operations on top of <see cref="IGraphBrowsingService"/>. Field updates,
    /// renames, and deletes are delegated to the browsing service.
    /// </summary>
    public class GraphWriteService : IGraphWriteService
    {
        /// <summary>
        /// Set once in the constructor and used by every forwarded call.
        /// </summary>
        private readonly IGraphBrowsingService _inner;

        public GraphWriteService(IGraphBrowsingService inner)
        {
            _inner = inner;
        }

        public Task<List<ListColumnInfo>> GetListColumnsAsync(string siteId, string listId, CancellationToken ct)
            => _inner.GetListColumnsAsync(siteId, listId, ct);

        /// <summary>
        /// The token comes before the optional progress callback here, and a null callback is
        /// passed through as null.
        /// </summary>
        public Task<Dictionary<string, Dictionary<string, string>>> GetListItemFieldsBatchAsync(
            string siteId, string listId, CancellationToken ct, Action<int, string>? onProgress = null)
            => _inner.GetListItemFieldsBatchAsync(siteId, listId, ct, onProgress);

        public Task UpdateItemFieldsAsync(string driveId, string itemId, Dictionary<string, string> fields, CancellationToken ct)
            => _inner.UpdateItemFieldsAsync(driveId, itemId, fields, ct);

        public Task RenameItemAsync(string driveId, string itemId, string newName, CancellationToken ct)
            => _inner.RenameItemAsync(driveId, itemId, newName, ct);

        public Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct)
            => _inner.DeleteItemAsync(driveId, itemId, ct);

        /// <summary>
        /// The meaning of the three integers given to onProgress is defined by the inner service,
        /// not here.
        /// </summary>
        public Task<BulkDeleteResult> DeleteItemsAsync(
            IReadOnlyList<(string driveId, string itemId)> items,
            Func<int, int, int, Task>? onProgress = null, CancellationToken ct = default)
            => _inner.DeleteItemsAsync(items, onProgress, ct);
    }
}
