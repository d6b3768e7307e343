using FenneRia.Models;

namespace FenneRia.Services;

/// Contract for running and querying drive analysis.
public interface IAnalysisService
{
    /// Runs all analysis passes over the scanned drive data.
    DriveAnalysisResult RunPostScanAnalysis(string driveId, string? scopePath, string? jobId = null);
    (long TotalSize, int FileCount, int FolderCount) QuerySummary(string driveId, string? scopePath = null);
    List<DuplicateGroup> QueryDuplicates(string driveId, string? scopePath = null);
    List<FolderDuplicateLink> QueryFolderDuplicateChords(string driveId, string? scopePath = null);
    List<EmptyFolderInfo> QueryEmptyFolders(string driveId, string? scopePath = null);
    List<ExtensionBreakdown> QueryExtensionBreakdown(string driveId, string? scopePath = null);
    List<LargestFolder> QueryLargestFolders(string driveId, int topN = 20, string? scopePath = null);
    string? ResolveFolderIdByPath(string driveId, string path);
    /// Recursive treemap drill-down query.
    TreemapNode QueryTreemapData(string driveId, string? parentId, string name, int depth, int maxDepth);
    StaleContentResult QueryStaleContent(string driveId, string? scopePath = null);
    NamingIssuesResult QueryNamingIssues(string driveId, string? scopePath = null);
    NamingDetailResult QueryNamingDetail(string driveId, string? patternIds = null, string? scopePath = null);
    MetadataQualityResult QueryMetadataQuality(string driveId, string? scopePath = null);
    List<MetadataHeatmapCell> QueryMetadataHeatmap(string driveId, string? scopePath = null);
    /// <summary>
    /// majorityThreshold is a fraction between 0 and 1. The default of 0.6 means a value must
    /// appear on 60% of items to be suggested.
    /// </summary>
    List<MetadataSuggestion> QueryMetadataSuggestions(string driveId, string? scopePath = null, double majorityThreshold = 0.6);
    ReadinessFacts GetReadinessFacts(string driveId, string? scopePath = null);
    int? GetLatestRecycleBinCount(string driveId);
    void SaveReadinessScore(string driveId, ReadinessScoreRecord record);
    /// <summary>
    /// Returns up to limit past scores; the default is six.
    /// </summary>
    List<ReadinessScoreRecord> GetScoreHistory(string driveId, int limit = 6);
    /// Gets latest folder and size estimates for export time calculation.
    (int? driveFolderCount, long? driveTotalSize) GetExportEstimateData(string driveId);

    /// DB-rich read for analyze-only mode (folders + size only, no permission/etc. data).
    DriveAnalyticsRow? GetLatestAnalytics(string driveId);

    /// <summary>
    /// Only the site ids in allowedSiteIds are summarized.
    /// </summary>
    TenantSummaryData GetTenantSummary(List<string> allowedSiteIds);
    SiteDashboardData GetSiteSummary(string siteId);

    /// If analysis hasn't materialized metrics for a scanned library, queue a recovery job so
    /// dashboards populate. No-op when no library is pending or when no job service is available.
    void EnsurePendingLibraryAnalysis(IReadOnlyList<LibrarySummaryRowData> libraries);
}
