using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Library-grid browse orchestration: Graph tree access with a cache
/// read-through.
/// </summary>
public interface IFileBrowsingService
{
    /// <summary>
    /// Returns the children of <paramref name="path"/> (or
    /// <paramref name="itemId"/>) for <paramref name="driveId"/>, served from
    /// the cache unless <paramref name="forceRefresh"/> is set.
    /// </summary>
    Task<BrowseResult> BrowseAsync(
        string driveId,
        string path = null,
        string itemId = null,
        int maxItems = 0,
        bool forceRefresh = false,
        CancellationToken ct = default);
}
