using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Pre-computed drive analytics aggregates in a single flat record.
/// </summary>
public class DriveAnalyticsRow
{
    /// <summary>
    /// Keyed by DriveId; JobId records which job produced this snapshot.
    /// </summary>
    public string DriveId { get; set; } = "";
    public string ComputedAt { get; set; } = "";
    public string JobId { get; set; } = "";

    // ── File aggregates ──
    public long FileCount { get; set; }
    public long FileSizeSum { get; set; }
    /// <summary>
    /// The 30d, 1y and 2y counts are separate thresholds, so one old file can be counted in all
    /// three.
    /// </summary>
    public long FileStaleCount30d { get; set; }
    public long FileStaleCount1y { get; set; }
    public long FileStaleCount2y { get; set; }
    /// <summary>
    /// Only the two-year threshold carries a size total.
    /// </summary>
    public long FileStaleSizeSum2y { get; set; }
    public long FileDuplicateGroupCount { get; set; }
    public long FileDuplicateFileCount { get; set; }
    public long FileDuplicateReclaimableBytes { get; set; }
    public long FileMetadataCustomFieldCount { get; set; }
    public long FileMetadataFilledCount { get; set; }
    public long FileMetadataMissingCount { get; set; }
    public long FileNameViolationCount { get; set; }
    /// <summary>
    /// Date aggregates stay strings and are null when the drive holds no files to aggregate.
    /// </summary>
    public string FileLastActivityDate { get; set; }
    public string FileNewestCreatedDate { get; set; }
    public string FileOldestModifiedDate { get; set; }

    // ── Folder aggregates ──
    public long FolderCount { get; set; }
    public long FolderEmptyCount { get; set; }

    // ── Drive quota ──
    public long QuotaUsedBytes { get; set; }
    public long QuotaDeletedBytes { get; set; }
    public long ItemCount { get; set; }

    // ── Library metadata ──
    public string SiteId { get; set; }
    public string SiteName { get; set; }
    public string LibraryName { get; set; }
    public string LibraryCreatedDate { get; set; }
    public string LastScanMode { get; set; }
    public string DriveLastModifiedDateTime { get; set; }
}
