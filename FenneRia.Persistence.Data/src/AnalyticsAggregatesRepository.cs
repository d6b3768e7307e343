/*
 * Stores and reads scan-time analytics aggregates in a SQLite table through Dapper, keyed by
 * metric, group type and group reference, with drive and scan job stored alongside. UpsertBatch
 * writes rows inside one transaction, first clearing any row with the same scan job and key. The
 * read methods pick either every row in a time window or, for each group, the rows at its newest
 * scan timestamp. Most of them turn the raw columns into AnalyticsAggregateRow through MapRows.
 * Timestamps travel as round-trip "o" strings, so every time filter and MAX in the SQL compares
 * text. Each querying method opens and disposes its own connection, and the class holds no other
 * state.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Common.Models.Analytics;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Repository for AnalyticsAggregates persistence.
/// Upserts by unique key (ScanJobId + MetricRefId + GroupTypeRefId + GroupByReferenceId).
/// </summary>
public class AnalyticsAggregatesRepository : IAnalyticsAggregatesRepository
{
    /// <summary>
    /// The only state the class keeps; each method asks it for a fresh connection and disposes that
    /// connection before returning, so no connection stays open between calls.
    /// </summary>
    private readonly DbConnectionFactory _db;

    public AnalyticsAggregatesRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    /// <summary>
    /// Writes the whole batch as one transaction: if any statement throws, the transaction is
    /// disposed without Commit and none of the batch's deletes or inserts remain. An empty list
    /// returns before a connection is opened.
    /// </summary>
    public void UpsertBatch(IReadOnlyList<AnalyticsAggregateRow> rows)
    {
        if (rows.Count == 0) return;

        using var connection = _db.Open();
        using var tx = connection.BeginTransaction();

        // Computed once so every row in the batch gets the same CreatedAt and ModifiedAt text; the
        // "o" form of a UTC DateTime has fixed width and ends in Z, so such strings sort in time
        // order.
        var now = DateTime.UtcNow.ToString("o");

        // Rows are handled in list order, so two rows in one batch with the same scan job and key
        // leave only the later one, because its delete removes the row the earlier one just
        // inserted. Rows with a null or empty ScanJobId skip the delete and are always added as
        // new rows.
        foreach (var row in rows)
        {
            // Delete any existing aggregate for the same ScanJobId + (Metric, GroupType, GroupByRef)
            // so the latest snapshot always replaces earlier ones from the same scan.
            if (!string.IsNullOrEmpty(row.ScanJobId))
            {
                // The delete key does not include DriveId, so a row for the same scan job and key
                // is removed whatever drive it belongs to.
                connection.Execute(
                    """
                    DELETE FROM AnalyticsAggregates
                     WHERE ScanJobId = @ScanJobId
                       AND MetricRefId = @MetricRefId
                       AND GroupTypeRefId = @GroupTypeRefId
                       AND GroupByReferenceId = @GroupByReferenceId;
                    """,
                    new
                    {
                        ScanJobId = row.ScanJobId,
                        MetricRefId = (int)row.Metric,
                        GroupTypeRefId = (int)row.GroupType,
                        GroupByReferenceId = row.GroupByReferenceId
                    },
                    tx);
            }

            // Enums are stored as their integer values and ScannedAtUtc as round-trip text, the
            // forms that MapRows casts and parses back on read.
            connection.Execute(
                """
                INSERT INTO AnalyticsAggregates (
                    ScannedAtUtc, DriveId, ScanJobId,
                    MetricRefId, GroupTypeRefId, GroupByReferenceId,
                    AggregateTypeRefId, AggregateValue, DeltaFromPriorValue,
                    CreatedAt, ModifiedAt)
                VALUES (@ScannedAtUtc, @DriveId, @ScanJobId,
                        @MetricRefId, @GroupTypeRefId, @GroupByReferenceId,
                        @AggregateTypeRefId, @AggregateValue, @DeltaFromPriorValue,
                        @Now, @Now);
                """,
                new
                {
                    ScannedAtUtc = row.ScannedAtUtc.ToString("o"),
                    DriveId = row.DriveId,
                    ScanJobId = row.ScanJobId,
                    MetricRefId = (int)row.Metric,
                    GroupTypeRefId = (int)row.GroupType,
                    GroupByReferenceId = row.GroupByReferenceId,
                    AggregateTypeRefId = (int)row.AggregateType,
                    AggregateValue = row.AggregateValue,
                    DeltaFromPriorValue = row.DeltaFromPriorValue,
                    Now = now
                },
                tx);
        }

        // Nothing from the batch is kept until this Commit runs.
        tx.Commit();
    }

    /// <summary>
    /// For each metric, group type and group reference, the inner query finds the newest
    /// ScannedAtUtc among rows that pass the drive filter, and the join keeps the rows stamped with
    /// exactly that time. A null driveId makes both IS NULL tests true, so the newest time is taken
    /// across all drives. Example: ref X scanned by drive A at 10:00 and drive B at 11:00 gives
    /// only B's row when unfiltered, and A's 10:00 row when driveId is A.
    /// </summary>
    public List<AnalyticsAggregateRow> GetLatestSnapshot(string? driveId = null)
    {
        using var connection = _db.Open();
        const string sql = """
            SELECT a.ScannedAtUtc, a.DriveId, a.ScanJobId,
                   a.MetricRefId AS Metric,
                   a.GroupTypeRefId AS GroupType,
                   a.GroupByReferenceId,
                   a.AggregateTypeRefId AS AggregateType,
                   a.AggregateValue, a.DeltaFromPriorValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT MetricRefId, GroupTypeRefId, GroupByReferenceId,
                       MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE (@DriveId IS NULL OR DriveId = @DriveId)
                 GROUP BY MetricRefId, GroupTypeRefId, GroupByReferenceId
             ) latest
                ON latest.MetricRefId = a.MetricRefId
               AND latest.GroupTypeRefId = a.GroupTypeRefId
               AND latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE (@DriveId IS NULL OR a.DriveId = @DriveId);
            """;

        // Dapper maps columns to RawRow by name, which is why the SQL aliases the RefId columns to
        // Metric, GroupType and AggregateType.
        return MapRows(connection.Query<RawRow>(sql, new { DriveId = driveId }));
    }

    /// <summary>
    /// Ranks the groups of one metric and group type by their newest value. The inner query takes
    /// each group reference's newest scan time over all drives, the join keeps the rows at that
    /// time, and ORDER BY with LIMIT keeps the n largest. Example: refs X=40, Y=90, Z=15 at their
    /// newest scans with n=2 return Y, then X. An n of zero returns no rows, and SQLite treats a
    /// negative LIMIT as no limit.
    /// </summary>
    public List<AnalyticsAggregateRow> GetTopN(
        AnalyticsMetric metric,
        AnalyticsGroupType groupType,
        int n = 5)
    {
        using var connection = _db.Open();
        const string sql = """
            SELECT a.ScannedAtUtc, a.DriveId, a.ScanJobId,
                   a.MetricRefId AS Metric,
                   a.GroupTypeRefId AS GroupType,
                   a.GroupByReferenceId,
                   a.AggregateTypeRefId AS AggregateType,
                   a.AggregateValue, a.DeltaFromPriorValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT GroupByReferenceId, MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE MetricRefId = @MetricRefId
                   AND GroupTypeRefId = @GroupTypeRefId
                 GROUP BY GroupByReferenceId
             ) latest
                ON latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.MetricRefId = @MetricRefId
               AND a.GroupTypeRefId = @GroupTypeRefId
             ORDER BY a.AggregateValue DESC
             LIMIT @N;
            """;

        return MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId = (int)metric,
            GroupTypeRefId = (int)groupType,
            N = n
        }));
    }

    /// <summary>
    /// Returns every stored row for one metric, group type and group reference in ascending time,
    /// across all drives. Both bounds are inclusive and compared as round-trip text. A null bound
    /// becomes a null parameter, which makes its IS NULL test true and drops that limit.
    /// </summary>
    public List<AnalyticsAggregateRow> GetTrend(
        AnalyticsMetric metric,
        AnalyticsGroupType groupType,
        string groupByReferenceId,
        DateTime? fromUtc = null,
        DateTime? toUtc = null)
    {
        using var connection = _db.Open();
        const string sql = """
            SELECT ScannedAtUtc, DriveId, ScanJobId,
                   MetricRefId AS Metric,
                   GroupTypeRefId AS GroupType,
                   GroupByReferenceId,
                   AggregateTypeRefId AS AggregateType,
                   AggregateValue, DeltaFromPriorValue
              FROM AnalyticsAggregates
             WHERE MetricRefId = @MetricRefId
               AND GroupTypeRefId = @GroupTypeRefId
               AND GroupByReferenceId = @GroupByReferenceId
               AND (@FromUtc IS NULL OR ScannedAtUtc >= @FromUtc)
               AND (@ToUtc IS NULL OR ScannedAtUtc <= @ToUtc)
             ORDER BY ScannedAtUtc ASC;
            """;

        return MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId = (int)metric,
            GroupTypeRefId = (int)groupType,
            GroupByReferenceId = groupByReferenceId,
            FromUtc = fromUtc?.ToString("o"),
            ToUtc = toUtc?.ToString("o")
        }));
    }

    /// <summary>
    /// Reads the value of the newest row strictly earlier than beforeUtc for this metric, group
    /// type and reference, from any drive. Example: rows at 09:00 with value 3 and 10:00 with value
    /// 5, with beforeUtc at 10:00, give 3, since the 10:00 row is not earlier.
    /// </summary>
    public double? GetPriorValue(
        AnalyticsMetric metric,
        AnalyticsGroupType groupType,
        string groupByReferenceId,
        DateTime beforeUtc)
    {
        using var connection = _db.Open();
        const string sql = """
            SELECT AggregateValue
              FROM AnalyticsAggregates
             WHERE MetricRefId = @MetricRefId
               AND GroupTypeRefId = @GroupTypeRefId
               AND GroupByReferenceId = @GroupByReferenceId
               AND ScannedAtUtc < @BeforeUtc
             ORDER BY ScannedAtUtc DESC
             LIMIT 1;
            """;

        // With no earlier row the query yields nothing, and QuerySingleOrDefault returns null
        // rather than zero, so callers can tell a missing prior value from a stored 0.
        return connection.QuerySingleOrDefault<double?>(sql, new
        {
            MetricRefId = (int)metric,
            GroupTypeRefId = (int)groupType,
            GroupByReferenceId = groupByReferenceId,
            BeforeUtc = beforeUtc.ToString("o")
        });
    }

    // ── Hierarchical sub-breakdown ────────────────────────────────────────
    // Returns the top-N rows at a hierarchically-derived GroupType for children
    // of a parent group, optionally filtered by drive(s). The children are
    // identified by GroupByReferenceId patterns encoded at ingestion time.

    public List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeySuffix(
        AnalyticsMetric metric,
        AnalyticsGroupType breakdownGroupType,
        string refIdSuffix,
        int limit = 10)
    {
        // For each group reference that ends in refIdSuffix, keeps the row at its newest scan time
        // across all drives, then returns the largest values first, at most limit rows. The
        // metric, group type and LIKE tests appear in both the inner and outer query.
        using var connection = _db.Open();
        // Backslash is doubled first, then % and _ get a backslash in front, so the text matches
        // literally under ESCAPE '\'; doubling backslashes last would also double the escapes just
        // added. Example: "a_b" becomes "a\_b", and the pattern "%a\_b" matches "x:a_b" but not
        // "x:aXb".
        var escaped = refIdSuffix.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_");
        const string sql = """
            SELECT a.ScannedAtUtc, a.DriveId, a.ScanJobId,
                   a.MetricRefId AS Metric,
                   a.GroupTypeRefId AS GroupType,
                   a.GroupByReferenceId,
                   a.AggregateTypeRefId AS AggregateType,
                   a.AggregateValue, a.DeltaFromPriorValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT GroupByReferenceId, MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE MetricRefId = @MetricRefId
                   AND GroupTypeRefId = @GroupTypeRefId
                   AND GroupByReferenceId LIKE @Pattern ESCAPE '\'
                 GROUP BY GroupByReferenceId
             ) latest
                ON latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.MetricRefId = @MetricRefId
               AND a.GroupTypeRefId = @GroupTypeRefId
               AND a.GroupByReferenceId LIKE @Pattern ESCAPE '\'
             ORDER BY a.AggregateValue DESC
             LIMIT @Limit;
            """;
        // The leading % lets any text come before the suffix; an empty suffix gives "%", which
        // matches every reference of that metric and group type.
        var pattern = "%" + escaped;
        return MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId    = (int)metric,
            GroupTypeRefId = (int)breakdownGroupType,
            Pattern        = pattern,
            Limit          = limit
        }));
    }

    public List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeyPrefix(
        AnalyticsMetric metric,
        AnalyticsGroupType breakdownGroupType,
        string refIdPrefix,
        int limit = 10)
    {
        // Same selection as the suffix variant, but anchored at the start: the escaped prefix
        // followed by %, so "d1" matches "d1" and "d1:x" and also "d10". SQLite's LIKE ignores
        // ASCII letter case by default, so "D1" matches too.
        using var connection = _db.Open();
        // Escape SQL LIKE wildcards in the prefix.
        var escaped = refIdPrefix.Replace("\\","\\\\").Replace("%","\\%").Replace("_","\\_");
        const string sql = """
            SELECT a.ScannedAtUtc, a.DriveId, a.ScanJobId,
                   a.MetricRefId AS Metric,
                   a.GroupTypeRefId AS GroupType,
                   a.GroupByReferenceId,
                   a.AggregateTypeRefId AS AggregateType,
                   a.AggregateValue, a.DeltaFromPriorValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT GroupByReferenceId, MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE MetricRefId = @MetricRefId
                   AND GroupTypeRefId = @GroupTypeRefId
                   AND GroupByReferenceId LIKE @Pattern ESCAPE '\'
                 GROUP BY GroupByReferenceId
             ) latest
                ON latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.MetricRefId = @MetricRefId
               AND a.GroupTypeRefId = @GroupTypeRefId
               AND a.GroupByReferenceId LIKE @Pattern ESCAPE '\'
             ORDER BY a.AggregateValue DESC
             LIMIT @Limit;
            """;
        return MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId    = (int)metric,
            GroupTypeRefId = (int)breakdownGroupType,
            Pattern        = escaped + "%",
            Limit          = limit
        }));
    }

    /// <summary>
    /// Unlike the other newest-row queries, the inner query groups by DriveId as well, so each
    /// drive keeps its own newest row per group reference and one reference can appear for several
    /// drives. A null filter turns its test off. Example: ref X with drive A at 50 and drive B at
    /// 70, unfiltered, returns B's 70 and then A's 50.
    /// </summary>
    public List<AnalyticsAggregateRow> GetSubBreakdown(
        AnalyticsMetric metric,
        AnalyticsGroupType breakdownGroupType,
        string? driveIdFilter = null,
        string? groupByReferenceIdFilter = null,
        int limit = 10)
    {
        // The join compares COALESCE(DriveId,'') on both sides because NULL = NULL is not true in
        // SQL; a plain equality would drop rows with no DriveId even though GROUP BY puts them
        // together in one group.
        using var connection = _db.Open();
        const string sql = """
            SELECT a.ScannedAtUtc, a.DriveId, a.ScanJobId,
                   a.MetricRefId AS Metric,
                   a.GroupTypeRefId AS GroupType,
                   a.GroupByReferenceId,
                   a.AggregateTypeRefId AS AggregateType,
                   a.AggregateValue, a.DeltaFromPriorValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT DriveId, GroupByReferenceId, MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE MetricRefId = @MetricRefId
                   AND GroupTypeRefId = @GroupTypeRefId
                   AND (@DriveIdFilter IS NULL OR DriveId = @DriveIdFilter)
                   AND (@GroupByRefFilter IS NULL OR GroupByReferenceId = @GroupByRefFilter)
                 GROUP BY DriveId, GroupByReferenceId
             ) latest
                ON COALESCE(latest.DriveId,'') = COALESCE(a.DriveId,'')
               AND latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.MetricRefId = @MetricRefId
               AND a.GroupTypeRefId = @GroupTypeRefId
               AND (@DriveIdFilter IS NULL OR a.DriveId = @DriveIdFilter)
               AND (@GroupByRefFilter IS NULL OR a.GroupByReferenceId = @GroupByRefFilter)
             ORDER BY a.AggregateValue DESC
             LIMIT @Limit;
            """;

        return MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId        = (int)metric,
            GroupTypeRefId     = (int)breakdownGroupType,
            DriveIdFilter      = driveIdFilter,
            GroupByRefFilter   = groupByReferenceIdFilter,
            Limit              = limit
        }));
    }

    /// <summary>
    /// Returns the aggregate value for a given metric/group-type pair
    /// as of a specified UTC reference date. The lookup uses the most recent
    /// per-scan aggregate snapshot whose ScannedAtUtc is on or before asOfUtc.
    /// Used by the tenant metric panel to populate prior-year and prior-30-day columns.
    /// </summary>
    public double? GetValueAsOf(
        AnalyticsMetric metric,
        AnalyticsGroupType groupType,
        DateTime asOfUtc,
        AnalyticsAggregateType aggregateType = AnalyticsAggregateType.Sum)
    {
        // For each drive and group reference, the inner query finds the newest scan at or before
        // asOfUtc, and the outer SUM or AVG combines all rows at those times into one number.
        // Example: drive A's ref X has values 10 (older) and 12 (newer), and drive B's ref X has
        // 5, all before asOfUtc; Sum gives 17 and Average gives 8.5.
        using var connection = _db.Open();

        // Aggregate SUM or AVG of the per-scan row at the snapshot timestamp.
        var innerAgg = aggregateType == AnalyticsAggregateType.Average
            ? "AVG(a.AggregateValue)"
            : "SUM(a.AggregateValue)";

        // Only Average selects AVG; every other AnalyticsAggregateType uses SUM. The spliced text
        // is always one of two fixed strings, and the caller's values still go through parameters.
        var sql = $"""
            SELECT {innerAgg}
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT COALESCE(DriveId,'') AS DriveKey,
                       GroupByReferenceId,
                       MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE MetricRefId = @MetricRefId
                   AND GroupTypeRefId = @GroupTypeRefId
                   AND ScannedAtUtc <= @AsOfUtc
                 GROUP BY COALESCE(DriveId,''), GroupByReferenceId
             ) latest
                ON latest.DriveKey = COALESCE(a.DriveId,'')
               AND latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.MetricRefId = @MetricRefId
               AND a.GroupTypeRefId = @GroupTypeRefId
               AND a.ScannedAtUtc <= @AsOfUtc;
            """;

        // With no row at or before asOfUtc, SUM and AVG both return NULL, which arrives here as
        // null.
        return connection.QuerySingleOrDefault<double?>(sql, new
        {
            MetricRefId    = (int)metric,
            GroupTypeRefId = (int)groupType,
            AsOfUtc        = asOfUtc.ToString("o")
        });
    }

    /// <summary>
    /// Bulk get trend points for many GroupByReferenceId values in one query.
    /// Returns a grouping dict keyed by GroupByReferenceId, each value is ordered by ScannedAtUtc ASC.
    /// </summary>
    public Dictionary<string, List<AnalyticsAggregateRow>> GetTrendBulk(
        AnalyticsMetric metric,
        AnalyticsGroupType groupType,
        IReadOnlyList<string> refIds,
        DateTime? fromUtc = null)
    {
        // An empty list returns before any query runs, with the same ordinal comparer as the
        // non-empty path.
        if (refIds.Count == 0)
            return new Dictionary<string, List<AnalyticsAggregateRow>>(StringComparer.Ordinal);

        using var connection = _db.Open();
        const string sql = """
            SELECT ScannedAtUtc, DriveId, ScanJobId,
                   MetricRefId AS Metric,
                   GroupTypeRefId AS GroupType,
                   GroupByReferenceId,
                   AggregateTypeRefId AS AggregateType,
                   AggregateValue, DeltaFromPriorValue
              FROM AnalyticsAggregates
             WHERE MetricRefId = @MetricRefId
               AND GroupTypeRefId = @GroupTypeRefId
               AND GroupByReferenceId IN @RefIds
               AND (@FromUtc IS NULL OR ScannedAtUtc >= @FromUtc)
             ORDER BY GroupByReferenceId ASC, ScannedAtUtc ASC;
            """;
        // Dapper expands @RefIds into one parameter per element; for example, two ids become IN
        // (@RefIds1, @RefIds2). A repeated id in the list does not repeat rows, since IN only
        // tests membership.
        var raw = MapRows(connection.Query<RawRow>(sql, new
        {
            MetricRefId    = (int)metric,
            GroupTypeRefId = (int)groupType,
            RefIds         = refIds,
            FromUtc        = fromUtc?.ToString("o")
        }));
        // GroupBy keeps the element order within each group, so each list stays in the
        // ScannedAtUtc order the SQL returned, with rows from different drives interleaved by
        // time. Ids with no matching rows get no key.
        return raw
            .GroupBy(r => r.GroupByReferenceId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
    }

    /// <summary>
    /// Bulk-query a faceted report grid: for one group type and a list of metrics,
    /// return one row per group containing the most-recent aggregate per metric.
    /// </summary>
    public List<FacetedReportRow> QueryFaceted(
        AnalyticsGroupType groupType,
        IReadOnlyList<AnalyticsMetric> measures,
        DateTime? fromUtc = null)
    {
        // No metrics means an empty result without opening a connection.
        if (measures.Count == 0) return new List<FacetedReportRow>();

        using var connection = _db.Open();
        var metricIds = measures.Select(m => (int)m).ToArray();
        // For each metric and group reference, the inner query finds the newest scan time,
        // counting only scans at or after fromUtc when it is set. The outer query needs no time
        // test of its own, because joining on MaxScanned already limits it to those times.
        const string sql = """
            SELECT a.GroupByReferenceId,
                   a.MetricRefId AS Metric,
                   a.AggregateValue
              FROM AnalyticsAggregates a
             INNER JOIN (
                SELECT MetricRefId, GroupByReferenceId,
                       MAX(ScannedAtUtc) AS MaxScanned
                  FROM AnalyticsAggregates
                 WHERE GroupTypeRefId = @GroupTypeRefId
                   AND MetricRefId IN @MetricRefIds
                   AND (@FromUtc IS NULL OR ScannedAtUtc >= @FromUtc)
                 GROUP BY MetricRefId, GroupByReferenceId
             ) latest
                ON latest.MetricRefId = a.MetricRefId
               AND latest.GroupByReferenceId = a.GroupByReferenceId
               AND latest.MaxScanned = a.ScannedAtUtc
             WHERE a.GroupTypeRefId = @GroupTypeRefId
               AND a.MetricRefId IN @MetricRefIds;
            """;
        // Dapper fills the value tuple by column position: GroupByReferenceId, Metric, then
        // AggregateValue. A group with no row for a requested metric has no key for it in
        // Measures.
        var raw = connection.Query<(string GroupByReferenceId, int Metric, double Value)>(sql, new
        {
            GroupTypeRefId = (int)groupType,
            MetricRefIds   = metricIds,
            FromUtc        = fromUtc?.ToString("o")
        });
        // Rows from two drives that tie on a metric's newest timestamp are summed, so each group
        // holds one value per metric.
        return raw
            .GroupBy(r => r.GroupByReferenceId)
            .Select(g => new FacetedReportRow
            {
                GroupByReferenceId = g.Key,
                Measures = g.GroupBy(r => r.Metric)
                            .ToDictionary(m => (AnalyticsMetric)m.Key, m => m.Sum(r => r.Value))
            })
            .ToList();
    }

    /// <summary>
    /// Pivots (ScannedAtUtc, DriveId) rows for a single metric where GroupType = Library
    /// — i.e. drives are taken from a Library row's GroupByReferenceId.
    /// Used by the tenant Metric Panel for sparkline + prior-day MoM cells.
    /// </summary>
    private sealed class TenantSeriesRaw
    {
        public string ScannedAtUtc { get; set; } = "";
        public string DriveId      { get; set; } = "";
        public double Value         { get; set; }
    }

    /// <summary>
    /// Returns every Library row for the metric in ascending time without choosing a newest row, so
    /// each stored row becomes one tuple. RefId carries GroupByReferenceId through the DriveId
    /// alias. Parsing with RoundtripKind gives text ending in Z back with Kind Utc.
    /// </summary>
    public List<(DateTime Date, string RefId, double Value)> GetTenantMetricSeries(
        AnalyticsMetric metric)
    {
        using var connection = _db.Open();
        const string sql = """
            SELECT ScannedAtUtc, GroupByReferenceId AS DriveId, AggregateValue AS Value
              FROM AnalyticsAggregates
             WHERE MetricRefId = @MetricRefId AND GroupTypeRefId = @LibraryGroup
             ORDER BY ScannedAtUtc ASC;
            """;
        // DateTime.Parse throws FormatException on text that is not a date, which fails the whole
        // call.
        return connection.Query<TenantSeriesRaw>(sql, new
        {
            MetricRefId  = (int)metric,
            LibraryGroup = (int)AnalyticsGroupType.Library
        }).Select(r => (DateTime.Parse(r.ScannedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), r.DriveId, r.Value)).ToList();
    }

    // ── Private helpers ───────────────────────────────────────────────────

    /// <summary>
    /// Dapper POCO for rows returned by analytics aggregate queries.
    /// </summary>
    private sealed class RawRow
    {
        /// <summary>
        /// Kept as text because the table stores timestamps as round-trip strings; MapRows parses
        /// it.
        /// </summary>
        public string  ScannedAtUtc      { get; set; } = "";
        public string? DriveId           { get; set; }
        public string? ScanJobId         { get; set; }
        /// <summary>
        /// Metric, GroupType and AggregateType receive the integer RefId columns through the SQL
        /// aliases and are cast to enums in MapRows.
        /// </summary>
        public int     Metric            { get; set; }
        public int     GroupType         { get; set; }
        public string  GroupByReferenceId { get; set; } = "";
        public int     AggregateType     { get; set; }
        public double  AggregateValue    { get; set; }
        /// <summary>
        /// Nullable so that a NULL delta stays null instead of becoming 0.
        /// </summary>
        public double? DeltaFromPriorValue { get; set; }
    }

    /// <summary>
    /// Casting an int to an enum does not check that it is a defined member, so an unknown stored
    /// number arrives as an unnamed enum value rather than an error. ToList materializes the rows
    /// before the caller's using block disposes the connection.
    /// </summary>
    private static List<AnalyticsAggregateRow> MapRows(IEnumerable<RawRow> raw) =>
        raw.Select(r => new AnalyticsAggregateRow
        {
            ScannedAtUtc       = DateTime.Parse(r.ScannedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            DriveId            = r.DriveId,
            ScanJobId          = r.ScanJobId,
            Metric             = (AnalyticsMetric)r.Metric,
            GroupType          = (AnalyticsGroupType)r.GroupType,
            GroupByReferenceId = r.GroupByReferenceId,
            AggregateType      = (AnalyticsAggregateType)r.AggregateType,
            AggregateValue     = r.AggregateValue,
            DeltaFromPriorValue = r.DeltaFromPriorValue
        }).ToList();
}
