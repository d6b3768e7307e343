/*
 * Persists cost-analysis data in SQLite through Dapper: per-scope assumptions, analysis runs, and
 * the ranked opportunities of each run. Every scope lookup matches ScopeType as its int value and
 * ScopeId with null written as an empty string, so null and "" address the same rows. Writes go
 * through the factory's ExecuteWrite, while reads open their own connection. SaveAnalysisRun
 * returns the new run Id, which SaveOpportunities and GetOpportunitiesForRun take as runId.
 * GetLatestRun and GetRuns only see runs that have a CompletedAtUtc.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Cost;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Data-access layer for the CostAnalysis / CostOpportunity / CostAssumptions
/// tables. Scope-aware reads; missing assumptions fall back to defaults.
/// </summary>
public sealed class CostAnalysisRepository : ICostAnalysisRepository
{
    private readonly DbConnectionFactory _db;
    /// <summary>
    /// Optional. When null, the warning for unreadable price JSON is silently skipped.
    /// </summary>
    private readonly ILogger<CostAnalysisRepository>? _logger;

    public CostAnalysisRepository(DbConnectionFactory db, ILogger<CostAnalysisRepository>? logger = null)
    {
        _db     = db;
        _logger = logger;
    }

    // ── Assumptions ──────────────────────────────────────────────────────────

    public CostAssumptions GetAssumptions(CostScope scope)
    {
        // The scalar columns and the price JSON are read by two queries on this same connection.
        using var conn = _db.Open();

        // ModifiedAt is aliased to UpdatedAtUtc so Dapper can map it onto the model property by
        // name.
        const string sql = @"
            SELECT ScopeType, ScopeId, CurrencyCode,
                   StorageCostPerGbYear, DefaultAnnualSeatPrice,
                   StaleContentThresholdDays, DormantLicenseThresholdDays,
                   AbandonedSiteThresholdDays, VersionBloatThresholdBytes,
                   ModifiedAt AS UpdatedAtUtc
              FROM CostAssumptions
             WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId;";

        // ScopeId null becomes "" here, matching how UpsertAssumptions stores it; otherwise a
        // null-scoped row would never be found.
        var assumptions = conn.QueryFirstOrDefault<CostAssumptions>(sql, new
        {
            ScopeType = (int)scope.ScopeType,
            ScopeId   = scope.ScopeId ?? ""
        });

        // With no stored row, the defaults for the scope are returned and the JSON query is
        // skipped.
        if (assumptions == null)
            return CostAssumptions.Default(scope);

        // Populate SkuAnnualPrices from the separate JSON column.
        var json = conn.ExecuteScalar<string?>(
            "SELECT SkuAnnualPricesJson FROM CostAssumptions WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId;",
            new { ScopeType = (int)scope.ScopeType, ScopeId = scope.ScopeId ?? "" });

        // Null or whitespace JSON leaves SkuAnnualPrices untouched.
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // A JSON literal null deserializes to null and is replaced with an empty map.
                // {"X": 12.5} yields one entry, X → 12.5.
                assumptions.SkuAnnualPrices = JsonSerializer.Deserialize<Dictionary<string, double>>(json)
                                              ?? new Dictionary<string, double>();
            }
            catch (JsonException ex)
            {
                // Malformed JSON only drops the price map; the rest of the assumptions are still
                // returned.
                _logger?.LogWarning(ex, "Bad SkuAnnualPricesJson - ignoring");
            }
        }

        return assumptions;
    }

    /// <summary>
    /// Insert-or-update keyed on the (ScopeType, ScopeId) conflict target. CreatedAt is set only on
    /// first insert because the update clause never touches it, while ModifiedAt is refreshed on
    /// every call. datetime('now') stores SQLite's UTC "YYYY-MM-DD HH:MM:SS" text.
    /// </summary>
    public void UpsertAssumptions(CostAssumptions a, string? userId = null)
    {
        _db.ExecuteWrite(conn =>
        {
            const string sql = @"
            INSERT INTO CostAssumptions (
                ScopeType, ScopeId, CurrencyCode,
                StorageCostPerGbYear, DefaultAnnualSeatPrice, SkuAnnualPricesJson,
                StaleContentThresholdDays, DormantLicenseThresholdDays,
                AbandonedSiteThresholdDays, VersionBloatThresholdBytes,
                UpdatedByUserId, CreatedAt, ModifiedAt)
            VALUES (
                @ScopeType, @ScopeId, @CurrencyCode,
                @StorageCostPerGbYear, @DefaultAnnualSeatPrice, @SkuAnnualPricesJson,
                @StaleContentThresholdDays, @DormantLicenseThresholdDays,
                @AbandonedSiteThresholdDays, @VersionBloatThresholdBytes,
                @UserId, datetime('now'), datetime('now'))
            ON CONFLICT(ScopeType, ScopeId) DO UPDATE SET
                CurrencyCode = excluded.CurrencyCode,
                StorageCostPerGbYear = excluded.StorageCostPerGbYear,
                DefaultAnnualSeatPrice = excluded.DefaultAnnualSeatPrice,
                SkuAnnualPricesJson = excluded.SkuAnnualPricesJson,
                StaleContentThresholdDays = excluded.StaleContentThresholdDays,
                DormantLicenseThresholdDays = excluded.DormantLicenseThresholdDays,
                AbandonedSiteThresholdDays = excluded.AbandonedSiteThresholdDays,
                VersionBloatThresholdBytes = excluded.VersionBloatThresholdBytes,
                UpdatedByUserId = excluded.UpdatedByUserId,
                ModifiedAt = datetime('now');";

        // An empty price map is written as NULL rather than "{}", which GetAssumptions reads as
        // "no prices". A null userId also overwrites UpdatedByUserId with NULL on update, since
        // excluded carries the new value.
        return conn.Execute(sql, new
        {
            ScopeType                  = (int)a.ScopeType,
            ScopeId                    = a.ScopeId ?? "",
            a.CurrencyCode,
            a.StorageCostPerGbYear,
            a.DefaultAnnualSeatPrice,
            SkuAnnualPricesJson        = a.SkuAnnualPrices.Count > 0
                                            ? JsonSerializer.Serialize(a.SkuAnnualPrices)
                                            : null,
            a.StaleContentThresholdDays,
            a.DormantLicenseThresholdDays,
            a.AbandonedSiteThresholdDays,
            a.VersionBloatThresholdBytes,
            UserId                     = userId
        });
        });
    }

    // ── Analysis Runs ────────────────────────────────────────────────────────

    public long SaveAnalysisRun(CostAnalysisRun run)
    {
        // The Id comes from last_insert_rowid in the same command. Null start or completion times
        // are stored as NULL, and a NULL CompletedAtUtc keeps the run out of GetLatestRun and
        // GetRuns.
        return _db.ExecuteWrite(conn =>
        {
        const string sql = @"
            INSERT INTO CostAnalysisRun (
                ScopeType, ScopeId, JobId, SourceScanId, AssumptionsVersion,
                Status, StartedAtUtc, CompletedAtUtc, IncludedOpportunityCount,
                TotalPotentialAnnualSavings, TotalVerifiedSavingsYtd,
                TotalReclaimableBytes, ErrorMessage)
            VALUES (
                @ScopeType, @ScopeId, @JobId, @SourceScanId, @AssumptionsVersion,
                @Status, @StartedAtUtc, @CompletedAtUtc, @IncludedOpportunityCount,
                @TotalPotentialAnnualSavings, @TotalVerifiedSavingsYtd,
                @TotalReclaimableBytes, @ErrorMessage);
            SELECT last_insert_rowid();";

            return conn.ExecuteScalar<long>(sql, new
            {
                ScopeType                    = (int)run.ScopeType,
                ScopeId                      = run.ScopeId ?? "",
                run.JobId,
                run.SourceScanId,
                run.AssumptionsVersion,
                Status                       = (int)run.Status,
                StartedAtUtc                 = run.StartedAtUtc?.ToString("o"),
                CompletedAtUtc               = run.CompletedAtUtc?.ToString("o"),
                run.IncludedOpportunityCount,
                run.TotalPotentialAnnualSavings,
                run.TotalVerifiedSavingsYtd,
                run.TotalReclaimableBytes,
                run.ErrorMessage
            });
        });
    }

    public CostAnalysisRun? GetLatestRun(CostScope scope)
    {
        // Returns null when the scope has no completed run. "Latest" is decided by sorting the
        // CompletedAtUtc text descending.
        using var conn = _db.Open();

        const string sql = @"
            SELECT Id, ScopeType, ScopeId, JobId, SourceScanId, AssumptionsVersion,
                   Status, StartedAtUtc, CompletedAtUtc, IncludedOpportunityCount,
                   TotalPotentialAnnualSavings, TotalVerifiedSavingsYtd,
                   TotalReclaimableBytes, ErrorMessage
              FROM CostAnalysisRun
             WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId
               AND CompletedAtUtc IS NOT NULL
             ORDER BY CompletedAtUtc DESC
             LIMIT 1;";

        return conn.QueryFirstOrDefault<CostAnalysisRun>(sql, new
        {
            ScopeType = (int)scope.ScopeType,
            ScopeId   = scope.ScopeId ?? ""
        });
    }

    public IReadOnlyList<CostAnalysisRun> GetRuns(CostScope scope, DateTime sinceUtc)
    {
        using var conn = _db.Open();

        // Completion times are compared as text against sinceUtc in "o" format. The bound is
        // inclusive (>=), and results come oldest first.
        const string sql = @"
            SELECT Id, ScopeType, ScopeId, JobId, SourceScanId, AssumptionsVersion,
                   Status, StartedAtUtc, CompletedAtUtc, IncludedOpportunityCount,
                   TotalPotentialAnnualSavings, TotalVerifiedSavingsYtd,
                   TotalReclaimableBytes, ErrorMessage
              FROM CostAnalysisRun
             WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId
               AND CompletedAtUtc IS NOT NULL AND CompletedAtUtc >= @Since
             ORDER BY CompletedAtUtc ASC;";

        return conn.Query<CostAnalysisRun>(sql, new
        {
            ScopeType = (int)scope.ScopeType,
            ScopeId   = scope.ScopeId ?? "",
            Since     = sinceUtc.ToString("o")
        }).ToList();
    }

    // ── Opportunities ────────────────────────────────────────────────────────

    public void SaveOpportunities(long runId, IReadOnlyList<CostOpportunityDto> opportunities)
    {
        // Replaces the whole opportunity set of runId: the delete and every insert share one
        // transaction. An exception before Commit disposes the transaction uncommitted, which
        // rolls back the delete too, so the old rows survive. An empty list just clears the run's
        // rows.
        _db.ExecuteWrite(conn =>
        {
        using var txn = conn.BeginTransaction();

        // Each command must be given txn, because Microsoft.Data.Sqlite refuses to execute a
        // command without it while the connection has a pending transaction.
        conn.Execute("DELETE FROM CostOpportunity WHERE CostAnalysisRunId = @RunId;",
                     new { RunId = runId }, txn);

        const string sql = @"
            INSERT INTO CostOpportunity (
                CostAnalysisRunId, Rank, OpportunityType, Category,
                Title, Description,
                ReclaimableBytes, ReclaimableSeats, AffectedUserCount,
                AffectedSiteCount, AffectedItemCount,
                ImpactLevel, EffortLevel, ReliabilityLevel,
                Status, CapabilityGate, IncludedInRollup,
                CalculationNotes)
            VALUES (
                @RunId, @Rank, @OpportunityType, @Category,
                @Title, @Description,
                @ReclaimableBytes, @ReclaimableSeats, @AffectedUserCount,
                @AffectedSiteCount, @AffectedItemCount,
                @ImpactLevel, @EffortLevel, @ReliabilityLevel,
                @Status, @CapabilityGate, @IncludedInRollup,
                @CalculationNotes);";

        foreach (var o in opportunities)
        {
            // Description and CalculationNotes are written as NULL and AffectedItemCount as 0. A
            // null AffectedSiteCount is stored as 0, which GetOpportunitiesForRun turns back into
            // null. Enums go in as ints and IncludedInRollup as 1 or 0.
            conn.Execute(sql, new
            {
                RunId               = runId,
                o.Rank,
                OpportunityType     = (int)o.OpportunityType,
                Category            = (int)o.Category,
                o.Title,
                Description         = (string?)null,
                o.ReclaimableBytes,
                o.ReclaimableSeats,
                o.AffectedUserCount,
                AffectedSiteCount   = o.AffectedSiteCount.GetValueOrDefault(),
                AffectedItemCount   = 0,
                ImpactLevel         = (int)o.ImpactLevel,
                EffortLevel         = (int)o.EffortLevel,
                ReliabilityLevel    = (int)o.ReliabilityLevel,
                Status              = (int)o.Status,
                CapabilityGate      = (int)o.CapabilityGate,
                IncludedInRollup    = o.IncludedInRollup ? 1 : 0,
                CalculationNotes    = (string?)null
            }, txn);
        }

            // Nothing persists until this commit.
            txn.Commit();
        });
    }

    public IReadOnlyList<CostOpportunityDto> GetOpportunitiesForRun(long runId)
    {
        using var conn = _db.Open();

        const string sql = @"
            SELECT Id, Rank, OpportunityType, Category,
                   Title, ReclaimableBytes, ReclaimableSeats, AffectedUserCount,
                   AffectedSiteCount, ImpactLevel, EffortLevel,
                   ReliabilityLevel, Status, CapabilityGate, IncludedInRollup
              FROM CostOpportunity
             WHERE CostAnalysisRunId = @RunId
             ORDER BY Rank ASC;";

        // Rows come back ordered by Rank ascending.
        var rows = conn.Query<OpportunityRow>(sql, new { RunId = runId }).ToList();

        // The display strings are left empty here. An AffectedSiteCount of 0 or less maps to null,
        // so a saved 0 and a saved null read back the same. Each stored int is cast back to its
        // enum, and any non-zero IncludedInRollup means true.
        return rows.Select(r => new CostOpportunityDto
        {
            Id                 = r.Id,
            Rank               = r.Rank,
            OpportunityType    = (CostOpportunityType)r.OpportunityType,
            Category           = (CostCategory)r.Category,
            Title              = r.Title,
            ReclaimableDisplay = "",
            AffectedDisplay    = "",
            ReclaimableBytes   = r.ReclaimableBytes,
            ReclaimableSeats   = r.ReclaimableSeats,
            AffectedUserCount  = r.AffectedUserCount,
            AffectedSiteCount  = r.AffectedSiteCount > 0 ? (int?)r.AffectedSiteCount : null,
            ImpactLevel        = (CostImpactLevel)r.ImpactLevel,
            EffortLevel        = (CostEffortLevel)r.EffortLevel,
            ReliabilityLevel   = (CostReliabilityLevel)r.ReliabilityLevel,
            Status             = (CostOpportunityStatus)r.Status,
            CapabilityGate     = (CostCapabilityGate)r.CapabilityGate,
            IncludedInRollup   = r.IncludedInRollup != 0
        }).ToList();
    }

    /// <summary>
    /// Uses int columns matching the SELECT list so Dapper maps by name before the enum and bool
    /// conversions above.
    /// </summary>
    private sealed class OpportunityRow
    {
        public long   Id                { get; set; }
        public int    Rank              { get; set; }
        public int    OpportunityType   { get; set; }
        public int    Category          { get; set; }
        public string Title             { get; set; } = "";
        public long   ReclaimableBytes  { get; set; }
        public int    ReclaimableSeats  { get; set; }
        public int    AffectedUserCount { get; set; }
        public int    AffectedSiteCount { get; set; }
        public int    ImpactLevel       { get; set; }
        public int    EffortLevel       { get; set; }
        public int    ReliabilityLevel  { get; set; }
        public int    Status            { get; set; }
        public int    CapabilityGate    { get; set; }
        public int    IncludedInRollup  { get; set; }
    }
}
