using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Per-drive scope configuration and cache introspection over the drive
/// index store.
/// </summary>
public interface IDriveIndexQueryService
{
    /// <summary>
    /// Root folder id of the drive as held in the index store.
    /// </summary>
    string GetRootFolderId(string driveId);

    List<ListColumnInfo> GetListColumns(string driveId);

    /// <summary>Metadata rows for the drive, optionally under a folder
    /// scope.</summary>
    List<FileMetadataRow> GetMetadataDetail(
        string driveId, string scopePath = null);

    /// <summary>
    /// Per-field fill rates over the drive's custom metadata.
    /// </summary>
    List<MetadataFieldRate> GetCustomFieldFillRates(string driveId);

    /// <summary>Closes the drive's reader + resets its schema so a force
    /// scan can rebuild the store clean.</summary>
    void InvalidateDrive(string driveId);

    /// <summary>
    /// One entry for each drive store held in the index.
    /// </summary>
    List<DriveIndexInfo> GetAllIndexes();

    /// <summary>Closes every cached drive reader for a full cache wipe.</summary>
    void ClearAll();

    /// <summary>Evicts the cached rows of one folder for the drive.
    /// Returns rows removed.</summary>
    int InvalidateFolder(string driveId, string folderId);

    /// <summary>
    /// Cache totals grouped by drive.
    /// </summary>
    List<CacheDriveSummary> GetCacheSummaryByDrive();

    /// <summary>
    /// Reads only the direct children of parentId from the store, with no Graph call.
    /// </summary>
    List<DriveItemInfo> QueryChildrenOfFolder(string driveId, string parentId);

    /// <summary>
    /// Every indexed folder of the drive below its root, read from the store with no Graph call.
    /// </summary>
    List<DriveItemInfo> QueryFolders(string driveId);

    /// <summary>The drive's last scan outcome and error category; null before any scan.</summary>
    DriveScanHealth? GetDriveScanHealth(string driveId);

    /// <summary>Removes a persisted scope and its cached subtree rows.</summary>
    void DeleteScope(string driveId, string scopeFolderId);

    /// <summary>Every persisted drive-nav scope, optionally limited to the
    /// given sites.</summary>
    List<NavItemStateData> GetAllNavStates(
        List<string> allowedSiteIds = null);
}
