/*
 * Gives callers access to the local drive index through a single repository, forwarding nearly
 * every call straight through with the same arguments and no state of its own. QueryFolders is the
 * one method that filters results itself. Several members change the index rather than only
 * reading it.
 */
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Read-only queries against the local drive index.
/// </summary>
public sealed class DriveIndexQueryService : IDriveIndexQueryService
{
    /// <summary>
    /// Every member reads or writes through this field, so empty or unknown drive ids behave as the
    /// repository makes them behave.
    /// </summary>
    private readonly IDriveIndexRepository _driveIndex;

    public DriveIndexQueryService(IDriveIndexRepository driveIndex)
    {
        _driveIndex = driveIndex;
    }

    public string? GetRootFolderId(string driveId) => _driveIndex.GetRootFolderId(driveId);

    public List<ListColumnInfo> GetListColumns(string driveId) => _driveIndex.GetListColumns(driveId);

    /// <summary>
    /// A null scopePath is the default and is forwarded unchanged.
    /// </summary>
    public List<FileMetadataRow> GetMetadataDetail(string driveId, string? scopePath = null) =>
        _driveIndex.GetMetadataDetail(driveId, scopePath);

    public List<MetadataFieldRate> GetCustomFieldFillRates(string driveId) =>
        _driveIndex.GetCustomFieldFillRates(driveId);

    /// <summary>
    /// This, ClearAll and DeleteScope modify the index rather than only reading it.
    /// </summary>
    public void InvalidateDrive(string driveId) => _driveIndex.InvalidateDrive(driveId);

    public List<DriveIndexInfo> GetAllIndexes() => _driveIndex.GetAllIndexes();

    public void ClearAll() => _driveIndex.ClearAll();

    /// <summary>
    /// The count returned by the repository is passed back unchanged.
    /// </summary>
    public int InvalidateFolder(string driveId, string folderId) =>
        _driveIndex.InvalidateFolder(driveId, folderId);

    public List<CacheDriveSummary> GetCacheSummaryByDrive() => _driveIndex.GetCacheSummaryByDrive();

    /// <summary>
    /// A null parentId is forwarded as is; FileBrowsingService makes the same repository call and
    /// treats a null result as a cache miss.
    /// </summary>
    public List<DriveItemInfo> QueryChildrenOfFolder(string driveId, string? parentId) =>
        _driveIndex.QueryChildrenOfFolder(driveId, parentId);

    /// <summary>The root folder (no parent id and no parent path) is left out.</summary>
    public List<DriveItemInfo> QueryFolders(string driveId) =>
        _driveIndex.QueryItems(driveId)
            .Where(item => item.IsFolder && !(string.IsNullOrEmpty(item.ParentId) && string.IsNullOrEmpty(item.ParentPath)))
            .ToList();

    public DriveScanHealth? GetDriveScanHealth(string driveId) =>
        _driveIndex.GetDriveScanHealth(driveId);

    public void DeleteScope(string driveId, string scopeFolderId) =>
        _driveIndex.DeleteScope(driveId, scopeFolderId);

    /// <summary>
    /// A null allowedSiteIds is the default and is forwarded unchanged.
    /// </summary>
    public List<NavItemStateData> GetAllNavStates(List<string>? allowedSiteIds = null) =>
        _driveIndex.GetAllNavStates(allowedSiteIds);
}
