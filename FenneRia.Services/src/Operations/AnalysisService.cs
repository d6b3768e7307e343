using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Operations;

public class AnalysisService : IAnalysisService
{
    private readonly IAnalysisRepository _repository;
    private readonly IAnalyticsAggregatesRepository _aggregates;
    private readonly ISettingsService? _settings;
    private readonly IJobService? _jobService;
    private readonly ILogger<AnalysisService> _logger;

    public AnalysisService(IAnalysisRepository repository, IAnalyticsAggregatesRepository aggregates, ILogger<AnalysisService> logger, ISettingsService? settings = null, IJobService? jobService = null)
    {
        _repository = repository;
        _aggregates = aggregates;
        _logger = logger;
        _settings = settings;
        _jobService = jobService;
    }

    /// Queues AnalysisRecoveryJob for any scanned library whose analysis status is 'pending' but which
    /// isn't already covered by an active job. Safe to call repeatedly — the GetActiveJobForDrive guard
    /// suppresses double-queuing when a job is already in flight. No-op when _jobService is null.
    public void EnsurePendingLibraryAnalysis(IReadOnlyList<LibrarySummaryRowData> libraries)
    {
        // The service can be built without a job service, and in that case pending libraries are
        // left unqueued.
        if (_jobService is null) return;
        foreach (var s in libraries)
        {
            // Only the exact lowercase status "pending" qualifies.
            if (s.AnalysisStatus != "pending") continue;
            if (string.IsNullOrEmpty(s.DriveId)) continue;
            // Any active job on the drive blocks queuing, whatever its type, which keeps repeat
            // calls from stacking recovery jobs.
            if (_jobService.GetActiveJobForDrive(s.DriveId) is not null) continue;
            // Passes this instance, so the recovery job reuses the same repository, settings and
            // logger.
            _jobService.QueueJobs(new AnalysisRecoveryJob(s.DriveId, this));
            _logger.LogInformation("Queued auto-recovery analysis for library {Library}", s.DisplayName);
        }
    }

    public DriveAnalysisResult RunPostScanAnalysis(string driveId, string? scopePath, string? jobId)
    {
        var (totalSize, fileCount, folderCount) = _repository.QuerySummary(driveId, scopePath);

        var duplicateGroups = _repository.QueryDuplicates(driveId, scopePath);
        // Counts only the redundant copies. For example, a 10 MB file present three times
        // contributes 20 MB.
        var totalDupBytes = duplicateGroups.Sum(g => g.Size * (g.Files.Count - 1));

        var emptyFolders = _repository.QueryEmptyFolders(driveId, scopePath);
        var staleContent = _repository.QueryStaleContent(driveId, scopePath);
        var namingIssues = _repository.QueryNamingIssues(driveId, scopePath);
        var metadataQuality = _repository.QueryMetadataQuality(driveId, scopePath);

        // Respect the Include Metadata setting — when disabled, exclude metadata from readiness score
        var metadataEnabled = _settings?.GetBool("includeMetadata", false) ?? false;
        // The score is saved before the wide analytics row. Both writes happen outside the try
        // block, so a failure in either one aborts the analysis.
        var readinessScore = ComputeReadinessScore(fileCount, folderCount, duplicateGroups, staleContent, namingIssues, metadataQuality, emptyFolders.Count, metadataEnabled);
        _repository.SaveReadinessScore(driveId, readinessScore);

        // Single wide-row write of the drive's analytics for this job.
        _repository.PersistDriveAnalytics(driveId, jobId, totalSize, fileCount, folderCount, staleContent, duplicateGroups, totalDupBytes, metadataQuality, namingIssues, emptyFolders.Count);

        // Cached recycle-bin size within a 30-day window; 0 when unknown.
        var recycleBinBytes = _repository.GetCachedRecycleBinSize(driveId, TimeSpan.FromDays(30)) ?? 0L;
        var recycleBinCount = _repository.GetLatestRecycleBinCount(driveId) ?? 0;

        var result = new DriveAnalysisResult
        {
            TotalSize = totalSize,
            FileCount = fileCount,
            FolderCount = folderCount,
            DuplicateGroups = duplicateGroups,
            TotalDuplicateBytes = totalDupBytes,
            EmptyFolders = emptyFolders,
            StaleContent = staleContent,
            NamingIssues = namingIssues,
            MetadataQuality = metadataQuality,
            ReadinessScore = readinessScore,
            RecycleBinBytes = recycleBinBytes,
            RecycleBinCount = recycleBinCount
        };

        // Turn the drive's per-dimension facts into materialized aggregate rows — one row per
        // (metric, group). Each dimension query is independent: a failure on one drops just
        // that dimension's aggregates and lets the rest finish.
        try
        {
            // Aggregates reuse the score's timestamp, so every row of one analysis shares the same
            // point in time and prior-value lookups compare against earlier scans.
            var scoredAt = readinessScore.ScoredAt;
            var owners = SafeQuery<List<OwnerBreakdown>>(driveId, "Person", () => _repository.QueryFileCountByOwner(driveId, scopePath));
            var extensions = SafeQuery<List<ExtensionBreakdown>>(driveId, "FileType", () => _repository.QueryExtensionBreakdown(driveId, scopePath));
            var folders = SafeQuery<List<LargestFolder>>(driveId, "ParentFolder", () => _repository.QueryLargestFolders(driveId, 20, scopePath));
            var ownerExt = SafeQuery<List<OwnerExtensionBreakdown>>(driveId, "PersonFileType", () => _repository.QueryOwnerExtensionBreakdown(driveId, scopePath));

            // Dimensions whose query failed arrive here as null.
            var rows = AnalyticsAggregateBuilder.Build(driveId, jobId, scoredAt, result, owners, extensions, folders, ownerExt);
            // For each aggregate, look up the same metric/group's prior value and store the delta.
            // When there is no prior value the delta stays NULL so dashboards can suppress it.
            foreach (var row in rows)
            {
                var prior = _aggregates.GetPriorValue(row.Metric, row.GroupType, row.GroupByReferenceId, scoredAt);
                // The delta is new minus old, so a positive value means the metric grew since the
                // prior scan.
                row.DeltaFromPriorValue = prior.HasValue ? row.AggregateValue - prior.Value : null;
            }
            _aggregates.UpsertBatch(rows);
        }
        catch (Exception ex)
        {
            // Aggregate write failure shouldn't blow up the entire analysis — the wide row already
            // landed, so the readiness score and per-drive dashboards still work.
            _logger.LogWarning(ex, "PR-F64 aggregate write failed for {DriveId} job {JobId} — readiness data is intact, derived aggregates skipped this scan",
                driveId, jobId);
        }

        return result;
    }

    /// Computes the drive-level readiness score from the analysis components.
    internal static ReadinessScoreRecord ComputeReadinessScore(
        int fileCount,
        int folderCount,
        List<DuplicateGroup> duplicateGroups,
        StaleContentResult staleContent,
        NamingIssuesResult namingIssues,
        MetadataQualityResult metadataQuality,
        int emptyFolderCount,
        bool metadataEnabled = true)
    {
        // The counts are floored at 1 to avoid dividing by zero on an empty drive. Each ratio then
        // yields a penalty of 0, giving sub-scores of 100.
        var safeFileCount = Math.Max(1, fileCount);

        // Duplicates (0-100): penalty for files in duplicate groups scaled by total files
        var duplicateFileCount = duplicateGroups.Sum(g => g.Files.Count);
        // A group's files all count, originals included. Example: 30 of 200 files in groups gives
        // 100 - 15 = 85.
        var duplicateScore = Clamp(100 - (int)((double)duplicateFileCount / safeFileCount * 100));

        // Metadata (0-100): average fill rate across tagged columns — only counted if metadata is enabled
        var metadataScore = metadataEnabled
            ? Clamp((int)(metadataQuality?.AverageFillRate ?? 100.0))
            : 0;

        // Freshness (0-100): penalty for stale content
        var staleCount = staleContent?.StaleFileCount ?? 0;
        var freshnessScore = Clamp(100 - (int)((double)staleCount / safeFileCount * 100));

        // Naming (0-100): penalty for naming issues as percentage of files
        var namingIssueCount = namingIssues?.TotalIssueCount ?? 0;
        var namingScore = Clamp(100 - (int)((double)namingIssueCount / safeFileCount * 100));

        // Noise (0-100): penalty for empty folders
        var safeFolderCount = Math.Max(1, folderCount);
        // Example: 5 empty folders out of 40 gives 100 - 12 = 88, since 12.5 is truncated.
        var noiseScore = Clamp(100 - (int)((double)emptyFolderCount / safeFolderCount * 100));

        // Weighted composite — renormalize when metadata disabled (weights sum to 1.0)
        double composite;
        if (metadataEnabled)
        {
            // Example with every other sub-score at 100 and metadata at 60: 30 + 15 + 20 + 15 + 10
            // = 90.
            composite = duplicateScore * 0.30
                      + metadataScore * 0.25
                      + freshnessScore * 0.20
                      + namingScore * 0.15
                      + noiseScore * 0.10;
        }
        else
        {
            // Remaining weights sum to 0.75 — renormalize to 1.0
            composite = (duplicateScore * 0.30
                       + freshnessScore * 0.20
                       + namingScore * 0.15
                       + noiseScore * 0.10) / 0.75;
        }

        return new ReadinessScoreRecord
        {
            Composite = Clamp((int)composite),
            DuplicateScore = duplicateScore,
            MetadataScore = metadataScore,
            FreshnessScore = freshnessScore,
            NamingScore = namingScore,
            NoiseScore = noiseScore,
            TriggerDescription = "Post-scan analysis",
            ScoredAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Keeps a sub-score within 0 to 100. Counts larger than the file total would otherwise drive
    /// it negative.
    /// </summary>
    private static int Clamp(int value) => Math.Max(0, Math.Min(100, value));

    /// Per-dimension isolation: wraps a single dimension's aggregate query so a thrown exception
    /// drops just that dimension instead of the whole aggregate write. The failure is logged at
    /// Warning with the drive and dimension. Returns null on throw.
    private T? SafeQuery<T>(string driveId, string dimensionName, Func<T> query) where T : class
    {
        try { return query(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PR-F64b {Dimension} aggregate query failed for {DriveId} — dropping that dimension this scan",
                dimensionName, driveId);
            return null;
        }
    }

    // Delegation methods — services forward to repository

    public (long TotalSize, int FileCount, int FolderCount) QuerySummary(string driveId, string? scopePath = null)
        => _repository.QuerySummary(driveId, scopePath);

    public List<DuplicateGroup> QueryDuplicates(string driveId, string? scopePath = null)
        => _repository.QueryDuplicates(driveId, scopePath);

    public List<FolderDuplicateLink> QueryFolderDuplicateChords(string driveId, string? scopePath = null)
        => _repository.QueryFolderDuplicateChords(driveId, scopePath);

    public List<EmptyFolderInfo> QueryEmptyFolders(string driveId, string? scopePath = null)
        => _repository.QueryEmptyFolders(driveId, scopePath);

    public List<ExtensionBreakdown> QueryExtensionBreakdown(string driveId, string? scopePath = null)
        => _repository.QueryExtensionBreakdown(driveId, scopePath);

    public List<LargestFolder> QueryLargestFolders(string driveId, int topN = 20, string? scopePath = null)
        => _repository.QueryLargestFolders(driveId, topN, scopePath);

    public string? ResolveFolderIdByPath(string driveId, string path)
        => _repository.ResolveFolderIdByPath(driveId, path);

    public TreemapNode QueryTreemapData(string driveId, string? parentId, string name, int depth, int maxDepth)
        => _repository.QueryTreemapData(driveId, parentId, name, depth, maxDepth);

    public StaleContentResult QueryStaleContent(string driveId, string? scopePath = null)
        => _repository.QueryStaleContent(driveId, scopePath);

    public NamingIssuesResult QueryNamingIssues(string driveId, string? scopePath = null)
        => _repository.QueryNamingIssues(driveId, scopePath);

    public NamingDetailResult QueryNamingDetail(string driveId, string? patternIds = null, string? scopePath = null)
        => _repository.QueryNamingDetail(driveId, patternIds, scopePath);

    public MetadataQualityResult QueryMetadataQuality(string driveId, string? scopePath = null)
        => _repository.QueryMetadataQuality(driveId, scopePath);

    public List<MetadataHeatmapCell> QueryMetadataHeatmap(string driveId, string? scopePath = null)
        => _repository.QueryMetadataHeatmap(driveId, scopePath);

    public List<MetadataSuggestion> QueryMetadataSuggestions(string driveId, string? scopePath = null, double majorityThreshold = 0.6)
        => _repository.QueryMetadataSuggestions(driveId, scopePath, majorityThreshold);

    public ReadinessFacts GetReadinessFacts(string driveId, string? scopePath = null)
        => _repository.GetReadinessFacts(driveId, scopePath);

    public int? GetLatestRecycleBinCount(string driveId)
        => _repository.GetLatestRecycleBinCount(driveId);

    public void SaveReadinessScore(string driveId, ReadinessScoreRecord record) => _repository.SaveReadinessScore(driveId, record);

    public List<ReadinessScoreRecord> GetScoreHistory(string driveId, int limit = 6)
        => _repository.GetScoreHistory(driveId, limit);

    public (int? driveFolderCount, long? driveTotalSize) GetExportEstimateData(string driveId)
        => _repository.GetExportEstimateData(driveId);

    public DriveAnalyticsRow? GetLatestAnalytics(string driveId)
        => _repository.GetLatestAnalytics(driveId);

    public TenantSummaryData GetTenantSummary(List<string> allowedSiteIds)
        => _repository.GetTenantSummary(allowedSiteIds);

    public SiteDashboardData GetSiteSummary(string siteId)
        => _repository.GetSiteSummary(siteId);
}
