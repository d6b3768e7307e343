using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenneRia.Common.Models.Accessibility;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Protect;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Services.Services.Protect
{
    /// <summary>
    /// The concrete Protect analysis service.
    ///
    ///   • <see cref="AnalyzeDrive"/> (CALSARO-290) — the single per-drive
    ///     entry point: group the drive's persisted grants by item, build the
    ///     immutable <see cref="EvaluationContext"/>, run the shared rule
    ///     engine, RECONCILE findings (insert/update via the (ItemId, RuleId)
    ///     dedup key — never duplicate on rescan), and upsert the per-scan-job
    ///     exposure snapshot aggregates.
    ///   • <see cref="GetOverviewAsync"/> (CALSARO-291) — the STALE-ON-READ
    ///     Protect overview: aggregate total + drive-weighted Protection
    ///     Score entirely from the most recent per-drive exposure snapshot
    ///     (ProtectionScorer weighs exposed surface across drives), with
    ///     previous-scan deltas, the score over time built from EVERY
    ///     distinct stored snapshot instant, and risky sites ranked
    ///     by Protection Score.
    ///
    /// The remaining methods (<see cref="GetFindingsAsync"/>,
    /// <see cref="TransitionFindingAsync"/>, …) read and record findings,
    /// stale shares, exception rules and audit events through the
    /// repositories.
    /// </summary>
    public sealed class ExposureAnalysisService : IExposureAnalysisService
    {
        // Mirrors ExposureRuleEngine's PROTECT-LINK-STALE rule (CALSARO-287
        // bar: > 1 year considered). Private to this class so the Protection
        // Score Stale Share signal and the stale-share tab read ONE
        // consistent threshold.
        private const int StaleShareThresholdDays = 365;

        private readonly IPermissionGrantRepository _grants;
        private readonly IExposureFindingRepository _findings;
        private readonly IAnalyticsAggregatesRepository _aggregates;
        private readonly ISiteRepository _sites;
        private readonly IExceptionRuleRepository _exceptionRules;
        private readonly ILogger<ExposureAnalysisService>? _logger;

        // The snapshot metrics the Protection Score series is replayed from.
        private static readonly AnalyticsMetric[] ScoreSignalMetrics =
        {
            AnalyticsMetric.TotalItemCount,
            AnalyticsMetric.ExposedItemCount,
            AnalyticsMetric.AnyoneLinkCount,
            AnalyticsMetric.OrgLinkCount,
            AnalyticsMetric.StaleShareCount,
        };

        // One stateless engine instance with the default rule set.
        private readonly ExposureRuleEngine _engine = new ExposureRuleEngine();

        public ExposureAnalysisService(IPermissionGrantRepository grants,
                                       IExposureFindingRepository findings,
                                       IAnalyticsAggregatesRepository aggregates,
                                       ISiteRepository sites,
                                       IExceptionRuleRepository exceptionRules,
                                       ILogger<ExposureAnalysisService>? logger = null)
        {
            _grants = grants;
            _findings = findings;
            _aggregates = aggregates;
            _sites = sites;
            _exceptionRules = exceptionRules;
            _logger = logger;
        }

        // ---- CALSARO-290: per-drive analysis + reconcile ------------------

        /// <summary>
        /// Analyze ONE drive's persisted permission grants: evaluate the
        /// rules per item, reconcile findings (CALSARO-285 dedup key), and
        /// snapshot the drive's exposure aggregates. Idempotent — rescanning
        /// the same drive never duplicates a finding.
        /// </summary>
        /// <param name="driveId">The drive the grants were persisted for (grant.RowKey).</param>
        /// <param name="siteId">The snapshot's site id (grant SubscopeId).</param>
        /// <param name="scanJobId">The real scan job — pinned onto every finding as firstSeenScanJobId.</param>
        /// <param name="scannedAtUtc">Canonical UTC scan-completion instant (grant ScannedAtUtc / jobs LastRunAt).</param>
        public void AnalyzeDrive(string driveId, string siteId, string scanJobId,
                                 DateTime scannedAtUtc)
        {
            // CALSARO-507: this service NEVER calls across the Graph gate —
            // it reads only what the drive scan already persisted
            // (PermissionGrantRepository) and derives everything from that.
            // Exposure analysis is gate-free by this architecture, so it stays
            // fully available through a Graph outage.
            var grants = _grants.QueryByDrive(driveId);

            // SpecifyKind relabels the value as UTC without converting it, so a local-kind input
            // keeps its clock digits and is read as UTC.
            var detectedAt = new DateTimeOffset(
                DateTime.SpecifyKind(scannedAtUtc, DateTimeKind.Utc));
            // A scan job id that does not parse as a Guid gets a fresh random Guid, so findings
            // from two such calls for the same drive carry different scan job ids.
            Guid realScanJobId = Guid.TryParse(scanJobId, out Guid parsedScanJobId)
                ? parsedScanJobId
                : Guid.NewGuid();

            // Group the drive's grants by item and evaluate per item.
            var findingsFound = new List<ExposureFinding>();
            // Grants are grouped per item so each rule sees all grants of one item together; a
            // drive with no grants yields no findings but still writes a snapshot.
            foreach (var byItem in grants.GroupBy(g => g.ItemId))
            {
                var ctx = new EvaluationContext(
                    ScanRunId: realScanJobId,
                    ObservedAt: detectedAt,
                    SiteId: siteId,
                    DriveId: driveId,
                    ItemId: byItem.Key);
                // Each item gets its own context carrying the same scan job and detection instant.
                findingsFound.AddRange(_engine.Evaluate(ctx, byItem.ToList()));
            }

            // Reconcile: insert new, update recurring (dedup on ItemId+RuleId
            // INSIDE the repository — rescans never duplicate).
            ExposureReconcileResult recon = _findings.ReconcileForDrive(
                driveId, realScanJobId, detectedAt, findingsFound);

            // Snapshot the drive's exposure aggregates.
            // Best-effort: a snapshot failure must NOT turn a successful
            // analysis into a failure — findings are already persisted;
            // snapshots are trend history. Logged so an empty trend is
            // diagnosable.
            try
            {
                // Shares first seen at or before this cutoff count as stale; a scan at 2024-06-01
                // gives a cutoff of 2023-06-02, 365 days earlier.
                var staleThreshold = detectedAt.AddDays(-StaleShareThresholdDays);
                // Counted after the reconcile above, so the stale total reflects the findings this
                // scan just inserted or updated.
                int staleActive = _findings.CountActiveStaleByDrive(driveId, staleThreshold);

                var aggRows = AnalyticsAggregateBuilder.BuildExposureAggregates(
                    driveId: driveId,
                    scanJobId: scanJobId,
                    scannedAtUtc: scannedAtUtc,
                    findings: findingsFound,
                    staleShareCount: staleActive);

                // Delta fields: current minus prior value for the same
                // metric/scope (null if none).
                foreach (var row in aggRows)
                {
                    // The prior value is looked up strictly by metric, group and reference id
                    // before this scan instant; a first scan gets null, not zero, so the overview
                    // can tell "no history" from "no change".
                    var prior = _aggregates.GetPriorValue(
                        row.Metric, row.GroupType, row.GroupByReferenceId, scannedAtUtc);
                    // With a prior of 12 and a current value of 9 the delta is -3.
                    row.DeltaFromPriorValue = prior is null
                        ? (double?)null
                        : row.AggregateValue - prior.Value;
                }

                _aggregates.UpsertBatch(aggRows);
                _logger?.LogInformation(
                    "Exposure analysis for drive {Drive}: {Findings} findings (+{Ins} ~{Upd} stale {Stale}), {Rows} aggregate rows",
                    driveId, findingsFound.Count, recon.Inserted, recon.Updated,
                    recon.Staled, aggRows.Count);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger?.LogWarning(ex,
                    "Exposure aggregate write failed for drive {Drive} — findings persisted", driveId);
            }
        }

        /// <summary>
        /// Remediated, Dismissed and Acknowledged findings are excluded; every other status,
        /// including any added later, counts as active.
        /// </summary>
        private static bool IsActive(FindingStatus s)
            => s is not (FindingStatus.Remediated or FindingStatus.Dismissed or FindingStatus.Acknowledged);

        // ---- CALSARO-291: stale-on-read Protect overview -----------------

        /// <summary>
        /// assembleOverview — STALE-ON-READ (reads the stored per-drive
        /// snapshots; the overview never writes), TENANT-WIDE, empty-safe at
        /// every level. Current signals come from the MOST RECENT per-drive
        /// snapshot; deltas compare the previous scan run; the score-over-time
        /// line replays the stored history per drive so it reflects EVERY
        /// distinct scan instant.
        /// </summary>
        public Task<ProtectOverviewDto> GetOverviewAsync(CancellationToken ct = default)
        {
            var findings = _findings.Query();
            var active = findings
                .Where(f => IsActive(f.Status))
                .ToList();

            // Library-scope snapshot roll-ups in one read.
            var libRows = _aggregates.GetLatestSnapshot()
                .Where(r => r.GroupType == AnalyticsGroupType.Library)
                .ToList();

            // Sums the metric across every library-scope row of the latest snapshot; a metric with
            // no rows sums to 0.
            double roll(AnalyticsMetric m)
                => libRows.Where(r => r.Metric == m).Sum(r => r.AggregateValue);
            // Returns null when no row carries the metric, and treats a row with a null delta as
            // 0; two drives with deltas +2 and null give +2.
            double? rollDelta(AnalyticsMetric m)
            {
                var g = libRows.Where(r => r.Metric == m).ToList();
                return g.Any() ? g.Sum(r => r.DeltaFromPriorValue ?? 0) : (double?)null;
            }

            // Snapshot values are stored as doubles and truncated toward zero here before scoring.
            long total = (long)roll(AnalyticsMetric.TotalItemCount);
            long exposed = (long)roll(AnalyticsMetric.ExposedItemCount);
            long anyone = (long)roll(AnalyticsMetric.AnyoneLinkCount);
            long org = (long)roll(AnalyticsMetric.OrgLinkCount);
            long stale = (long)roll(AnalyticsMetric.StaleShareCount);

            var scoring = ProtectionScorer.Score(new ProtectionSignals(
                totalItems: total,
                exposedItems: exposed,
                anyoneLinks: anyone,
                orgLinks: org,
                staleShares: stale));

            // Risky sites — ranked by Protection Score over the drive-weighted
            // signals, top 6. Drive aggregates carry no name, so they join the
            // site catalog for the display name (an empty catalog → empty list).
            var (riskySites, sitesScanned) = BuildRiskySites(libRows, active);

            // Finding counts come from the live findings store, while the Snapshot fields and the
            // score come from stored aggregates, so the two groups can differ until the next scan
            // writes a snapshot.
            var dto = new ProtectOverviewDto
            {
                // === findings truth (CALSARO-285) ===
                ActiveFindings = active.Count,
                TotalFindings = findings.Count,
                ExposedItemCount = active
                    .Where(f => !string.IsNullOrEmpty(f.ItemId))
                    .Select(f => f.ItemId).Distinct().Count(),
                AnyoneLinkCount = active.Count(f => f.RuleId == "PROTECT-LINK-ANYONE"),
                OrgLinkCount = active.Count(f => f.RuleId == "PROTECT-LINK-ORG"),
                AvgExposureScore = active.Count > 0 ? active.Average(f => f.Score) : 0,
                CriticalCount = active.Count(f => f.Severity == FindingSeverity.Critical),
                HighCount = active.Count(f => f.Severity == FindingSeverity.High),
                MediumCount = active.Count(f => f.Severity == FindingSeverity.Medium),
                LowCount = active.Count(f => f.Severity == FindingSeverity.Low),
                InformationalCount = active.Count(f => f.Severity == FindingSeverity.Informational),
                LastObservedAt = findings.Count > 0
                    ? findings.Max(f => f.LastObservedAt)
                    : (DateTimeOffset?)null,

                // === snapshot truth (ProtectionScorer inputs) ===
                SnapshotExposedItemCount = exposed,
                SnapshotExposedItemDelta = rollDelta(AnalyticsMetric.ExposedItemCount),
                SnapshotAnyoneLinkCount = anyone,
                SnapshotOrgLinkCount = org,

                // === derived (recomputable, never persisted) ===
                ProtectionScore = scoring.Score,
                ProtectionBand = scoring.Band,
                TopIssues = scoring.Penalties,
                ScoreOverTime = BuildScoreOverTime(),
                StaleShareCount = (int)stale,

                SnapshotStaleShareDelta = rollDelta(AnalyticsMetric.StaleShareCount),
                SnapshotAnyoneLinkDelta = rollDelta(AnalyticsMetric.AnyoneLinkCount),

                TopRiskySites = riskySites,
                SitesScanned = sitesScanned,
                SitesTotal = _sites.GetTotalSiteCount()
            };
            // Everything above runs synchronously; the token is not observed.
            return Task.FromResult(dto);
        }

        // Replay the stored snapshot history into a drive-weighted Protection
        // Score series — one point per DISTINCT stored snapshot instant,
        // carry-forward across instants a drive wasn't written at (the drive's
        // then-current state stands until its next write).
        // Every stored instant gets a point even when its drive had NONE of
        // that metric (an all-zero score — a real clean-tenant data point,
        // not a missing one). The latest instant lands in the overview
        // snapshot, so the last point agrees with ProtectionScore.
        private IReadOnlyList<ProtectionScorePoint> BuildScoreOverTime()
        {
            // One tenant-wide series read per score metric, five reads in all.
            var series = ScoreSignalMetrics.ToDictionary(
                m => m, m => _aggregates.GetTenantMetricSeries(m));

            // An empty item-count series yields an empty line rather than a single zero point; the
            // other metrics are not checked here.
            if (series[AnalyticsMetric.TotalItemCount].Count == 0)
                return Array.Empty<ProtectionScorePoint>();

            // Every distinct stored snapshot instant, ascending (UTC — the
            // store keeps a canonical UTC scan_date).
            var instants = series.Values
                .SelectMany(s => s.Select(r => r.Date))
                .Distinct()
                .OrderBy(t => t)
                .ToList();

            // Replay cursors: metric → series index; latest value per drive.
            var cursor = ScoreSignalMetrics.ToDictionary(m => m, _ => 0);
            // Keyed per metric so each metric keeps its own carry-forward state.
            var latestByDrive = ScoreSignalMetrics.ToDictionary(
                m => m, _ => new Dictionary<string, double>());

            var points = new List<ProtectionScorePoint>(instants.Count);
            foreach (var t in instants)
            {
                // Fold in each drive's rows stored at this instant.
                long Roll(AnalyticsMetric m)
                {
                    var s = series[m];
                    var drives = latestByDrive[m];
                    // Advances this metric's cursor over every stored row at or before the current
                    // instant, so each row is folded in exactly once across the whole replay; this
                    // relies on each metric series being ordered by ScanDateUtc ascending, because
                    // an out-of-order row would be skipped until a later instant passed it.
                    while (cursor[m] < s.Count && s[cursor[m]].Date <= t)
                    {
                        // A later row for the same key overwrites the earlier one, which is what
                        // carries a drive's last value forward: with rows A=10 at t1 and B=5 at
                        // t2, the point at t2 sums 10 + 5 = 15, not 5.
                        drives[s[cursor[m]].RefId] = s[cursor[m]].Value; // snapshots tile
                        cursor[m]++;
                    }
                    // Sums every key seen so far, including keys with no row at this instant, so a
                    // quiet drive keeps contributing its last value.
                    return (long)drives.Values.Sum();
                }

                var scoring = ProtectionScorer.Score(new ProtectionSignals(
                    totalItems: Roll(AnalyticsMetric.TotalItemCount),
                    exposedItems: Roll(AnalyticsMetric.ExposedItemCount),
                    anyoneLinks: Roll(AnalyticsMetric.AnyoneLinkCount),
                    orgLinks: Roll(AnalyticsMetric.OrgLinkCount),
                    staleShares: Roll(AnalyticsMetric.StaleShareCount)));

                // The stored instant is taken as UTC and given a zero offset, matching the
                // canonical UTC scan date.
                points.Add(new ProtectionScorePoint(
                    new DateTimeOffset(DateTime.SpecifyKind(t, DateTimeKind.Utc), TimeSpan.Zero),
                    scoring.Score));
            }
            return points;
        }

        // Per-drive snapshot signals folded into one risky-site penalty group.
        private struct SiteSignals
        {
            public string Name;
            public double Total, Exposed, Anyone, Org, Stale;
        }

        private (IReadOnlyList<RiskySiteRow> Sites, int Scanned) BuildRiskySites(
            IReadOnlyList<AnalyticsAggregateRow> libRows,
            IReadOnlyList<ExposureFinding> active)
        {
            // Drive ids need the managed names; the site catalog is the join.
            var driveIds = libRows.Select(r => r.GroupByReferenceId)
                                  .Where(d => !string.IsNullOrEmpty(d))
                                  .Distinct()
                                  .ToList();
            // No drive references means no catalog lookup and zero sites scanned.
            if (driveIds.Count == 0)
                return (Array.Empty<RiskySiteRow>(), 0);

            var sitesByDrive = _sites.GetSitesByDriveIds(driveIds);

            // Fold per-drive snapshot metrics into one group per real site
            // (several drives can share a display name).
            var perSite = new Dictionary<string, SiteSignals>();
            foreach (var r in libRows)
            {
                // Rows for drives the site catalog does not know are dropped, so their signals
                // count in the overview score but never in any site row.
                if (!sitesByDrive.TryGetValue(r.GroupByReferenceId, out var site)) continue;
                // Several drives of one site fold into a single group keyed by SiteId, and the
                // display name is taken from whichever row came last.
                perSite.TryGetValue(site.SiteId, out var acc);
                acc.Name = site.SiteName;
                switch (r.Metric)
                {
                    case AnalyticsMetric.TotalItemCount: acc.Total += r.AggregateValue; break;
                    case AnalyticsMetric.ExposedItemCount: acc.Exposed += r.AggregateValue; break;
                    case AnalyticsMetric.AnyoneLinkCount: acc.Anyone += r.AggregateValue; break;
                    case AnalyticsMetric.OrgLinkCount: acc.Org += r.AggregateValue; break;
                    case AnalyticsMetric.StaleShareCount: acc.Stale += r.AggregateValue; break;
                }
                // Writes the modified copy back; without this the increments above would be lost.
                perSite[site.SiteId] = acc;
            }

            // Findings without a SiteId are left out of per-site counts.
            var findingsBySite = active
                .Where(f => !string.IsNullOrEmpty(f.SiteId))
                .GroupBy(f => f.SiteId)
                .ToDictionary(g => g.Key, g => g.Count());

            // Score per site through ProtectionScorer — identical clamp/band/
            // penalty semantics as the overview score — ranked worst-first,
            // top 6.
            var ranked = perSite
                .Select(kv =>
                {
                    var s = ProtectionScorer.Score(new ProtectionSignals(
                        (long)kv.Value.Total, (long)kv.Value.Exposed,
                        (long)kv.Value.Anyone, (long)kv.Value.Org,
                        (long)kv.Value.Stale));
                    findingsBySite.TryGetValue(kv.Key, out int activeCount);
                    // Takes the first penalty as the worst, which relies on the scorer returning
                    // penalties ordered worst-first.
                    string? worst = s.Penalties.Count > 0 ? s.Penalties[0].Category : null;
                    return new RiskySiteRow(
                        SiteId: kv.Key,
                        SiteName: kv.Value.Name,
                        Score: s.Score,
                        Band: s.Band,
                        ExposedItems: (int)kv.Value.Exposed,
                        AnyoneLinks: (int)kv.Value.Anyone,
                        ActiveFindings: activeCount,
                        TopIssue: worst);
                })
                .OrderBy(r => r.Score)              // lower = worse
                .ThenByDescending(r => r.ExposedItems)
                .Take(6)
                .ToList();

            // The count is of sites matched in the catalog, not of drive ids.
            return (ranked, perSite.Count);
        }

        // ---- findings, stale shares, exceptions, audit ---------------------

        /// <summary>
        /// getFindings — Exposure findings table: free-text search across the
        /// finding's title / rule / site / item (case-insensitive), with the
        /// status / severity / site filters pushed to the repository.
        /// </summary>
        public Task<IReadOnlyList<ExposureFinding>> GetFindingsAsync(
            ProtectFindingQuery query, CancellationToken ct = default)
        {
            // A null query is rejected up front rather than failing inside the repository call.
            ArgumentNullException.ThrowIfNull(query);

            return Task.FromResult(ApplySearch(
                _findings.Query(query.Status, query.Severity, query.SiteId), query.Search));
        }

        // Free-text search shared by the findings table and the export.
        private static IReadOnlyList<ExposureFinding> ApplySearch(
            IReadOnlyList<ExposureFinding> findings, string? search)
        {
            // A null, empty or whitespace search returns the repository result unchanged.
            if (string.IsNullOrWhiteSpace(search))
                return findings;

            // Trimmed so leading or trailing spaces in the search box do not block a match; null
            // fields never match.
            string s = search.Trim();
            bool Match(string? v)
                => v is not null && v.Contains(s, StringComparison.OrdinalIgnoreCase);
            return findings
                .Where(f => Match(f.Title) || Match(f.RuleId)
                         || Match(f.SiteId) || Match(f.ItemId))
                .ToList();
        }

        /// <summary>getFindingById — the full finding, or null if it doesn't exist.</summary>
        public Task<ExposureFinding?> GetFindingByIdAsync(Guid id, CancellationToken ct = default)
        {
            return Task.FromResult(_findings.GetById(id));
        }

        /// <summary>
        /// getStaleShares — Stale Shares analysis tab: the active Anyone/Org
        /// link findings bucketed by age (first seen) and scope tier, with
        /// batch-action-ready cleanup groups.
        ///
        /// SensitiveStale/ExternalStale are null-masked: there is no canonical
        /// sensitivity signal yet — honest nulls over a misleading 0.
        /// </summary>
        public Task<ProtectStaleSharesDto> GetStaleSharesAsync(CancellationToken ct = default)
        {
            // One clock read for the whole call, so buckets, batches and totals all use the same
            // age.
            var now = DateTimeOffset.UtcNow;

            // Only active Anyone and Org link findings are included, whatever their age, so
            // TotalStale counts every such share and not only ones past the threshold.
            var shares = _findings.Query()
                .Where(f => IsActive(f.Status)
                            && (f.RuleId == "PROTECT-LINK-ANYONE" || f.RuleId == "PROTECT-LINK-ORG"))
                .ToList();

            static string ScopeOf(ExposureFinding f)
                => f.RuleId == "PROTECT-LINK-ANYONE" ? "Anyone" : "Org-wide";

            static int SiteCount(IEnumerable<ExposureFinding> fs)
                => fs.Where(f => !string.IsNullOrEmpty(f.SiteId))
                     .Select(f => f.SiteId).Distinct().Count();

            // Age buckets (index = bucket id): 0-90d · 91-365d · 1-2y · 2y+.
            var buckets = new[] { "0-90d", "91-365d", "1-2y", "2y+" };
            // Age is measured from first observation: 90 days exactly is bucket 0, 365 days is
            // bucket 1, 730 days is bucket 2, anything longer is bucket 3.
            int AgeBucket(ExposureFinding f)
            {
                double d = (now - f.FirstObservedAt).TotalDays;
                return d <= 90 ? 0 : d <= 365 ? 1 : d <= 730 ? 2 : 3;
            }

            // Groups are sorted by label, so "Anyone" comes before "Org-wide"; a scope with no
            // shares has no row.
            var byScope = shares
                .GroupBy(ScopeOf)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var counts = new long[buckets.Length];
                    foreach (var f in g) counts[AgeBucket(f)]++;
                    return new StaleScopeRow(g.Key, counts);
                })
                .ToList();

            // Every bucket gets a row even when empty, with an average score of 0.
            var byAge = Enumerable.Range(0, buckets.Length)
                .Select(i =>
                {
                    var inBucket = shares.Where(f => AgeBucket(f) == i).ToList();
                    return new StaleAgeBucket(buckets[i], inBucket.Count,
                        inBucket.Count > 0 ? inBucket.Average(f => f.Score) : 0);
                })
                .ToList();

            var batches = new List<StaleBatch>();
            // Strictly over 365 days, matching the stale threshold used by the snapshot count; a
            // share aged exactly 365 days is not batched.
            var anyoneOld = shares
                .Where(f => f.RuleId == "PROTECT-LINK-ANYONE"
                            && (now - f.FirstObservedAt).TotalDays > StaleShareThresholdDays)
                .ToList();
            // A batch appears only when it has at least one finding.
            if (anyoneOld.Count > 0)
                batches.Add(new StaleBatch("Old anonymous links > 365 days",
                    "Public links open to anyone", anyoneOld.Count,
                    SiteCount(anyoneOld), "High"));
            var orgOld = shares
                .Where(f => f.RuleId == "PROTECT-LINK-ORG"
                            && (now - f.FirstObservedAt).TotalDays > StaleShareThresholdDays)
                .ToList();
            if (orgOld.Count > 0)
                batches.Add(new StaleBatch("Org-wide links > 1 year",
                    "Tenant-wide access no longer needed", orgOld.Count,
                    SiteCount(orgOld), "Medium"));

            // OverOneYear and OverTwoYears use strict greater-than, so their counts match the
            // batch cutoffs and not the age-bucket edges.
            return Task.FromResult(new ProtectStaleSharesDto
            {
                TotalStale = shares.Count,
                OverOneYear = shares.Count(f => (now - f.FirstObservedAt).TotalDays > StaleShareThresholdDays),
                OverTwoYears = shares.Count(f => (now - f.FirstObservedAt).TotalDays > 730),
                SafeCleanupCandidates = shares.Count(f => f.RemediationSupport == RemediationSupport.SupportedForGuidedRemediation),
                SensitiveStale = null, // no canonical sensitivity signal yet
                ExternalStale = null,
                AgeBuckets = buckets,
                AgingByScope = byScope,
                CleanupByAge = byAge,
                Batches = batches,
                Candidates = shares
                    .OrderByDescending(f => (now - f.FirstObservedAt).TotalDays)
                    .ToList()
            });
        }

        /// <summary>
        /// getExceptionRules — Protection exceptions tab: the durable rule
        /// data from the exception rule repository.
        /// </summary>
        public Task<IReadOnlyList<ExceptionRule>> GetExceptionRulesAsync(CancellationToken ct = default)
        {
            return Task.FromResult<IReadOnlyList<ExceptionRule>>(_exceptionRules.GetAll());
        }

        /// <summary>
        /// transitionFinding — record the analyst's status transition for the
        /// finding as an audit event (CALSARO-435), with the optional note
        /// and actor.
        /// </summary>
        public Task<FindingAuditEvent> TransitionFindingAsync(
            Guid id, FindingStatus newStatus, string? note = null,
            string? actor = null, CancellationToken ct = default)
        {
            // The status goes in through the audit call; the null owner and false flag mark that
            // the owner is not being set.
            return Task.FromResult(_findings.RecordAudit(
                id, FindingAuditEventType.StatusTransition, newStatus, null, false,
                note, actor, DateTimeOffset.UtcNow));
        }

        /// <summary>
        /// assignOwner — CALSARO-435: set the finding's owner and record an
        /// OwnerAssigned audit event.
        /// </summary>
        public Task<FindingAuditEvent> AssignOwnerAsync(
            Guid id, string? owner, string? actor = null, CancellationToken ct = default)
            => Task.FromResult(_findings.RecordAudit(
                id, FindingAuditEventType.OwnerAssigned, null, owner, true,
                null, actor, DateTimeOffset.UtcNow));

        /// <summary>
        /// getAuditEvents — CALSARO-435: the finding's audit trail.
        /// </summary>
        public Task<IReadOnlyList<FindingAuditEvent>> GetAuditEventsAsync(
            Guid id, CancellationToken ct = default)
            => Task.FromResult(_findings.GetAuditEvents(id));

        /// <summary>
        /// exportFindings — the findings table as CSV / JSON. Applies the same
        /// search as GetFindingsAsync so the export matches the table's filter
        /// state.
        /// </summary>
        public Task<string> ExportFindingsAsync(
            ProtectExportFormat format, ProtectFindingQuery query,
            CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(query);
            // Same repository filters and the same search as GetFindingsAsync, so the export holds
            // exactly the rows the table shows.
            var findings = ApplySearch(
                _findings.Query(query.Status, query.Severity, query.SiteId), query.Search);
            return Task.FromResult(ProtectFindingExporter.Export(findings, format));
        }
    }
}
