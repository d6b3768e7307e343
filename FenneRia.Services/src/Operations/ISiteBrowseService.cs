using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Site and library browsing for the left panel.
/// </summary>
public interface ISiteBrowseService
{
    /// <summary>Sites with their libraries for the current user.</summary>
    Task<object> GetSitesAsync(CancellationToken ct);

    /// <summary>Left-panel browse of a site library; no siteId with a
    /// listId names a personal drive.</summary>
    Task<BrowseResponse> BrowseItemsAsync(string siteId, string listId,
        string path, string itemId, int maxItems, string siteName,
        string libraryName, bool forceRefresh, CancellationToken ct);
}
