using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// A site's first-stage recycle bin through SharePoint REST on the site's own host, and the
/// tenant's site list.
/// </summary>
public interface IRecycleBinService
{
    /// <summary>Every site of the tenant the signed-in account can see.</summary>
    Task<List<SiteInfoDto>> GetAllSitesAsync(CancellationToken ct = default);

    /// <summary>
    /// One page of the site's bin, newest first, limited to items deleted in
    /// [<paramref name="fromUtc"/>, <paramref name="toUtcExclusive"/>) when given. Pass the
    /// previous page's Continuation for the next page; Done marks the last one.
    /// </summary>
    Task<RecycleBinFlatPage> FetchFlatPageAsync(
        string siteUrl,
        DateTime? fromUtc,
        DateTime? toUtcExclusive,
        int pageSize,
        string? continuation = null,
        CancellationToken ct = default);

    /// <summary>Deletes the items for good; the result tells each item's outcome.</summary>
    Task<PurgeItemsResponse> PurgeItemsAsync(string siteId, IReadOnlyList<string> itemIds, CancellationToken ct = default);

    /// <summary>Deletes everything in the site's first-stage bin; false when SharePoint refused.</summary>
    Task<bool> EmptyRecycleBinAsync(string siteUrl, CancellationToken ct = default);

    /// <summary>Puts the item back where it was deleted from.</summary>
    Task RestoreItemAsync(string siteUrl, string itemId, CancellationToken ct = default);
}
