using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Graph traversal, search, discovery, drill-down, metadata and item write
/// calls.
/// </summary>
public interface IGraphBrowsingService
{
    /// <summary>
    /// Walks the tree folder by folder from folderId; relativePath names where the walk starts,
    /// onItem gets each item found, and cache, when given, receives the rows.
    /// </summary>
    Task EnumerateRecursiveAsync(
        string driveId,
        string folderId,
        string relativePath,
        Action<int, string> onProgress = null,
        CancellationToken ct = default,
        Action<DriveItemInfo> onItem = null,
        Persistence.Data.IDriveIndexRepository cache = null,
        string scopePath = null);

    /// <summary>Enumerates via the drive delta endpoint instead of a
    /// folder-by-folder walk. <paramref name="deltaPageSize"/> sets the page
    /// size, <paramref name="parallel"/> allows several pages in flight and
    /// <paramref name="itemCountHint"/> pre-sizes the drive store.</summary>
    Task EnumerateDeltaAsync(
        string driveId,
        Action<int, string> onProgress = null,
        CancellationToken ct = default,
        Persistence.Data.IDriveIndexRepository cache = null,
        int? deltaPageSize = null,
        bool parallel = false,
        Action<string> onLog = null,
        int? itemCountHint = null);

    /// <summary>
    /// Native drive item search — finds a file/folder by name without first
    /// running a full metadata scan.
    /// </summary>
    Task<List<DriveItemInfo>> SearchAsync(string driveId, string query, CancellationToken ct = default);

    // Drill-down discovery: list tenant SharePoint sites, libraries for a site,
    // and one library's drive item folders.

    Task<List<SiteInfoDto>> GetSitesForCurrentUserAsync(CancellationToken ct = default);

    /// <summary>
    /// Document libraries of one site, as returned by discovery.
    /// </summary>
    Task<List<LibraryInfo>> GetLibrariesAsync(string siteId, CancellationToken ct = default);

    /// <summary>Resolves the drive (document library) id for a given site id and
    /// list id.</summary>
    Task<string> GetDriveIdForListAsync(string siteId, string listId, CancellationToken ct = default);

    /// <summary>
    /// Addresses the folder by path; maxItems caps how many children come back.
    /// </summary>
    Task<BrowseResult> BrowseAsync(
        string driveId,
        string path = null,
        int maxItems = 0,
        CancellationToken ct = default);

    /// <summary>
    /// Items directly under a folder addressed by its Graph drive item id — the
    /// item-id-addressed sibling of <see cref="BrowseAsync"/> (path addressing).
    /// </summary>
    Task<BrowseResult> BrowseByItemIdAsync(
        string driveId,
        string itemId,
        int maxItems = 0,
        CancellationToken ct = default);

    /// <summary>Lightweight fetch of one item's own metadata by its drive
    /// <i>item id</i>.</summary>
    Task<DriveItemInfo> GetItemAsync(string driveId, string itemId, CancellationToken ct = default);

    /// <summary>The item's own sharing permissions as slim rows.</summary>
    Task<List<PermissionInfo>> GetPermissionsAsync(string driveId, string itemId, CancellationToken ct = default);

    /// <summary>
    /// Column definitions of the list that backs a library.
    /// </summary>
    Task<List<ListColumnInfo>> GetListColumnsAsync(
        string siteId, string listId, CancellationToken ct);

    /// <summary>List-item fields for every item of the list, keyed by drive
    /// item id. <paramref name="onProgress"/> reports the running item
    /// total.</summary>
    Task<Dictionary<string, Dictionary<string, string>>> GetListItemFieldsBatchAsync(
        string siteId,
        string listId,
        CancellationToken ct,
        Action<int, string> onProgress = null);

    /// <summary>Pushes metadata field values to Graph.</summary>
    Task UpdateItemFieldsAsync(string driveId, string itemId,
        Dictionary<string, string> fields, CancellationToken ct);

    /// <summary>Renames a drive item via Graph.</summary>
    Task RenameItemAsync(string driveId, string itemId, string newName,
        CancellationToken ct);

    /// <summary>Deletes a drive item via Graph.</summary>
    Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Deletes each listed item; a failed item never blocks the
    /// others.</summary>
    Task<BulkDeleteResult> DeleteItemsAsync(
        IReadOnlyList<(string DriveId, string ItemId)> items,
        Func<int, int, int, Task> onProgress = null,
        CancellationToken ct = default);

    /// <summary>Removes one sharing permission from a drive item.</summary>
    Task DeleteItemPermissionAsync(string driveId, string itemId, string permissionId,
        CancellationToken ct);

    /// <summary>Recent activities recorded for the drive item.</summary>
    Task<List<ActivityInfo>> GetItemActivitiesAsync(string driveId, string itemId, CancellationToken ct);

    /// <summary>Fetches drive name, type, owner, quota, and web URL.</summary>
    Task<DriveMetadata> GetDriveMetadataAsync(string driveId, CancellationToken ct = default);

    /// <summary>
    /// Total version-history bytes attributable to
    /// <paramref name="fileItemIds"/> in one drive.
    /// </summary>
    Task<long> GetVersionSizeBytesForItemsAsync(
        string driveId, IReadOnlyList<string> fileItemIds, CancellationToken ct);

    /// <summary>
    /// Per-site SharePoint usage, read live from Graph.
    /// </summary>
    Task<SiteUsageReport> GetSharePointSiteUsageDetailAsync(
        CancellationToken ct);
}
