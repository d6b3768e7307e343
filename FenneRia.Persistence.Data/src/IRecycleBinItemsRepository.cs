using System.Collections.Generic;
using FenneRia.Common.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Cached Recycle Bin item metadata per site. CRUD-only — site-lifecycle semantics
    /// (refresh decisions, staleness window) live in
    /// the host app services. Schema v43.
    /// </summary>
    public interface IRecycleBinItemsRepository
    {
        /// <summary>
        /// A site with a cache row but zero items still counts as cached, so check this method
        /// rather than testing for a zero count.
        /// </summary>
        bool HasCacheForSite(string siteId);
        /// <summary>
        /// Counts the cached rows for the site without loading them.
        /// </summary>
        int GetCountForSite(string siteId);

        /// <summary>
        /// Cached items for one site, optionally filtered by case-insensitive
        /// substring on Name. Empty list when nothing is cached.
        /// </summary>
        List<RecycleBinItem> GetItemsForSite(string siteId, string searchTerm = null);

        /// <summary>
        /// Atomically replace all cached items for one site (DELETE-by-siteId
        /// then INSERT new rows in a single transaction). Caller-side refresh
        /// decisions live in the host app's RecycleBinItemsService — repository just
        /// stores what it's handed.
        /// </summary>
        void ReplaceForSite(string siteId, IEnumerable<RecycleBinItem> items);
    }
}
