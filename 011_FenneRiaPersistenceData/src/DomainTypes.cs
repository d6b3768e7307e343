using FenneRia.Models;

namespace FenneRia.Persistence.Data;

// ── Summary data types ──

public class TenantSummaryData
{
    /// <summary>
    /// Null means no score has been computed yet, which is distinct from a score of zero.
    /// </summary>
    public int? OverallScore { get; set; }
    public int? PreviousScore { get; set; }
    /// <summary>
    /// Left null when there is no score to grade, so callers must not assume a tier string is
    /// present.
    /// </summary>
    public string Tier { get; set; }
    /// <summary>
    /// Defaults to "none" rather than null so an unscanned tenant still reports a status string.
    /// </summary>
    public string CurrentScanStatus { get; set; } = "none";
    public DateTime? LastScanCompleted { get; set; }
    public bool IsStale { get; set; }
    public DimensionScoresData Dimensions { get; set; }
    public int TotalSiteCount { get; set; }
    public int ScannedSiteCount { get; set; }
    public long TotalStorageBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public long TotalFileCount { get; set; }
    /// <summary>
    /// Stored as a double percentage; no range check is applied here, so producers decide the
    /// scale.
    /// </summary>
    public double StaleContentPct { get; set; }
    public double CoveragePct { get; set; }
    public CopilotImpactData CopilotImpact { get; set; }
    /// <summary>
    /// Collections start empty rather than null so callers can enumerate them without a null check.
    /// </summary>
    public List<TopIssueData> TopIssues { get; set; } = new();
    public List<ScoreHistoryPointData> ScoreHistory { get; set; } = new();
    public List<SiteSummaryRowData> Sites { get; set; } = new();
    /// <summary>
    /// Counted separately from TotalSiteCount and ScannedSiteCount; nothing here ties the three
    /// together.
    /// </summary>
    public int InactiveSiteCount { get; set; }
}

/// <summary>
/// Five per-dimension scores shared by tenant and site dashboards; non-nullable, so an unscored
/// dimension reads as zero.
/// </summary>
public class DimensionScoresData
{
    public int DuplicateScore { get; set; }
    public int MetadataScore { get; set; }
    public int FreshnessScore { get; set; }
    public int NamingScore { get; set; }
    public int NoiseScore { get; set; }
}

public class ScoreHistoryPointData
{
    public DateTime ScanDate { get; set; }
    public int Score { get; set; }
}

public class SiteSummaryRowData
{
    public string SiteId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Url { get; set; }
    /// <summary>
    /// Null when the site has no score yet, matching the tenant-level convention.
    /// </summary>
    public int? Score { get; set; }
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }
    public string TopIssueCategory { get; set; }
    public int TopIssueScore { get; set; }
    public DateTime? LastScanned { get; set; }
    public bool IsStale { get; set; }
    /// <summary>
    /// Defaults to true, so a row built without an access check is treated as accessible.
    /// </summary>
    public bool HasAccess { get; set; } = true;
    public int DuplicateScore { get; set; }
    public int MetadataScore { get; set; }
    public int FreshnessScore { get; set; }
    public int NamingScore { get; set; }
    public int NoiseScore { get; set; }
    public long TotalBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public long FileCount { get; set; }
    public double StaleContentPct { get; set; }
    public double Coverage { get; set; }
    public bool IsInactive { get; set; }
    public DateTime? LastActivity { get; set; }
}

/// <summary>
/// Per-site dashboard payload; reference-typed sections such as Dimensions and QuickActions stay
/// null until assigned.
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
    public QuickActionCountsData QuickActions { get; set; }
    public List<TopIssueData> TopIssues { get; set; } = new();
    public List<ScoreHistoryPointData> ScoreHistory { get; set; } = new();
    public List<LibrarySummaryRowData> Libraries { get; set; } = new();
}

public class LibrarySummaryRowData
{
    public string DriveId { get; set; } = "";
    public string ListId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int? Score { get; set; }
    public int? PreviousScore { get; set; }
    public string Tier { get; set; }
    /// <summary>
    /// Held as an int here while the drive and tenant aggregates use long.
    /// </summary>
    public int FileCount { get; set; }
    public DateTime? LastScanned { get; set; }
    public bool IsStale { get; set; }
    /// <summary>
    /// Defaults to "none" so a library that was never analysed still has a status.
    /// </summary>
    public string AnalysisStatus { get; set; } = "none";
    public long TotalBytes { get; set; }
    public long ReclaimableBytes { get; set; }
    public double StaleContentPct { get; set; }
    public double Coverage { get; set; }
    public int DuplicateGroupCount { get; set; }
    public int StaleFileCount { get; set; }
    /// <summary>
    /// Nullable quota fields stay null when drive quota data was never loaded, unlike the
    /// non-nullable columns in DriveAnalyticsRow.
    /// </summary>
    public long? QuotaUsedBytes { get; set; }
    public long? QuotaDeletedBytes { get; set; }
    public long? ItemCount { get; set; }
    /// <summary>
    /// Dates are kept as strings as stored, not parsed into DateTime.
    /// </summary>
    public string LibraryCreatedDate { get; set; }
    public string DriveLastModifiedDateTime { get; set; }
    public string LastScanMode { get; set; }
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

// ── Drive analysis types ──

public class DriveAnalysisResult
{
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public long TotalDuplicateBytes { get; set; }
    public StaleContentResult StaleContent { get; set; }
    public NamingIssuesResult NamingIssues { get; set; }
    public MetadataQualityResult MetadataQuality { get; set; }
    public ReadinessScoreRecord ReadinessScore { get; set; }
    public List<DuplicateGroup> DuplicateGroups { get; set; } = new();
    public List<EmptyFolderInfo> EmptyFolders { get; set; } = new();
}
