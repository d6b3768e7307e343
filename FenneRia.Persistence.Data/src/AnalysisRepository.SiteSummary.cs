/*
 * Builds the dashboard for one site. One SQLite connection first finds the site's libraries, one
 * row per drive. Batched queries keyed by those drive ids then fetch scores, scan scopes, cached
 * items and analytics, which are merged into one summary row per library. A second analytics pass
 * through GetDriveAnalytics then updates those rows in place and sums them into site-wide storage,
 * staleness and duplicate totals. The averaged score, the score history and the coverage are all
 * derived from the same library list. Regexes, a severity table, Dapper row classes and tier and
 * weight helpers follow.
 */
using System.Text.RegularExpressions;
using Dapper;
using FenneRia.Common;
using FenneRia.Models;
using Microsoft.Data.Sqlite;

namespace FenneRia.Persistence.Data;

public partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// A site with no libraries still gets a result: empty lists, null scores, and zero for totals
    /// and coverage.
    /// </summary>
    public SiteDashboardData GetSiteSummary(string siteId)
    {
        // Every query below shares this one connection, which is disposed when the method returns.
        using var conn = _db.Open();

        // Site display name from Sites table (populated by bulk scan discovery)
        var siteDisplayName = conn.QueryFirstOrDefault<string>(
            "SELECT SiteName FROM Sites WHERE SiteId = @SiteId LIMIT 1", new { SiteId = siteId })
            ?? siteId;

        // --- Libraries: deduplicate by drive_id (keep row with latest last_scanned) ---
        var libRows = conn.Query<(string DriveId, string LibraryName, string ListId, string LastScanned)>(@"
            SELECT lib.DriveId, lib.LibraryName, lib.ListId,
                   COALESCE(da.ComputedAt, '') as ComputedAt
            FROM Libraries lib
            LEFT JOIN DriveAnalytics da ON da.DriveId = lib.DriveId
            WHERE lib.SiteId = @SiteId AND lib.LibraryName != ''
            ORDER BY lib.LibraryName", new { SiteId = siteId })
            .ToList()
            .GroupBy(d => d.DriveId)
            .Select(g => g.OrderByDescending(d => d.LastScanned).First())
            .Select(d => (d.DriveId, d.LibraryName, d.ListId))
            .OrderBy(d => d.LibraryName)
            .ToList();

        // Rows are added only in the per-drive loop, so with no drives this list stays empty and
        // every aggregate below falls back to null or zero.
        var libraries = new List<LibrarySummaryRowData>();
        // The ids are unique because of the GroupBy and follow the LibraryName order, and each
        // id's position becomes the index in its @d{i} parameter name.
        var driveIds = libRows.Select(d => d.DriveId).ToList();

        // When there are no drive ids, all per-drive queries are skipped and none of the lookup
        // dictionaries is built.
        if (driveIds.Count > 0)
        {
            // Only placeholder names go into the SQL text, and the ids are bound as values; three
            // drives give "@d0,@d1,@d2".
            var inClause = string.Join(',', driveIds.Select((_, i) => $"@d{i}"));
            // The same parameter set is reused by each IN query in this block, so all of them see
            // the same drives.
            var driveParams = new DynamicParameters();
            for (int i = 0; i < driveIds.Count; i++)
                driveParams.Add($"d{i}", driveIds[i]);

            // Get per-drive analysis data (composite score, previous scan score, file count, size, last scanned)
            // Get latest score per drive
            var scoreRows = conn.Query<(string DriveId, int Composite, int DuplicateScore, int MetadataScore, int FreshnessScore, int NamingScore, int NoiseScore)>($@"
                SELECT rs.DriveId, rs.Composite, rs.DuplicateScore, rs.MetadataScore, rs.FreshnessScore, rs.NamingScore, rs.NoiseScore
                   FROM ReadinessScores rs
                   INNER JOIN (SELECT DriveId, MAX(ScoredAt) as MaxScoredAt FROM ReadinessScores WHERE DriveId IN ({inClause}) GROUP BY DriveId) latest
                       ON rs.DriveId = latest.DriveId AND rs.ScoredAt = latest.MaxScoredAt", driveParams)
                .ToDictionary(r => r.DriveId);

            // Get previous score per drive (second latest)
            var prevScoreRows = conn.Query<(string DriveId, int Composite)>($@"
                SELECT DriveId, Composite FROM (
                    SELECT DriveId, Composite, ROW_NUMBER() OVER (PARTITION BY DriveId ORDER BY ScoredAt DESC) as rn
                    FROM ReadinessScores WHERE DriveId IN ({inClause})
                ) WHERE rn = 2", driveParams)
                .ToDictionary(r => r.DriveId, r => r.Composite);

            // Get scan data per drive — fallback for file count/size/last scanned
            var scanRows = conn.Query<(string DriveId, string IndexedAt, int ItemCount)>($@"
                SELECT DriveId, MAX(IndexedAt) as IndexedAt, COALESCE(SUM(ItemCount), 0) as ItemCount FROM IndexedScopes WHERE DriveId IN ({inClause}) AND IsComplete = 1 GROUP BY DriveId", driveParams)
                .ToDictionary(r => r.DriveId);

            // Check for cached delta results (per-drive, O(1) lookup)
            var driveDeltaKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // This issues one query per drive, so the cost grows with the number of libraries.
            foreach (var did in driveIds)
            {
                // The nullable int yields null when the drive has no non-folder item row, which
                // keeps "no row" apart from a returned value.
                var hasCachedDelta = conn.QueryFirstOrDefault<int?>(
                    "SELECT 1 FROM DriveItems WHERE DriveId = @DriveId AND IsFolder = 0 LIMIT 1", new { DriveId = did });
                // Drives that have at least one cached file item make the status "pending" when no
                // score exists.
                if (hasCachedDelta.HasValue)
                    driveDeltaKeys.Add(did);
            }

            // Get DriveAnalytics summaries
            var analyticsRows = conn.Query<DriveAnalyticsSummaryRow>($@"
                SELECT da.DriveId, da.FileCount, da.FileSizeSum, da.FileLastActivityDate,
                          da.QuotaUsedBytes, da.QuotaDeletedBytes, da.ItemCount,
                          da.LibraryCreatedDate, da.DriveLastModifiedDateTime, da.LastScanDepth
                   FROM DriveAnalytics da
                   INNER JOIN (
                       SELECT DriveId, MAX(ComputedAt) AS MaxComputedAt
                       FROM DriveAnalytics WHERE DriveId IN ({inClause})
                       GROUP BY DriveId
                   ) latest ON latest.DriveId = da.DriveId AND latest.MaxComputedAt = da.ComputedAt", driveParams)
                .ToDictionary(r => r.DriveId);

            foreach (var lib in libRows)
            {
                // On a miss, sRow is the default tuple with Composite 0, so it is read only when
                // hasSnapshot is true.
                scoreRows.TryGetValue(lib.DriveId, out var sRow);
                // On a miss, prevScore is 0, which is why PreviousScore checks ContainsKey and
                // emits null rather than 0.
                prevScoreRows.TryGetValue(lib.DriveId, out var prevScore);

                // A missing scan row leaves a null IndexedAt and an ItemCount of 0, so both
                // fallbacks below skip it.
                scanRows.TryGetValue(lib.DriveId, out var scanRow);

                var hasDelta = driveDeltaKeys.Contains(lib.DriveId);
                // analyticsRow is a class, so it is null when the drive has no analytics row.
                analyticsRows.TryGetValue(lib.DriveId, out var analyticsRow);

                DateTime? lastScanned = null;
                // RoundtripKind keeps the UTC or offset kind written in the stored ISO text, and
                // malformed text throws a FormatException.
                if (!string.IsNullOrEmpty(scanRow.IndexedAt))
                    lastScanned = DateTime.Parse(scanRow.IndexedAt, null, System.Globalization.DateTimeStyles.RoundtripKind);

                // Any readiness score at all counts as a snapshot and makes the status "complete".
                var hasSnapshot = scoreRows.ContainsKey(lib.DriveId);
                var hasAnalytics = analyticsRow != null;
                var hasFileData = analyticsRow != null && analyticsRow.FileCount > 0;
                // "Metadata" means the drive has no counted files but has some drive-level data,
                // such as a nonzero item count, used quota or a modified time.
                var hasMetadata = analyticsRow != null && !hasFileData
                    && (analyticsRow.ItemCount > 0 || analyticsRow.QuotaUsedBytes > 0 || !string.IsNullOrEmpty(analyticsRow.DriveLastModifiedDateTime));

                // Checks run in order of precedence: a drive with FileCount 0 and ItemCount 5 but
                // no score or cached items becomes "metadata", and one with nothing becomes
                // "none".
                var status = hasSnapshot ? "complete"
                    : (hasDelta || hasFileData) ? "pending"
                    : hasMetadata ? "metadata"
                    : "none";

                // Without an analytics row the drive counts as Complete, so it is never flagged as
                // drifting.
                var analyticSyncState = analyticsRow?.IndexSyncState ?? IndexSyncState.Complete;
                var hasDrift = analyticSyncState == IndexSyncState.Drifting;

                // Prefer DriveAnalytics data; fall back to scan scope data
                int fileCount;
                // The fallback order is analytics FileCount, then the summed scan ItemCount, then
                // analytics ItemCount, then 0; with FileCount 0 and scan ItemCount 120 the result
                // is 120.
                if (analyticsRow?.FileCount > 0)
                {
                    var fc = analyticsRow.FileCount;
                    // Clamping stops a long count above int.MaxValue from wrapping to a negative
                    // value when cast.
                    fileCount = fc > int.MaxValue ? int.MaxValue : (int)fc;
                }
                else if (scanRow.ItemCount > 0)
                    fileCount = scanRow.ItemCount;
                else
                    fileCount = analyticsRow?.ItemCount.HasValue == true ? (int)(analyticsRow.ItemCount.Value > int.MaxValue ? int.MaxValue : analyticsRow.ItemCount.Value) : 0;
                // The byte total uses the summed file sizes when positive, else used quota, else
                // 0; a null analyticsRow makes the comparison false and leads to 0.
                long totalBytes = analyticsRow?.FileSizeSum > 0 ? analyticsRow.FileSizeSum
                    : analyticsRow?.QuotaUsedBytes ?? 0;

                // IsStale and HasDrift both come from the same Drifting state, so they always
                // agree.
                libraries.Add(new LibrarySummaryRowData
                {
                    DriveId = lib.DriveId,
                    ListId = lib.ListId,
                    DisplayName = lib.LibraryName,
                    Score = hasSnapshot ? (int?)sRow.Composite : null,
                    PreviousScore = prevScoreRows.ContainsKey(lib.DriveId) ? (int?)prevScore : null,
                    Tier = hasSnapshot ? GetTierLabel(sRow.Composite) : null,
                    FileCount = fileCount,
                    TotalBytes = totalBytes,
                    LastScanned = lastScanned,
                    IsStale = analyticSyncState == IndexSyncState.Drifting,
                    AnalysisStatus = status,
                    QuotaUsedBytes = analyticsRow?.QuotaUsedBytes,
                    QuotaDeletedBytes = analyticsRow?.QuotaDeletedBytes,
                    ItemCount = analyticsRow?.ItemCount,
                    LibraryCreatedDate = analyticsRow?.LibraryCreatedDate,
                    DriveLastModifiedDateTime = analyticsRow?.DriveLastModifiedDateTime,
                    LastScanDepth = analyticsRow?.LastScanDepth,
                    HasDrift = hasDrift
                });
            }
        }

        // --- Aggregate score ---
        var scoredLibs = libraries.Where(l => l.Score.HasValue).ToList();
        // Only scored libraries are averaged: scores 70 and 85 give 77.5, which Math.Round rounds
        // to the even value 78.
        int? aggregateScore = scoredLibs.Count > 0
            ? (int)Math.Round(scoredLibs.Average(l => l.Score!.Value))
            : null;

        // Stays null unless at least one library has a second-latest score.
        int? previousAggregateScore = null;
        var prevScoredLibs = libraries.Where(l => l.PreviousScore.HasValue).ToList();
        // Only libraries with at least two scores take part, so this average can cover fewer
        // libraries than the current one.
        if (prevScoredLibs.Count > 0)
            previousAggregateScore = (int)Math.Round(prevScoredLibs.Average(l => l.PreviousScore!.Value));

        // --- Score history ---
        var scoreHistory = new List<ScoreHistoryPointData>();
        // The history query groups every drive's scores by calendar date, taking the earliest
        // timestamp and the average composite per day, keeps the ten newest days, then reverses
        // them.
        if (driveIds.Count > 0)
        {
            // These parameters are rebuilt with the same @d{i} names as the earlier batch.
            var inClause = string.Join(',', driveIds.Select((_, i) => $"@d{i}"));
            var historyParams = new DynamicParameters();
            for (int i = 0; i < driveIds.Count; i++)
                historyParams.Add($"d{i}", driveIds[i]);

            // Dedup: keep earliest scan per day
            scoreHistory = conn.Query<(string ScoredAt, int Composite)>($@"
                SELECT MIN(ScoredAt) as ScoredAt, AVG(Composite) as Composite FROM ReadinessScores WHERE DriveId IN ({inClause}) GROUP BY DATE(ScoredAt) ORDER BY DATE(ScoredAt) DESC LIMIT 10", historyParams)
                .Select(r => new ScoreHistoryPointData { ScanDate = DateTime.Parse(r.ScoredAt, null, System.Globalization.DateTimeStyles.RoundtripKind), Score = r.Composite })
                .Reverse() // oldest first for chart
                .ToList();
        }

        // --- Site-level aggregates ---
        var siteAnalyticsParams = new DynamicParameters();
        string siteDriveWhere;
        if (driveIds.Count > 0)
        {
            // The Select adds each parameter as a side effect, and ToArray forces it to run so the
            // parameters exist before the clause is used.
            var siteInClause = driveIds.Select((id, i) => {
                siteAnalyticsParams.Add($"sd{i}", id);
                return $"@sd{i}";
            }).ToArray();
            siteDriveWhere = $"WHERE DriveId IN ({string.Join(',', siteInClause)})";
        }
        else
        {
            // "1=0" matches no rows, so GetDriveAnalytics returns an empty map when the site has
            // no drives.
            siteDriveWhere = "WHERE 1=0";
        }
        // The map is looked up by DriveId below, so only drives it contains update their library
        // rows and the site totals.
        var driveAnalyticsMap = GetDriveAnalytics(conn, siteDriveWhere, siteAnalyticsParams);

        long totalStorageBytes = 0;
        long reclaimableBytes = 0;
        long totalFileCount = 0;
        // Content-type-specific stale count (see DashboardData.GetSummary for rationale)
        long totalContentStaleCount = 0;
        int totalDuplicateGroupCount = 0;
        int totalStaleFileCount = 0;

        // This second pass overwrites the first pass's values only with positive analytics values,
        // so the fallback counts remain otherwise.
        foreach (var lib in libraries)
        {
            if (driveAnalyticsMap.TryGetValue(lib.DriveId, out var analytics))
            {
                if (analytics.FileCount > 0) lib.FileCount = (int)analytics.FileCount;
                // StaleContentPct below is the two-year stale share of files: 37 stale files out
                // of 240 gives 15.4.
                if (analytics.FileSizeSum > 0) lib.TotalBytes = analytics.FileSizeSum;

                // Use content-type-specific stale count (excludes images)
                lib.StaleContentPct = analytics.FileCount > 0
                    ? Math.Round((double)analytics.FileStaleCount2y / analytics.FileCount * 100.0, 1) : 0;
                // The stale count, reclaimable bytes and duplicate group count are set only for
                // libraries found in the map.
                lib.StaleFileCount = (int)analytics.FileStaleCount2y;
                lib.ReclaimableBytes = analytics.FileDuplicateReclaimableBytes;
                lib.DuplicateGroupCount = (int)analytics.FileDuplicateGroupCount;

                // Site totals add up only libraries that have analytics, so the stale percentage
                // below divides by the same file population.
                totalStorageBytes += analytics.FileSizeSum;
                totalFileCount += analytics.FileCount;
                totalContentStaleCount += analytics.FileStaleCount2y;
                reclaimableBytes += analytics.FileDuplicateReclaimableBytes;
                totalDuplicateGroupCount += (int)analytics.FileDuplicateGroupCount;
            }
            // This runs for every library, including those missing from the map, so their current
            // StaleFileCount is still added.
            totalStaleFileCount += lib.StaleFileCount;
        }

        // Site-level stale % uses content-type-specific count
        double staleContentPct = totalFileCount > 0
            ? Math.Round((double)totalContentStaleCount / totalFileCount * 100.0, 1) : 0;

        // --- Coverage ---
        var scoredLibCount = libraries.Count(l => l.Score.HasValue || l.FileCount > 0);
        // libraries holds one row per drive id, so 3 covered libraries out of 4 give 75.0.
        double coverage = driveIds.Count > 0
            ? Math.Round((double)scoredLibCount / driveIds.Count * 100.0, 1)
            : 0;

        // --- Quick action counts ---
        var quickActionCounts = new QuickActionCountsData
        {
            DuplicateGroupCount = totalDuplicateGroupCount,
            DuplicateReclaimableBytes = reclaimableBytes,
            StaleFileCount = totalStaleFileCount
        };

        // The site tier is derived from the averaged score, so it is null whenever no library has
        // a score.
        return new SiteDashboardData
        {
            SiteId = siteId,
            DisplayName = siteDisplayName,
            Score = aggregateScore,
            PreviousScore = previousAggregateScore,
            Tier = aggregateScore.HasValue ? GetTierLabel(aggregateScore.Value) : null,
            ScoreHistory = scoreHistory,
            Libraries = libraries,
            TotalStorageBytes = totalStorageBytes,
            ReclaimableBytes = reclaimableBytes,
            TotalFileCount = totalFileCount,
            StaleContentPct = staleContentPct,
            Coverage = coverage,
            QuickActions = quickActionCounts
        };
    }

    // --- Helpers ---

    private static readonly Regex NumberedCopyRegex = new(@"\(\d+\)", RegexOptions.Compiled);
    /// <summary>
    /// This matches any single character listed in the brackets, such as '#', '%', '*', ':' or
    /// either slash.
    /// </summary>
    private static readonly Regex SpecialCharsRegex = new(@"[~""#%&*:<>?/\\{|}]", RegexOptions.Compiled);
    /// <summary>
    /// This needs a word boundary before the 'v', so "Report v3" and "Report-V12" match but
    /// "Report_v3" does not, because '_' is a word character.
    /// </summary>
    private static readonly Regex VersionSuffixRegex = new(@"\bv\d+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// This maps naming-pattern keys to severity labels "high", "medium" or "low".
    /// </summary>
    private static readonly Dictionary<string, string> PatternSeverity = new()
    {
        ["copy_of_prefix"] = "high",
        ["numbered_copies"] = "high",
        ["special_chars"] = "high",
        ["generic_names"] = "medium",
        ["whitespace_caps"] = "medium",
        ["long_names"] = "low",
        ["no_extension"] = "low",
    };

    /// <summary>
    /// Dapper fills this by column name from the DriveAnalytics query above, so property names must
    /// match the selected columns.
    /// </summary>
    private class DriveAnalyticsSummaryRow
    {
        public string DriveId { get; set; } = "";
        public long FileCount { get; set; }
        public long FileSizeSum { get; set; }
        public string? FileLastActivityDate { get; set; }
        public long? QuotaUsedBytes { get; set; }
        public long? QuotaDeletedBytes { get; set; }
        public long? ItemCount { get; set; }
        public string? LibraryCreatedDate { get; set; }
        public string? DriveLastModifiedDateTime { get; set; }
        public ScanDepth? LastScanDepth { get; set; }

        /// <summary>
        /// This is computed on each read from the two date strings and is not a mapped column.
        /// </summary>
        public IndexSyncState IndexSyncState => DriveAnalyticsRow.GetIndexSyncState(
            DriveLastModifiedDateTime, FileLastActivityDate);
    }

    /// <summary>
    /// A file record with size, hash, path and modification fields, mapped by column name.
    /// </summary>
    private class DuplicateRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string ParentPath { get; set; } = "";
        public long Size { get; set; }
        public string? QuickXorHash { get; set; }
        public string? LastModified { get; set; }
        public string? LastModifiedBy { get; set; }
        public string DriveId { get; set; } = "";
    }

    /// <summary>
    /// A node record holding a size and a parent link.
    /// </summary>
    private class TreemapRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public long Size { get; set; }
        /// <summary>
        /// This is an int because SQLite stores flags as integers, as the IsFolder = 0 filter above
        /// shows.
        /// </summary>
        public int IsFolder { get; set; }
        public string? ParentId { get; set; }
    }

    /// <summary>
    /// The tier enum name from ScoreTierHelper.FromScore is lowercased, giving the string form
    /// stored on summary rows.
    /// </summary>
    private static string GetTierLabel(int score)
    {
        return ScoreTierHelper.FromScore(score).ToString().ToLowerInvariant();
    }

    /// <summary>
    /// The five named dimensions sum to 1.00 (0.30 + 0.25 + 0.20 + 0.15 + 0.10), and any other name
    /// gets 0.20.
    /// </summary>
    private static double GetDimensionWeight(string dimension)
    {
        return dimension switch
        {
            "Duplicates" => 0.30,
            "Metadata" => 0.25,
            "Freshness" => 0.20,
            "Naming" => 0.15,
            "Index Noise" => 0.10,
            _ => 0.20
        };
    }

}
