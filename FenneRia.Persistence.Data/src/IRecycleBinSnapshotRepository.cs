using System;
using System.Collections.Generic;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Cached aggregate Recycle Bin item count per site. Pure CRUD — caller-side
    /// refresh decisions (when to call <see cref="Upsert"/>) live in the host app's
    /// RecycleBinCountService. Schema v42.
    /// </summary>
    public interface IRecycleBinSnapshotRepository
    {
        /// <summary>
        /// Cached count for one site, or <c>null</c> when no row exists. Caller
        /// distinguishes "no row" from "row with count 0".
        /// </summary>
        int? GetCount(string siteId);

        /// <summary>
        /// Cached count + RefreshedAtUtc for one site, or <c>null</c> when no row
        /// exists. Used by the SharePoint menu to apply a staleness window.
        /// </summary>
        (int ItemCount, DateTime RefreshedAtUtc)? GetSnapshot(string siteId);

        /// <summary>All cached (SiteId, ItemCount) tuples.</summary>
        IReadOnlyDictionary<string, int> GetAllCounts();

        /// <summary>
        /// Insert or update the cached count for one site, stamping RefreshedAtUtc
        /// to now. Caller supplies the count obtained from any path (live scan
        /// during a confirmed refresh, or a deferred enrichment pass over
        /// zero-byte items).
        /// </summary>
        void Upsert(string siteId, int itemCount);
    }
}
