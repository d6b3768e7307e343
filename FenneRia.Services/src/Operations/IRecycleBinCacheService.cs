using FenneRia.Common.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Local-only per-site recycle-bin snapshot.
/// </summary>
public interface IRecycleBinCacheService
{
    /// <summary>
    /// totalCount is stored separately from flatItems so the badge count stays correct even when
    /// the item list is shorter than the total.
    /// </summary>
    void PersistSiteResult(
        string siteId, int totalCount,
        IEnumerable<RecycleBinItem> flatItems);

    /// <summary>
    /// Looked up by site URL, not siteId; ttlMinutes sets how old a snapshot may be before it is no
    /// longer served (null then).
    /// </summary>
    CachedRecycleBin? GetCachedSiteBin(string siteUrl, int ttlMinutes);

    /// <summary>siteId → totalCount for every snapshot with a resolved
    /// siteId (badge counts).</summary>
    IReadOnlyDictionary<string, int> GetAllCounts();

    /// <summary>Drops restored or purged items from the site's snapshot, so a cached view does not
    /// offer them again.</summary>
    void Forget(string siteId, IReadOnlyCollection<string> itemIds);
}
