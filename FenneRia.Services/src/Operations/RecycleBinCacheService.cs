using FenneRia.Common.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Keeps each site's last complete recycle-bin listing in the tenant database (items and total
/// count), so the bin page can render it at once and the site tree can show counts.
/// </summary>
public sealed class RecycleBinCacheService : IRecycleBinCacheService
{
    private readonly IRecycleBinItemsRepository _items;
    private readonly IRecycleBinSnapshotRepository _snapshots;
    private readonly ISiteRepository _sites;

    public RecycleBinCacheService(
        IRecycleBinItemsRepository items,
        IRecycleBinSnapshotRepository snapshots,
        ISiteRepository sites)
    {
        _items = items;
        _snapshots = snapshots;
        _sites = sites;
    }

    public void PersistSiteResult(string siteId, int totalCount, IEnumerable<RecycleBinItem> flatItems)
    {
        _items.ReplaceForSite(siteId, flatItems);
        _snapshots.Upsert(siteId, totalCount);
    }

    public CachedRecycleBin? GetCachedSiteBin(string siteUrl, int ttlMinutes)
    {
        var siteId = _sites.GetSiteIdByUrl(siteUrl);
        // The result is null for an unknown site, a missing snapshot, or a snapshot older than the
        // TTL. With a 30-minute TTL, a refresh 31 minutes ago misses.
        if (siteId is null || _snapshots.GetSnapshot(siteId) is not { } snapshot
            || DateTime.UtcNow - snapshot.RefreshedAtUtc > TimeSpan.FromMinutes(ttlMinutes))
        {
            return null;
        }
        return new CachedRecycleBin(_items.GetItemsForSite(siteId), snapshot.ItemCount, snapshot.RefreshedAtUtc);
    }

    public IReadOnlyDictionary<string, int> GetAllCounts() => _snapshots.GetAllCounts();

    public void Forget(string siteId, IReadOnlyCollection<string> itemIds)
    {
        // Nothing is written when no ids are given or the site has no snapshot yet.
        if (itemIds.Count == 0 || _snapshots.GetCount(siteId) is not { } count) return;
        // Ids match case-insensitively.
        var gone = new HashSet<string>(itemIds, StringComparer.OrdinalIgnoreCase);
        var items = _items.GetItemsForSite(siteId);
        var kept = items.Where(i => !gone.Contains(i.Id!)).ToList();
        // The total drops only by the items actually removed, floored at zero: a total of 120 with
        // 3 cached matches becomes 117, even if more ids were given.
        PersistSiteResult(siteId, Math.Max(0, count - (items.Count - kept.Count)), kept);
    }
}
