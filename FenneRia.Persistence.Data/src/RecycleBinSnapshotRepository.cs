/*
 * Keeps one item count per site together with the UTC time it was last written. Upsert clamps the
 * count and stamps UpdatedAt as round-trip text. GetCount and GetAllCounts read only the count,
 * while GetSnapshot also parses that text back so callers can judge how fresh the count is.
 */
using Dapper;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Dapper-backed implementation of <see cref="IRecycleBinSnapshotRepository"/>.
/// One row per site, keyed by SiteId. Opens one connection per read
/// method and disposes it with using; writes go through the factory's
/// ExecuteWrite.
/// </summary>
public class RecycleBinSnapshotRepository : IRecycleBinSnapshotRepository
{
    /// <summary>
    /// Enforced as a hard bound in <see cref="Upsert"/>; longer site ids
    /// are not persisted.
    /// </summary>
    public const int MaxSiteIdLength = 512;

    private readonly DbConnectionFactory _db;
    private readonly ILogger<RecycleBinSnapshotRepository> _logger;

    public RecycleBinSnapshotRepository(
        DbConnectionFactory db,
        ILogger<RecycleBinSnapshotRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc/>
    public int? GetCount(string siteId)
    {
        // A blank or whitespace id returns null without opening a connection, which is the same
        // result as a site that has no row.
        if (string.IsNullOrWhiteSpace(siteId))
            return null;

        using var conn = _db.Open();
        const string sql = "SELECT ItemCount FROM RecycleBinSnapshots WHERE SiteId = @SiteId";
        // Reading as int? lets QueryFirstOrDefault yield null rather than 0 when no row matches.
        return conn.QueryFirstOrDefault<int?>(sql, new { SiteId = siteId });
    }

    /// <inheritdoc/>
    public (int ItemCount, DateTime RefreshedAtUtc)? GetSnapshot(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId))
            return null;

        using var conn = _db.Open();
        const string sql = "SELECT ItemCount, UpdatedAt FROM RecycleBinSnapshots WHERE SiteId = @SiteId";
        var row = conn.QueryFirstOrDefault<SnapshotRow>(sql, new { SiteId = siteId });
        if (row is null)
            return null;

        // RoundtripKind reads the "o" text written by Upsert, so a value ending in Z comes back
        // with Kind Utc. A null UpdatedAt also fails the parse and takes the stale path.
        if (!DateTime.TryParse(row.UpdatedAt, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var updated))
        {
            // Malformed UpdatedAt in the DB — treat as stale.
            _logger.LogWarning(
                "RecycleBinSnapshot for {SiteId} has unparseable UpdatedAt '{Value}' — treating as stale",
                siteId, row.UpdatedAt);
            // DateTime.MinValue is earlier than any real write time, so any age check treats the
            // snapshot as maximally old while still getting its count.
            return (row.ItemCount, DateTime.MinValue);
        }

        return (row.ItemCount, updated);
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, int> GetAllCounts()
    {
        using var conn = _db.Open();
        const string sql = "SELECT SiteId, ItemCount FROM RecycleBinSnapshots";
        var rows = conn.Query<CountRow>(sql);
        // ToDictionary throws on a repeated SiteId, and the upsert's ON CONFLICT(SiteId) target
        // relies on that column being unique. Keys compare case-sensitively.
        return rows.ToDictionary(r => r.SiteId, r => r.ItemCount);
    }

    /// <inheritdoc/>
    public void Upsert(string siteId, int itemCount)
    {
        if (string.IsNullOrWhiteSpace(siteId) || siteId.Length > MaxSiteIdLength)
        {
            // Silent no-op.
            return;
        }

        // Negative counts are stored as zero, so -3 becomes 0.
        if (itemCount < 0) itemCount = 0;

        _db.ExecuteWrite(conn =>
        {
            const string sql = @"
                INSERT INTO RecycleBinSnapshots (SiteId, ItemCount, UpdatedAt)
                VALUES (@SiteId, @ItemCount, @UpdatedAt)
                ON CONFLICT(SiteId) DO UPDATE SET
                    ItemCount = excluded.ItemCount,
                    UpdatedAt = excluded.UpdatedAt";
            // UpdatedAt is restamped on both insert and update, so it records the last write even
            // when ItemCount is unchanged.
            conn.Execute(sql, new { SiteId = siteId, ItemCount = itemCount, UpdatedAt = DateTime.UtcNow.ToString("o") });
        });
    }

    private sealed class SnapshotRow
    {
        public int ItemCount { get; set; }
        public string? UpdatedAt { get; set; }
    }

    private sealed class CountRow
    {
        public string SiteId { get; set; } = string.Empty;
        public int ItemCount { get; set; }
    }
}
