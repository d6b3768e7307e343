using System.Globalization;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Repository for analysis data: file inventory, reports, and metadata records.
/// </summary>
public partial class AnalysisRepository : IAnalysisRepository
{
    // ── Cached recycle bin size (DriveAnalytics is a valid 24-hour cache) ───

    /// <summary>
    /// Returns the QuotaDeletedBytes from the most recent DriveAnalytics row for the
    /// given drive if that row is newer than <paramref name="maxAge"/>, otherwise null.
    /// </summary>
    public long? GetCachedRecycleBinSize(string driveId, TimeSpan maxAge)
    {
        using var conn = _db.Open();
        var row = conn.QueryFirstOrDefault<(string? ComputedAt, long? QuotaDeletedBytes)>(
            "SELECT ComputedAt, QuotaDeletedBytes FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
            new { DriveId = driveId });
        // With a value-tuple result, QueryFirstOrDefault returns a default tuple when no row
        // exists, so a null ComputedAt means there is no row at all.
        if (string.IsNullOrEmpty(row.ComputedAt)) return null;
        if (!DateTime.TryParse(row.ComputedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var computedAt)) return null;
        // RoundtripKind keeps a trailing Z as UTC. A timestamp with no offset comes back as
        // Unspecified, and ToUniversalTime treats it as local time before the age comparison.
        if (DateTime.UtcNow - computedAt.ToUniversalTime() > maxAge) return null;
        // The "is not > 0" pattern rejects null, zero and negative values alike, so a cached zero
        // counts as "no cached size" and the caller has to compute the size fresh.
        if (row.QuotaDeletedBytes is not > 0) return null;
        return row.QuotaDeletedBytes.Value;
    }

    /// <summary>
    /// Returns the best available file count and used-bytes estimate for a drive used in export
    /// size estimation.
    ///
    /// Count preference order:
    ///   1. FileCount &gt; 0
    ///   2. ItemCount &gt; 0
    ///
    /// Size preference order:
    ///   1. FileSizeSum &gt; 0
    ///   2. QuotaUsedBytes &gt; 0
    ///
    /// Returns (null, null) when no usable row is found.
    /// </summary>
    public (int? FileCount, long? UsedBytes) GetExportEstimateData(string driveId)
    {
        using var conn = _db.Open();
        // If no row is found, every tuple field is default (0 or null), so both branches below
        // fall through and the result is (null, null).
        var row = conn.QueryFirstOrDefault<(long FileCount, long FileSizeSum, long? ItemCount, long? QuotaUsedBytes)>(
            "SELECT FileCount, FileSizeSum, ItemCount, QuotaUsedBytes FROM DriveAnalytics " +
            "WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
            new { DriveId = driveId });

        int?  count = null;
        long? bytes = null;

        // Counts are stored as long and clamped before the cast. For example, 3,000,000,000
        // becomes 2,147,483,647 rather than wrapping negative.
        if (row.FileCount > 0)
            count = (int)Math.Min(row.FileCount, int.MaxValue);
        else if (row.ItemCount.HasValue && row.ItemCount.Value > 0)
            count = (int)Math.Min(row.ItemCount.Value, int.MaxValue);

        // Size falls back independently of count, so the result can mix FileCount from this row
        // with QuotaUsedBytes from the same row.
        if (row.FileSizeSum > 0)
            bytes = row.FileSizeSum;
        else if (row.QuotaUsedBytes.HasValue && row.QuotaUsedBytes.Value > 0)
            bytes = row.QuotaUsedBytes.Value;

        return (count, bytes);
    }

    /// <summary>
    /// Returns the best available file count for a drive. Returns null when no usable
    /// estimate is found.
    ///
    /// Preference order (each tier skipped if its value is not positive):
    ///   1. FileCount  &gt; 0
    ///   2. ItemCount  &gt; 0
    /// </summary>
    public int? GetEstimatedItemCount(string driveId)
    {
        using var conn = _db.Open();
        // Unlike GetExportEstimateData, the WHERE filter skips rows whose counts are zero or null.
        // A newer row with no counts therefore falls back to an older row that has one.
        var row = conn.QueryFirstOrDefault<(long FileCount, long? ItemCount)>(
            """
            SELECT FileCount, ItemCount FROM DriveAnalytics
            WHERE DriveId = @DriveId AND (FileCount > 0 OR (ItemCount IS NOT NULL AND ItemCount > 0))
            ORDER BY ComputedAt DESC LIMIT 1
            """,
            new { DriveId = driveId });

        if (row.FileCount > 0)
            return (int)Math.Min(row.FileCount, int.MaxValue);
        if (row.ItemCount is > 0)
            return (int)Math.Min(row.ItemCount.Value, int.MaxValue);

        return null;
    }

    // ── One-shot readiness facts query ───────────────────────────────────────

    /// <summary>
    /// Runs all analytics sub-queries in a single call and returns aggregated
    /// facts for the migration-readiness evaluator.
    /// Each sub-query runs inside its own try/catch so a failing component
    /// can never abort the whole call — it returns a partial result instead.
    /// </summary>
    public ReadinessFacts GetReadinessFacts(string driveId, string? scopePath = null)
    {
        // Every field starts at its default, and a section that throws leaves its fields at those
        // defaults. A zero here can mean either "none found" or "sub-query failed".
        var facts = new ReadinessFacts();

        // ── Summary: FileCount ──────────────────────────────────────────────
        try
        {
            var (_, fileCount, _) = QuerySummary(driveId, scopePath);
            facts.FileCount = fileCount;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: summary sub-query failed (partial result)");
        }

        // ── Duplicates ──────────────────────────────────────────────────────
        try
        {
            var groups = QueryDuplicates(driveId, scopePath);
            facts.DupGroupCount  = groups.Count;
            facts.DupFileCount   = groups.Sum(g => g.Files.Count);
            // Only the extra copies count as reclaimable. A group of 3 files at 10 MB each yields
            // 10 × (3 − 1) = 20 MB. Max(0, …) keeps a group with no files from going negative.
            facts.ReclaimableBytes = groups.Sum(g => g.Size * Math.Max(0, g.Files.Count - 1));
            // The top groups are ranked by the same reclaimable-bytes value, so the first entry is
            // the group that frees the most space.
            facts.TopDupGroups   = groups
                .OrderByDescending(g => g.Size * Math.Max(0, g.Files.Count - 1))
                .Take(10)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: duplicates sub-query failed (partial result)");
        }

        // ── Metadata quality ────────────────────────────────────────────────
        try
        {
            var quality = QueryMetadataQuality(driveId, scopePath);
            if (quality is not null)
            {
                facts.MetaAvgFillRate     = quality.AverageFillRate;
                facts.MetaFieldCount      = quality.ColumnCount;
                facts.MetaCustomColumnCount = quality.CustomColumnCount;
                facts.MetaFieldRates      = quality.FieldRates ?? new();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: metadata-quality sub-query failed (partial result)");
        }

        // ── Stale content ───────────────────────────────────────────────────
        try
        {
            var stale = QueryStaleContent(driveId, scopePath);
            if (stale is not null)
            {
                facts.StaleCount     = stale.StaleFileCount;
                facts.StaleSize      = stale.StaleFileSize;
                // The list is capped at 20 entries, while StaleCount still reports the full total.
                facts.StalestFiles   = (stale.StalestFiles ?? new List<StaleFile>()).Take(20).ToList();
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: stale-content sub-query failed (partial result)");
        }

        // ── Naming issues ───────────────────────────────────────────────────
        try
        {
            var naming = QueryNamingIssues(driveId, scopePath);
            if (naming is not null)
            {
                facts.NamingIssueCount = naming.TotalIssueCount;
                facts.NamingCategories = naming.Categories ?? new();
                // The match is on the exact string "copy_of_prefix". If that category is missing,
                // the count is 0.
                facts.NamingCopyOfCount = facts.NamingCategories
                    .FirstOrDefault(c => c.IssueType == "copy_of_prefix")?.Count ?? 0;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: naming sub-query failed (partial result)");
        }

        // ── Empty folders ───────────────────────────────────────────────────
        try
        {
            var folders = QueryEmptyFolders(driveId, scopePath);
            facts.EmptyFolderCount = folders.Count;
            facts.EmptyFolders     = folders.Take(20).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: empty-folders sub-query failed (partial result)");
        }

        // ── Recycle bin count ───────────────────────────────────────────────
        try
        {
            // This section opens its own connection, so a failure here does not affect the earlier
            // sections.
            using var conn = _db.Open();
            // A missing row or a NULL column both become 0 here, whereas GetLatestRecycleBinCount
            // returns null in those cases.
            facts.RecycleBinCount = conn.QueryFirstOrDefault<int?>(
                "SELECT RecycleBinCount FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
                new { DriveId = driveId }) ?? 0;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetReadinessFacts: recycle-bin-count sub-query failed (partial result)");
        }

        return facts;
    }

    /// <summary>
    /// Returns only the RecycleBinCount from the most recent DriveAnalytics row
    /// for a drive without running any of the heavier sub-queries (summary, duplicates,
    /// metadata-quality, stale-content, naming, empty-folders).
    /// Returns null when the query fails.
    /// </summary>
    public int? GetLatestRecycleBinCount(string driveId)
    {
        try
        {
            using var conn = _db.Open();
            return conn.QueryFirstOrDefault<int?>(
                "SELECT RecycleBinCount FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
                new { DriveId = driveId });
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "GetLatestRecycleBinCount failed for {DriveId}", driveId);
            // Errors are logged and swallowed, so null covers both "no data" and "query failed".
            return null;
        }
    }

    // ── Analytics state queries ──────────────────────────────────────────────

    /// <summary>
    /// Returns true when the stored analytics row for this drive is absent or
    /// its ComputedAt timestamp is older than maxAge — a signal that a
    /// refresh is warranted.
    /// </summary>
    public bool NeedsMetadataRefresh(string driveId, TimeSpan maxAge)
    {
        using var conn = _db.Open();
        var raw = conn.QueryFirstOrDefault<string?>(
            "SELECT ComputedAt FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
            new { DriveId = driveId });

        // A missing or unparseable timestamp is treated as stale, so a corrupt value forces a
        // refresh instead of blocking one.
        if (string.IsNullOrEmpty(raw)) return true;
        if (!DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts))
            return true;

        return DateTime.UtcNow - ts.ToUniversalTime() > maxAge;
    }

    // ── Analytics cache queries ──────────────────────────────────────────────

    /// <summary>
    /// Returns the precomputed analytics row for each drive in bulk.
    /// Uses a caller-supplied SqliteConnection so the query can be wrapped in a custom
    /// transaction.
    /// Only the latest row per drive is returned (MAX(ComputedAt) grouping).
    /// </summary>
    public Dictionary<string, DriveAnalyticsRow> GetDriveAnalytics(
        SqliteConnection conn,
        string driveWhereClause,
        DynamicParameters driveFilterParams)
    {
        // driveWhereClause is inserted into the SQL text verbatim. It must be empty or a complete
        // WHERE clause whose parameters are all supplied in driveFilterParams. Matching on
        // MAX(ComputedAt) returns every row that shares that timestamp for a drive.
        var rows = conn.Query<DriveAnalyticsRow>(
            $"""
            SELECT da.* FROM DriveAnalytics da
            INNER JOIN (
                SELECT DriveId, MAX(ComputedAt) AS MaxComputedAt
                FROM DriveAnalytics {driveWhereClause}
                GROUP BY DriveId
            ) latest ON latest.DriveId = da.DriveId AND latest.MaxComputedAt = da.ComputedAt
            """, driveFilterParams);

        // If two rows for the same drive share the newest ComputedAt, ToDictionary throws on the
        // duplicate key.
        return rows.ToDictionary(r => r.DriveId);
    }

    /// <summary>
    /// Returns the most recent DriveAnalyticsRow for a drive, or null.
    /// </summary>
    public DriveAnalyticsRow? GetLatestAnalytics(string driveId)
    {
        using var conn = _db.Open();
        return conn.QueryFirstOrDefault<DriveAnalyticsRow>(
            "SELECT * FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT 1",
            new { DriveId = driveId });
    }

    /// <summary>
    /// Returns analytics history rows, most recent first, up to limit.
    /// </summary>
    public List<DriveAnalyticsRow> GetAnalyticsHistory(string driveId, int limit = 50)
    {
        using var conn = _db.Open();
        return conn.Query<DriveAnalyticsRow>(
            "SELECT * FROM DriveAnalytics WHERE DriveId = @DriveId ORDER BY ComputedAt DESC LIMIT @Limit",
            new { DriveId = driveId, Limit = limit }).ToList();
    }

    /// <summary>
    /// Deletes DriveAnalytics rows older than retentionDays, keeping the most
    /// recent row for every (DriveId) so the current-state queries still find data.
    /// </summary>
    public int PurgeOldAnalytics(int retentionDays = 365)
    {
        // The cutoff uses the round-trip "o" format because ComputedAt is compared as text.
        // Ordering is only correct when the stored values use the same sortable format.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("o");
        // The newest row per drive is never deleted, even when it is older than the cutoff. This
        // keeps the latest-row queries above returning data for drives that have gone unanalysed
        // for a long time.
        return _db.ExecuteWrite(conn =>
            conn.Execute("""
                DELETE FROM DriveAnalytics
                WHERE ComputedAt < @Cutoff
                  AND (DriveId, ComputedAt) NOT IN (
                      SELECT DriveId, MAX(ComputedAt) FROM DriveAnalytics GROUP BY DriveId
                  );
                """, new { Cutoff = cutoff }));
    }

}
