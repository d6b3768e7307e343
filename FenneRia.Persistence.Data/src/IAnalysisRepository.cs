/*
 * Declares queries and writes for per-drive analysis data. This covers duplicates, empty folders,
 * extension and owner breakdowns, largest folders, treemap nodes, stale content, naming and
 * metadata issues, readiness scores, cached drive metadata, analytics snapshots, and tenant and
 * site summaries. Most queries take a drive ID plus an optional scope path that narrows them.
 */
using FenneRia.Persistence.Data;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Cost;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    public interface IAnalysisRepository
    {
        List<DuplicateGroup> QueryDuplicates(string driveId, string? scopePath = null);
        List<FolderDuplicateLink> QueryFolderDuplicateChords(string driveId, string? scopePath = null);
        List<EmptyFolderInfo> QueryEmptyFolders(string driveId, string? scopePath = null);
        List<ExtensionBreakdown> QueryExtensionBreakdown(string driveId, string? scopePath = null);
        /// <summary>
        /// Returns twenty folders unless topN says otherwise.
        /// </summary>
        List<LargestFolder> QueryLargestFolders(string driveId, int topN = 20, string? scopePath = null);
        List<OwnerBreakdown> QueryFileCountByOwner(string driveId, string? scopePath = null);
        List<OwnerExtensionBreakdown> QueryOwnerExtensionBreakdown(string driveId, string? scopePath = null);
        string ResolveFolderIdByPath(string driveId, string path);
        TreemapNode? QueryTreemapData(string driveId, string? parentId, string? name, int depth, int maxDepth);
        (long totalSize, int fileCount, int folderCount) QuerySummary(string driveId, string? scopePath = null);
        StaleContentResult QueryStaleContent(string driveId, string? scopePath = null);
        NamingIssuesResult QueryNamingIssues(string driveId, string? scopePath = null);
        NamingDetailResult QueryNamingDetail(string driveId, string? patternIds = null, string? scopePath = null);
        MetadataQualityResult QueryMetadataQuality(string driveId, string? scopePath = null);
        List<MetadataHeatmapCell> QueryMetadataHeatmap(string driveId, string? scopePath = null);
        List<MetadataSuggestion> QueryMetadataSuggestions(string driveId, string? scopePath = null, double majorityThreshold = 0.6);
        ReadinessFacts GetReadinessFacts(string driveId, string? scopePath = null);
        int? GetLatestRecycleBinCount(string driveId);
        void SaveReadinessScore(string driveId, ReadinessScoreRecord record);
        List<ReadinessScoreRecord> GetScoreHistory(string driveId, int limit = 6);
        /// <summary>
        /// The default of 100 matches the default of RetentionOptions.ReadinessScoresKeepPerDrive.
        /// </summary>
        int PurgeOldScores(int keepPerDrive = 100);
        /// <summary>
        /// Takes results of the same types the query methods return, so the outputs of
        /// QuerySummary, QueryStaleContent, QueryDuplicates, QueryMetadataQuality and
        /// QueryNamingIssues can be passed straight in with the job ID.
        /// </summary>
        void PersistDriveAnalytics(string driveId, string jobId, long totalSize, int fileCount, int folderCount,
            StaleContentResult staleContent, List<DuplicateGroup> duplicateGroups, long totalDuplicateBytes,
            MetadataQualityResult metadataQuality, NamingIssuesResult namingIssues, int emptyFolderCount);
        void UpsertDriveMetadata(string driveId, string jobId, DriveMetadata metadata, int itemCount);
        long? GetCachedRecycleBinSize(string driveId, TimeSpan maxAge);
        (int? FileCount, long? UsedBytes) GetExportEstimateData(string driveId);
        int? GetEstimatedItemCount(string driveId);
        bool NeedsMetadataRefresh(string driveId, TimeSpan maxAge);
        DriveAnalyticsRow? GetLatestAnalytics(string driveId);
        List<DriveAnalyticsRow> GetAnalyticsHistory(string driveId, int limit = 50);
        /// <summary>
        /// The default of 365 days matches the default of RetentionOptions.AnalyticsRetentionDays.
        /// </summary>
        int PurgeOldAnalytics(int retentionDays = 365);
        /// <summary>
        /// The tenant summary is built from the list of allowed site IDs the caller passes in.
        /// </summary>
        TenantSummaryData GetTenantSummary(List<string> allowedSiteIds);
        SiteDashboardData GetSiteSummary(string siteId);
    }
}
