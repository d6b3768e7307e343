using FenneRia.Common.Models;
using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Owns the enrichment pass and every analytics query, keyed by drive.
/// </summary>
public interface IAnalysisService
{
    /// <summary>
    /// The scan-completion attach point: runs the post-scan analysis for a
    /// just-finished scan and returns the per-drive summary.
    /// </summary>
    DriveAnalysisResult RunPostScanAnalysis(string driveId, string scopePath, string jobId);

    /// <summary>
    /// Dedupe-guarded per-library enrichment: enriches only libraries with
    /// no enrichment row yet.
    /// </summary>
    void EnsurePendingLibraryAnalysis(IReadOnlyList<LibrarySummaryRowData> libraries);

    // --- Report query passthroughs (scope = scopePath when set) ---

    /// <summary>Site-level reports roll up whole libraries; library reports
    /// pass the browse-grid path via <paramref name="scopePath"/>.</summary>
    (long TotalSize, int FileCount, int FolderCount) QuerySummary(string driveId, string scopePath = null);
    /// <summary>
    /// Every query below takes the drive id as its key; a null scopePath rolls up the whole drive,
    /// while a set one limits the result to that browse-grid path.
    /// </summary>
    List<DuplicateGroup> QueryDuplicates(string driveId, string scopePath = null);
    List<FolderDuplicateLink> QueryFolderDuplicateChords(string driveId, string scopePath = null);
    List<EmptyFolderInfo> QueryEmptyFolders(string driveId, string scopePath = null);
    List<ExtensionBreakdown> QueryExtensionBreakdown(string driveId, string scopePath = null);
    /// <summary>
    /// topN caps how many folders come back, 20 when the caller passes nothing.
    /// </summary>
    List<LargestFolder> QueryLargestFolders(string driveId, int topN = 20, string scopePath = null);
    /// <summary>
    /// Maps a document-library path to its persisted folder id; null when
    /// there is none.
    /// </summary>
    string ResolveFolderIdByPath(string driveId, string path);
    /// <summary>
    /// The tree is built from parentId downward; depth is the current level and maxDepth bounds how
    /// far it descends.
    /// </summary>
    TreemapNode QueryTreemapData(string driveId, string parentId, string name, int depth, int maxDepth);
    StaleContentResult QueryStaleContent(string driveId, string scopePath = null);
    NamingIssuesResult QueryNamingIssues(string driveId, string scopePath = null);
    /// <summary>
    /// patternIds narrows the detail to the listed naming patterns; null leaves the filter off.
    /// </summary>
    NamingDetailResult QueryNamingDetail(
        string driveId, string patternIds = null, string scopePath = null);
    MetadataQualityResult QueryMetadataQuality(string driveId, string scopePath = null);
    List<MetadataHeatmapCell> QueryMetadataHeatmap(string driveId, string scopePath = null);
    /// <summary>
    /// majorityThreshold is a fraction from 0 to 1; at the 0.6 default a value must fill 60% of the
    /// items, e.g. 6 of 10, to be offered as a suggestion.
    /// </summary>
    List<MetadataSuggestion> QueryMetadataSuggestions(
        string driveId, string scopePath = null, double majorityThreshold = 0.6);

    // --- Readiness ---

    /// <summary>
    /// Just the readiness inputs for the drive, optionally limited to
    /// <paramref name="scopePath"/>.
    /// </summary>
    ReadinessFacts GetReadinessFacts(string driveId, string scopePath = null);
    /// <summary>Latest recycle-bin count recorded for the drive, or null
    /// when none is known.</summary>
    int? GetLatestRecycleBinCount(string driveId);
    /// <summary>Persists the readiness score for the drive.</summary>
    void SaveReadinessScore(string driveId, ReadinessScoreRecord record);
    /// <summary>
    /// limit caps the number of past score records returned, 6 when the caller passes nothing.
    /// </summary>
    List<ReadinessScoreRecord> GetScoreHistory(string driveId, int limit = 6);

    /// <summary>Estimated count and total size for the export planner;
    /// either value is null when nothing is known.</summary>
    (int? driveFolderCount, long? driveTotalSize) GetExportEstimateData(string driveId);
    /// <summary>
    /// The newest analytics row recorded for the drive.
    /// </summary>
    DriveAnalyticsRow GetLatestAnalytics(string driveId);

    // --- Landing aggregates (no drive-id join point, no single scope) ---

    TenantSummaryData GetTenantSummary(List<string> allowedSiteIds);
    /// <summary>
    /// Aggregates a single site by site id rather than by drive, unlike the per-drive queries
    /// above.
    /// </summary>
    SiteDashboardData GetSiteSummary(string siteId);
}
