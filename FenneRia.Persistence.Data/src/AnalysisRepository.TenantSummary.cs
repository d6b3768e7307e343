/*
 * Builds the tenant-wide readiness dashboard from the SQLite store for a caller limited to a set
 * of site ids. GetTenantSummary first resolves the in-scope libraries to drive ids, then turns
 * that list into one parameterized drive filter shared by every score, scan and analytics query.
 * Latest and previous scores per drive are grouped by site and averaged with item-count weights
 * into per-site rows. Those rows are then averaged without weights into tenant scores, ranked
 * dimension issues and a daily score history. A second pass over the same rows adds storage,
 * stale-content and inactivity figures from GetDriveAnalytics, and everything is returned as one
 * TenantSummaryData.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

public partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// Every query below is limited to libraries whose SiteId is in the list, except the Sites
    /// table read, which lists all known sites and marks those outside the list with HasAccess
    /// false.
    /// </summary>
    public TenantSummaryData GetTenantSummary(List<string> allowedSiteIds)
    {
        // The connection is disposed when the method returns, including the early return for an
        // empty scope.
        using var conn = _db.Open();

        // A caller with no sites gets a summary with no sites, scores or history.
        if (allowedSiteIds.Count == 0)
            return new TenantSummaryData();

        // WP4: Build WHERE clause for site-scoped access
        var scopeFilter = "";
        var siteFilterParams = new DynamicParameters();
        if (allowedSiteIds.Count > 0)
        {
            // One named parameter per site id, so for two sites the clause reads AND lib.SiteId IN
            // (@sid0,@sid1) with the values bound, not spliced into the SQL; every query using
            // scopeFilter must alias Libraries as lib.
            var siteParams = allowedSiteIds.Select((_, i) => $"@sid{i}").ToArray();
            scopeFilter = $"AND lib.SiteId IN ({string.Join(',', siteParams)})";
            for (int i = 0; i < allowedSiteIds.Count; i++)
                siteFilterParams.Add($"sid{i}", allowedSiteIds[i]);
        }

        // WP19: Use Libraries.SiteId directly instead of DriveSites mapping
        var driveSiteRows = conn.Query<(string DriveId, string SiteId, string SiteName, string LibraryName)>(
            $@"SELECT lib.DriveId, lib.SiteId, COALESCE(s.SiteName, '') AS SiteName, lib.LibraryName
               FROM Libraries lib
               LEFT JOIN Sites s ON s.SiteId = lib.SiteId
               WHERE 1=1 {scopeFilter}", siteFilterParams).ToDictionary(r => r.DriveId, r => (r.SiteId, r.SiteName, r.LibraryName));

        // Keys are unique because ToDictionary throws on a repeated DriveId; drives with no score
        // rows stay in this map and still feed the storage pass further down.
        var driveIds = driveSiteRows.Keys.ToList();

        // Build drive filter for score/scan queries
        var driveFilter = "";
        var driveFilterParams = new DynamicParameters();
        if (driveIds.Count > 0)
        {
            // Same scheme as the site filter, with did0, did1 and so on; the text starts with
            // WHERE because later queries append AND IsComplete = 1 directly after it.
            var scopeParams = driveIds.Select((_, i) => $"@did{i}").ToArray();
            var paramList = string.Join(',', scopeParams);
            driveFilter = $"WHERE DriveId IN ({paramList})";
            for (int i = 0; i < driveIds.Count; i++)
                driveFilterParams.Add($"did{i}", driveIds[i]);
        }
        else
        {
            // With no drives in scope, a clause that matches nothing keeps the shared queries
            // valid SQL while they return no rows.
            driveFilter = "WHERE 1=0";
        }

        // Get latest scores per drive with dimensions
        var allScores = conn.Query<(string DriveId, string ScoredAt, int Composite, int DupScore, int MetaScore, int FreshScore, int NameScore, int NoiseScore)>(
            $@"SELECT rs.DriveId, rs.ScoredAt, rs.Composite, rs.DuplicateScore, rs.MetadataScore, rs.FreshnessScore, rs.NamingScore, rs.NoiseScore
               FROM ReadinessScores rs
               INNER JOIN (SELECT DriveId, MAX(ScoredAt) as MaxScoredAt FROM ReadinessScores {driveFilter} GROUP BY DriveId) latest
                   ON rs.DriveId = latest.DriveId AND rs.ScoredAt = latest.MaxScoredAt", driveFilterParams).ToList();

        // Get second-most-recent per drive for per-site PreviousScore
        var secondScores = conn.Query<(string DriveId, int Composite)>(
            $@"SELECT DriveId, Composite FROM (
                SELECT DriveId, Composite, ROW_NUMBER() OVER (PARTITION BY DriveId ORDER BY ScoredAt DESC) as rn
                FROM ReadinessScores {driveFilter}
            ) WHERE rn = 2", driveFilterParams).ToDictionary(r => r.DriveId, r => r.Composite);

        // Get item counts from completed scans (only include completed scans)
        var itemCounts = conn.Query<(string DriveId, int ItemCount)>(
            $@"SELECT DriveId, COALESCE(SUM(ItemCount), 0) as ItemCount FROM IndexedScopes {driveFilter} AND IsComplete = 1 GROUP BY DriveId", driveFilterParams).ToDictionary(r => r.DriveId, r => r.ItemCount);

        // Get last indexed date per drive (only completed scans)
        var lastIndexed = conn.Query<(string DriveId, string IndexedAt)>(
            $@"SELECT DriveId, MAX(IndexedAt) as IndexedAt FROM IndexedScopes {driveFilter} AND IsComplete = 1 GROUP BY DriveId", driveFilterParams).ToDictionary(r => r.DriveId, r => r.IndexedAt);

        // Per-drive analytics keyed by DriveId and read through the same drive filter; it supplies
        // sync state here and storage and file figures later.
        var driveAnalytics = GetDriveAnalytics(conn, driveFilter, driveFilterParams);

        // Group scored drives by site
        var siteDriveMap = new Dictionary<string, List<(string driveId, string libraryName, int composite, int? prevComposite, int itemCount, int dupScore, int metaScore, int freshScore, int nameScore, int noiseScore, DateTime? indexedAt, IndexSyncState indexSyncState)>>();
        // Each row is the latest score of one drive; a drive id with no library row in scope is
        // skipped.
        foreach (var score in allScores)
        {
            if (!driveSiteRows.TryGetValue(score.DriveId, out var driveInfo))
                continue;

            itemCounts.TryGetValue(score.DriveId, out var itemCount);
            // A drive with no completed scan items counts as weight 1, so it still takes part in
            // the weighted averages and a site's total weight is never zero.
            if (itemCount == 0)
                itemCount = 1;

            // TryGetValue leaves prevComposite at 0 when there is no second score, so the tuple
            // below checks ContainsKey to store null instead of a false 0.
            secondScores.TryGetValue(score.DriveId, out var prevComposite);
            lastIndexed.TryGetValue(score.DriveId, out var indexedAtText);

            DateTime? indexedAt = null;
            // RoundtripKind keeps the kind given by a stored UTC or offset marker.
            if (!string.IsNullOrEmpty(indexedAtText))
                indexedAt = DateTime.Parse(indexedAtText, null, DateTimeStyles.RoundtripKind);

            driveAnalytics.TryGetValue(score.DriveId, out var analytics);
            // A drive without analytics gets the default IndexSyncState value.
            var syncState = analytics?.IndexSyncState ?? default;

            if (!siteDriveMap.ContainsKey(driveInfo.SiteId))
                siteDriveMap[driveInfo.SiteId] = new();

            siteDriveMap[driveInfo.SiteId].Add((
                score.DriveId,
                driveInfo.LibraryName,
                score.Composite,
                secondScores.ContainsKey(score.DriveId) ? prevComposite : null,
                itemCount,
                score.DupScore,
                score.MetaScore,
                score.FreshScore,
                score.NameScore,
                score.NoiseScore,
                indexedAt,
                syncState));
        }

        var sites = new List<SiteSummaryRowData>();
        // Case-insensitive, so an allowed id differing only in case from a stored SiteId still
        // counts as accessible.
        var accessibleSiteIds = new HashSet<string>(allowedSiteIds, StringComparer.OrdinalIgnoreCase);

        // WP19: Get all known sites
        var allSites = conn.Query<(string SiteId, string SiteName)>(
            "SELECT SiteId, SiteName FROM Sites").ToDictionary(r => r.SiteId, r => r.SiteName);
        
        // Add any sites from Libraries that might not be in Sites table
        var driveSites = conn.Query<(string SiteId, string SiteName)>(
            $@"SELECT DISTINCT lib.SiteId, COALESCE(s.SiteName, '') AS SiteName
               FROM Libraries lib
               LEFT JOIN Sites s ON s.SiteId = lib.SiteId
               WHERE 1=1 {scopeFilter}", siteFilterParams);
        
        // In-scope library sites missing from the Sites table are added with the joined name,
        // which COALESCE makes empty rather than null.
        foreach (var ds in driveSites)
        {
            if (!allSites.ContainsKey(ds.SiteId))
                allSites[ds.SiteId] = ds.SiteName;
        }

        // Build site-level aggregates — include ALL sites (scanned and unscanned)
        foreach (var (siteId, displayName) in allSites)
        {
            var hasAccess = accessibleSiteIds.Contains(siteId);

            // Drives belonging to this site
            siteDriveMap.TryGetValue(siteId, out var siteDrives);

            // Sites with no scored drive, including sites known only from the Sites table, get a
            // row with a null Score and count as unscanned later.
            if (siteDrives is null || siteDrives.Count == 0)
            {
                // WP19: Site has no scanned drives — show as unscanned.
                sites.Add(new SiteSummaryRowData
                {
                    SiteId = siteId,
                    DisplayName = displayName,
                    HasAccess = hasAccess
                });
                continue;
            }

            var totalItems = siteDrives.Sum(d => d.itemCount);
            // Item-weighted mean: drives at 80 over 300 items and 50 over 100 items give (24000 +
            // 5000) / 400 = 72.5, and Math.Round's default round-half-to-even makes it 72; the
            // five dimension averages use the same weights.
            var avgComposite = (int)Math.Round(siteDrives.Sum(d => d.composite * (double)d.itemCount) / totalItems);
            var avgDup = (int)Math.Round(siteDrives.Sum(d => d.dupScore * (double)d.itemCount) / totalItems);
            var avgMeta = (int)Math.Round(siteDrives.Sum(d => d.metaScore * (double)d.itemCount) / totalItems);
            var avgFresh = (int)Math.Round(siteDrives.Sum(d => d.freshScore * (double)d.itemCount) / totalItems);
            var avgName = (int)Math.Round(siteDrives.Sum(d => d.nameScore * (double)d.itemCount) / totalItems);
            var avgNoise = (int)Math.Round(siteDrives.Sum(d => d.noiseScore * (double)d.itemCount) / totalItems);

            // Previous score: weighted average of per-drive previous scores
            var prevWithData = siteDrives.Where(d => d.prevComposite.HasValue).ToList();
            int? avgPrevComposite = null;
            // Only drives with a previous score contribute, weighted by their own item counts, so
            // a site whose drives each have a single score keeps a null PreviousScore.
            if (prevWithData.Count > 0)
            {
                var prevItems = prevWithData.Sum(d => d.itemCount);
                avgPrevComposite = (int)Math.Round(prevWithData.Sum(d => d.prevComposite!.Value * (double)d.itemCount) / prevItems);
            }

            // DefaultIfEmpty yields DateTime's default when no drive has an index date, which
            // becomes null when the row is built.
            var lastScanned = siteDrives.Where(d => d.indexedAt.HasValue).Select(d => d.indexedAt!.Value).DefaultIfEmpty(default).Max();
            // One drive needing a full resync marks the whole site stale.
            var siteIsStale = siteDrives.Any(d => d.indexSyncState == IndexSyncState.ResyncRequired);

            // Site-level top issue: pick the lowest dimension score
            var topCategory = new[]
            {
                ("Duplicates", avgDup),
                ("Metadata", avgMeta),
                ("Freshness", avgFresh),
                ("Naming", avgName),
                ("Index Noise", avgNoise)
            }.OrderBy(d => d.Item2).First();

            // TopIssueCategory is the lowest site dimension; OrderBy is stable, so on a tie the
            // earlier array entry wins, Duplicates before Metadata and so on.
            sites.Add(new SiteSummaryRowData
            {
                SiteId = siteId,
                DisplayName = displayName,
                Score = avgComposite,
                PreviousScore = avgPrevComposite,
                Tier = GetTierLabel(avgComposite),
                TopIssueCategory = topCategory.Item1,
                TopIssueScore = topCategory.Item2,
                LastScanned = lastScanned == default ? null : lastScanned,
                IsStale = siteIsStale,
                DuplicateScore = avgDup,
                MetadataScore = avgMeta,
                FreshnessScore = avgFresh,
                NamingScore = avgName,
                NoiseScore = avgNoise,
                HasAccess = hasAccess
            });
        }

        // Aggregate tenant stats from scanned sites only
        var scannedSites = sites.Where(s => s.Score.HasValue).ToList();
        int? overallScore = null;
        int? previousOverallScore = null;
        DimensionScoresData? overallDims = null;

        if (scannedSites.Count > 0)
        {
            // Tenant scores are plain means over scanned sites, not weighted by items: sites at 72
            // and 90 give 81.
            overallScore = (int)Math.Round(scannedSites.Average(s => s.Score!.Value));

            // WP19: Average of previous scores (only sites that had previous data)
            var sitesWithPrev = scannedSites.Where(s => s.PreviousScore.HasValue).ToList();
            // The previous score is averaged only over sites that have one, so it can rest on
            // fewer sites than the current score.
            if (sitesWithPrev.Count > 0)
                previousOverallScore = (int)Math.Round(sitesWithPrev.Average(s => s.PreviousScore!.Value));

            overallDims = new DimensionScoresData
            {
                DuplicateScore = (int)Math.Round(scannedSites.Average(s => s.DuplicateScore)),
                MetadataScore = (int)Math.Round(scannedSites.Average(s => s.MetadataScore)),
                FreshnessScore = (int)Math.Round(scannedSites.Average(s => s.FreshnessScore)),
                NamingScore = (int)Math.Round(scannedSites.Average(s => s.NamingScore)),
                NoiseScore = (int)Math.Round(scannedSites.Average(s => s.NoiseScore))
            };
        }

        // Top issues — point gain based on dimension weights
        var topIssues = new List<TopIssueData>();
        if (overallDims is not null)
        {
            var issues = new[]
            {
                ("Duplicates", overallDims.DuplicateScore, "groups"),
                ("Metadata", overallDims.MetadataScore, "fill rate"),
                ("Freshness", overallDims.FreshnessScore, "files"),
                ("Naming", overallDims.NamingScore, "files"),
                ("Index Noise", overallDims.NoiseScore, "items")
            };

            // Issues are listed from weakest to strongest dimension, and all five appear, even one
            // at 100.
            foreach (var (category, score, unit) in issues.OrderBy(i => i.Item2))
            {
                // Point gain = what fixing this to 100 would add to composite
                var weight = GetDimensionWeight(category);
                // Gain is the distance to 100 times the weight from GetDimensionWeight; with a
                // weight of 0.25, a score of 40 gives 60 × 0.25 = 15 points. Max keeps it from
                // going below zero.
                var gain = Math.Max(0, (int)Math.Round((100 - score) * weight));

                // Severity bands are below 40 critical, 40 to 59 warning and 60 or more info,
                // stored as the lower-case enum name.
                topIssues.Add(new TopIssueData
                {
                    Category = category,
                    Score = score,
                    Severity = (score < 40 ? IssueSeverity.Critical : score < 60 ? IssueSeverity.Warning : IssueSeverity.Info).ToString().ToLowerInvariant(),
                    Unit = unit,
                    PotentialPointGain = gain
                });
            }
        }

        // Score history (deduplicated: one bar per day, averaged across drives)
        var history = conn.Query<(string ScoredAt, int Composite)>(
            $@"SELECT MIN(ScoredAt) as ScoredAt, AVG(Composite) as Composite FROM (
                SELECT rs.ScoredAt, rs.Composite
                FROM ReadinessScores rs
                INNER JOIN (
                    SELECT DISTINCT DriveId, DATE(ScoredAt) as ScanDate, MAX(ScoredAt) as MaxScoredAt
                    FROM ReadinessScores {driveFilter} GROUP BY DriveId, DATE(ScoredAt)
                ) latest ON rs.DriveId = latest.DriveId AND rs.ScoredAt = latest.MaxScoredAt
            ) GROUP BY DATE(ScoredAt) ORDER BY DATE(ScoredAt) DESC LIMIT 10", driveFilterParams)
            .Select(r => new ScoreHistoryPointData { ScanDate = DateTime.Parse(r.ScoredAt, null, DateTimeStyles.RoundtripKind), Score = r.Composite }).Reverse().ToList();

        // Last scan
        DateTime? lastScanCompleted = null;
        // Latest completed index time across drives; it stays null when no drive in scope has a
        // completed scope.
        if (lastIndexed.Count > 0)
        {
            lastScanCompleted = lastIndexed.Values.Where(d => !string.IsNullOrEmpty(d)).Select(d => DateTime.Parse(d!)).DefaultIfEmpty(default).Max();
        }

        // Current scan status
        var currentScanStatus = conn.QueryFirstOrDefault<int?>(
            $@"SELECT j.Status FROM Jobs j
               LEFT JOIN Libraries lib ON lib.DriveId = j.DriveId
               WHERE j.Status IN ({(int)JobStatus.Running}, {(int)JobStatus.Queued}, {(int)JobStatus.Paused})
                 AND j.JobType = {(int)IndexJobType.FullScan} {scopeFilter} LIMIT 1",
            siteFilterParams);

        // WP8: Storage, stale content and inactivity per site
        var inactiveCutoff = DateTime.UtcNow.AddDays(-180);
        long totalStorageBytes = 0;
        long reclaimableBytes = 0;
        long totalFileCount = 0;
        long totalStaleFileCount = 0;
        var inactiveSiteCount = 0;
        // This pass covers every site row, scanned or not, and all in-scope drives of each site,
        // including drives never scored; sites with no libraries end with zero totals.
        foreach (var site in sites)
        {
            long siteBytes = 0;
            long siteReclaimable = 0;
            long siteFileCount = 0;
            long siteStaleFileCount = 0;
            DateTime? siteLastActivity = null;
            var siteHasResyncRequired = false;

            // Each site walks the whole drive map, so the cost grows with sites times drives.
            foreach (var driveId in driveSiteRows.Where(kvp => kvp.Value.SiteId == site.SiteId).Select(kvp => kvp.Key).ToList())
            {
                if (!driveAnalytics.TryGetValue(driveId, out var driveStats))
                    continue;

                // Quota usage stands in when a drive has no summed file sizes, and the drive's
                // item count stands in for a zero file count.
                siteBytes += driveStats.FileSizeSum > 0 ? driveStats.FileSizeSum : driveStats.QuotaUsedBytes;
                siteFileCount += driveStats.FileCount > 0 ? driveStats.FileCount : driveStats.ItemCount;
                siteStaleFileCount += driveStats.FileStaleCount2y;
                siteReclaimable += driveStats.FileDuplicateReclaimableBytes;
                siteHasResyncRequired |= driveStats.IndexSyncState == IndexSyncState.ResyncRequired;

                // Last file activity is preferred, with the drive's last-modified time as
                // fallback; the site keeps the latest value across its drives.
                var inactivityAnchor = !string.IsNullOrEmpty(driveStats.FileLastActivityDate)
                    ? driveStats.FileLastActivityDate
                    : driveStats.DriveLastModifiedDateTime;
                if (!string.IsNullOrEmpty(inactivityAnchor))
                {
                    var parsedActivity = DateTime.Parse(inactivityAnchor, null, DateTimeStyles.RoundtripKind);
                    if (!siteLastActivity.HasValue || parsedActivity > siteLastActivity.Value)
                        siteLastActivity = parsedActivity;
                }
            }

            site.TotalBytes = siteBytes;
            site.ReclaimableBytes = siteReclaimable;
            site.FileCount = siteFileCount;
            // Rounded to one decimal place: 250 stale files of 1000 gives 25.0; a site with no
            // files reports 0.
            site.StaleContentPct = siteFileCount > 0 ? Math.Round(siteStaleFileCount / (double)siteFileCount * 100, 1) : 0;
            site.LastActivity = siteLastActivity;
            // OR keeps a stale flag already set from scored drives and adds unscored drives that
            // need a resync.
            site.IsStale |= siteHasResyncRequired;
            // A site is inactive only when it has an activity date more than 180 days before the
            // current UTC time; a site with no date is never inactive.
            site.IsInactive = siteLastActivity.HasValue && siteLastActivity.Value < inactiveCutoff;

            if (site.IsInactive)
                inactiveSiteCount++;

            totalStorageBytes += siteBytes;
            reclaimableBytes += siteReclaimable;
            totalFileCount += siteFileCount;
            totalStaleFileCount += siteStaleFileCount;
        }

        var isStale = sites.Any(s => s.IsStale);
        var staleContentPct = totalFileCount > 0 ? Math.Round(totalStaleFileCount / (double)totalFileCount * 100, 1) : 0;

        // Coverage — % of sites with at least one successful scan
        var sitesWithScans = sites.Count(s => s.Score.HasValue);
        // Coverage divides scored sites by all listed sites, including those outside the caller's
        // access: 3 scored of 8 gives 37.5.
        var coveragePct = allSites.Count > 0 ? Math.Round(sitesWithScans / (double)allSites.Count * 100, 1) : 0;

        // Annotate TopIssues with affectedFileCount (files impacted by each issue)
        var totalDuplicateFileCount = driveAnalytics.Values.Sum(v => v.FileDuplicateFileCount);
        foreach (var issue in topIssues)
        {
            // Metadata and Naming have no matching file count and get 0; Index Noise adds the
            // stale and duplicate counts.
            issue.AffectedFileCount = issue.Category switch
            {
                "Duplicates" => totalDuplicateFileCount,
                "Freshness" => totalStaleFileCount,
                "Index Noise" => totalStaleFileCount + totalDuplicateFileCount,
                _ => 0L
            };
        }

        // Copilot impact estimate based on current findings
        var topThreeIssues = topIssues
            .OrderByDescending(i => i.PotentialPointGain)
            .Take(3)
            .ToList();

        // The estimate uses the three issues with the largest gain; OrderByDescending is stable,
        // so ties keep the weakest-first order. HasActionableIssues is false when none of the
        // three gains anything.
        var copilotImpact = new CopilotImpactData
        {
            EstimatedPointGain = topThreeIssues.Sum(i => i.PotentialPointGain),
            EstimatedFilesRemoved = topThreeIssues.Sum(i => i.AffectedFileCount),
            HasActionableIssues = topThreeIssues.Any(i => i.PotentialPointGain > 0)
        };

        // CurrentScanStatus is the JobStatus name of the first running, queued or paused full scan
        // in scope, or "none"; Sites sorts by ascending score, with unscanned rows last because a
        // null score sorts as int.MaxValue.
        return new TenantSummaryData
        {
            OverallScore = overallScore,
            PreviousScore = previousOverallScore,
            Tier = overallScore.HasValue ? GetTierLabel(overallScore.Value) : null,
            LastScanCompleted = lastScanCompleted,
            IsStale = isStale,
            CurrentScanStatus = currentScanStatus.HasValue ? ((JobStatus)currentScanStatus.Value).ToString() : "none",
            Dimensions = overallDims,
            TopIssues = topIssues,
            ScoreHistory = history,
            TotalSiteCount = allSites.Count,     // All sites
            ScannedSiteCount = scannedSites.Count, // Sites with scores
            Sites = sites.OrderBy(s => s.Score ?? int.MaxValue).ToList(), // Unscanned sites sort to bottom
            TotalStorageBytes = totalStorageBytes,
            ReclaimableBytes = reclaimableBytes,
            TotalFileCount = totalFileCount,
            StaleContentPct = staleContentPct,
            CoveragePct = coveragePct,
            CopilotImpact = copilotImpact,
            InactiveSiteCount = inactiveSiteCount
        };
    }
}
