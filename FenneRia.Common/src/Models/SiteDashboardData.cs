namespace FenneRia.Models;

/// <summary>
/// Per-site dashboard. It has the same shape as the tenant summary but lists libraries instead of
/// sites.
/// </summary>
public class SiteDashboardData
{
    public string SiteId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int? Score { get; set; }
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }

    public DimensionScoresData Dimensions { get; set; }

    public long TotalStorageBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public long TotalFileCount { get; set; }
    public double StaleContentPct { get; set; }
    public double Coverage { get; set; }

    public CopilotImpactData CopilotImpact { get; set; }

    public List<TopIssueData> TopIssues { get; set; } = new();
    public List<ScoreHistoryPointData> ScoreHistory { get; set; } = new();
    public List<LibrarySummaryRowData> Libraries { get; set; } = new();

    /// <summary>
    /// Counts for the quick-action buttons. Null until they have been filled in.
    /// </summary>
    public QuickActionCountsData QuickActions { get; set; }
}

/// <summary>
/// One library (drive) row on the site dashboard. DriveId identifies the drive, and ListId is the
/// matching list.
/// </summary>
public class LibrarySummaryRowData
{
    public string DriveId { get; set; } = "";
    public string ListId { get; set; } = ""; // SharePoint list GUID — used to build view links
    public string DisplayName { get; set; } = "";

    public int? Score { get; set; }
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }

    /// <summary>
    /// This is an int, while the tenant and site totals are long. A library row with more than
    /// int.MaxValue files would need a wider type.
    /// </summary>
    public int FileCount { get; set; }
    public DateTime? LastScanned { get; set; }
    public bool IsStale { get; set; }

    public long TotalBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public double StaleContentPct { get; set; }
    public double Coverage { get; set; }

    public int DuplicateGroupCount { get; set; }
    public int StaleFileCount { get; set; }

    /// <summary>
    /// Library analysis status. "none" when no index data exists for this library.
    /// Values: none|unknown|completed|stopped|running|failed
    /// </summary>
    public string AnalysisStatus { get; set; } = "none";

    // Storage quota from SharePoint — null when not available
    public long? QuotaUsedBytes { get; set; }
    public long? QuotaDeletedBytes { get; set; }
    /// <summary>
    /// Item count reported with the quota. It can differ from FileCount, which counts indexed files
    /// only.
    /// </summary>
    public long? ItemCount { get; set; }

    // Library creation date from the DriveItem.createdDateTime — null when not scanned.
    public string LibraryCreatedDate { get; set; }

    // ── Scan depth & index drift signals ──────────────────────────────
    public ScanDepth? LastScanDepth { get; set; }
    // DriveLastModifiedDateTime is the drive's own lastModifiedDateTime
    // from the Graph API. HasDrift is true when the drive was modified
    // after the latest item in the index (driveLastModified > maxFileLastMod).
    public string DriveLastModifiedDateTime { get; set; }
    /// <summary>
    /// Filled in by the producer, which for analytics rows can take
    /// DriveAnalyticsRow.HasIndexDrift. Nothing in this class computes it.
    /// </summary>
    public bool HasDrift { get; set; }
}

public class CopilotImpactData
{
    public int EstimatedPointGain { get; set; }
    public long EstimatedFilesRemoved { get; set; }
    public bool HasActionableIssues { get; set; }
}

public class QuickActionCountsData
{
    public int DuplicateGroupCount { get; set; }
    public long DuplicateReclaimableBytes { get; set; }
    public int MetadataGapCount { get; set; }
    public int StaleFileCount { get; set; }
    public int EmptyFolderCount { get; set; }
}
