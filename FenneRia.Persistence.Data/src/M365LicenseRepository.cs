/*
 * Stores Microsoft 365 license scan results in SQLite through Dapper and reads them back as model
 * records. Subscribed-SKU rows are appended on every write, so past scans accumulate; readers pick
 * a scan by its ScannedAtUtc value, the greatest for the latest and the second distinct one for
 * the previous. The user-license table is instead cleared and refilled on each write, so a plain
 * full select yields the current snapshot. Writes run through the factory's ExecuteWrite inside
 * one transaction, reads open their own connection, and timestamps are written as round-trip "o"
 * text.
 */
using System.Text.Json;
using Dapper;
using FenneRia.Common.Models.M365;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data;

/// <summary>
/// M365 License 管理 repository（P24-13）— Dapper + SQLite。サービス停止後も保持する。
/// </summary>
public sealed class M365LicenseRepository : IM365LicenseRepository
{
    private readonly DbConnectionFactory _db;
    /// <summary>
    /// Optional; when null, the JSON parse warnings in GetLatestUserLicenseSnapshot are dropped
    /// without a trace.
    /// </summary>
    private readonly ILogger<M365LicenseRepository>? _logger;

    public M365LicenseRepository(DbConnectionFactory db, ILogger<M365LicenseRepository>? logger = null)
    {
        _db = db;
        _logger = logger;
    }

    /// <inheritdoc/>
    public void AppendSkuSnapshot(IReadOnlyList<M365SubscribedSkuRecord> rows)
    {
        _db.ExecuteWrite(conn =>
        {
            // All rows go in under one transaction, so a failure part way leaves none of the
            // batch; disposing the uncommitted transaction rolls it back.
            using var tx = conn.BeginTransaction();
            // An empty list skips the insert and commits an empty transaction, leaving earlier
            // snapshots untouched.
            if (rows.Count > 0)
            {
                // Dapper runs the INSERT once per element of the projected sequence, and each
                // ScannedAtUtc is stored as round-trip "o" text.
                conn.Execute(
                    """
                    INSERT INTO M365SubscribedSkuSnapshot
                        (ScannedAtUtc, SkuId, SkuPartNumber, PrepaidEnabledUnits,
                         PrepaidSuspendedUnits, PrepaidWarningUnits, ConsumedUnits)
                      VALUES (@ScannedAtUtc, @SkuId, @SkuPartNumber, @PrepaidEnabledUnits,
                              @PrepaidSuspendedUnits, @PrepaidWarningUnits, @ConsumedUnits);
                    """,
                    rows.Select(r => new
                    {
                        ScannedAtUtc             = r.ScannedAtUtc.ToString("o"),
                        r.SkuId,
                        r.SkuPartNumber,
                        r.PrepaidEnabledUnits,
                        r.PrepaidSuspendedUnits,
                        r.PrepaidWarningUnits,
                        r.ConsumedUnits,
                    }),
                    tx);
            }
            tx.Commit();
        });
    }

    /// <inheritdoc/>
    public void ReplaceUserLicenseSnapshot(IReadOnlyList<M365UserLicenseRecord> rows)
    {
        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();
            // Clearing before inserting keeps only one scan in the table; with an empty rows list
            // the table ends up empty.
            conn.Execute("DELETE FROM M365UserLicenseSnapshot;", transaction: tx);
            if (rows.Count > 0)
            {
                // AssignedSkuIds is stored as a JSON array string such as ["a","b"], and a null
                // LastSignInUtc is written as NULL.
                conn.Execute(
                    """
                    INSERT INTO M365UserLicenseSnapshot
                        (ScannedAtUtc, UserId, UserPrincipalName, LastSignInUtc, AssignedSkuIdsJson)
                      VALUES (@ScannedAtUtc, @UserId, @UserPrincipalName, @LastSignInUtc, @AssignedSkuIdsJson);
                    """,
                    rows.Select(r => new
                    {
                        ScannedAtUtc        = r.ScannedAtUtc.ToString("o"),
                        r.UserId,
                        r.UserPrincipalName,
                        LastSignInUtc       = r.LastSignInUtc?.ToString("o"),
                        AssignedSkuIdsJson  = JsonSerializer.Serialize(r.AssignedSkuIds),
                    }),
                    tx);
            }
            tx.Commit();
        });
    }

    /// <inheritdoc/>
    public IReadOnlyList<M365SubscribedSkuRecord> GetLatestSkuSnapshot()
    {
        using var conn = _db.Open();
        // Only rows whose ScannedAtUtc equals the table maximum are returned; an empty table gives
        // an empty list.
        return conn.Query<SkuRow>(
            """
            SELECT ScannedAtUtc, SkuId, SkuPartNumber, PrepaidEnabledUnits,
                     PrepaidSuspendedUnits, PrepaidWarningUnits, ConsumedUnits
              FROM M365SubscribedSkuSnapshot
              WHERE ScannedAtUtc = (SELECT MAX(ScannedAtUtc) FROM M365SubscribedSkuSnapshot);
            """)
            .Select(r => new M365SubscribedSkuRecord(
                r.SkuId,
                r.SkuPartNumber ?? "",
                (int)r.PrepaidEnabledUnits,
                (int)r.PrepaidSuspendedUnits,
                (int)r.PrepaidWarningUnits,
                (int)r.ConsumedUnits,
                r.ScannedAtUtc))
            .ToList();
    }

    /// <inheritdoc/>
    public IReadOnlyList<M365UserLicenseRecord> GetLatestUserLicenseSnapshot()
    {
        using var conn = _db.Open();
        // No timestamp filter is needed because ReplaceUserLicenseSnapshot leaves only the last
        // written scan in this table.
        var rows = conn.Query<UserRow>(
            """
            SELECT ScannedAtUtc, UserId, UserPrincipalName, LastSignInUtc, AssignedSkuIdsJson
              FROM M365UserLicenseSnapshot;
            """).ToList();

        var result = new List<M365UserLicenseRecord>(rows.Count);
        foreach (var r in rows)
        {
            IReadOnlyList<string> skuIds;
            try
            {
                // A NULL column is read as "[]", and a JSON literal null deserializes to null and
                // becomes an empty list.
                skuIds = JsonSerializer.Deserialize<List<string>>(r.AssignedSkuIdsJson ?? "[]") ?? [];
            }
            catch (JsonException ex)
            {
                // A malformed value only empties that user's SKU list and logs a warning, so one
                // bad row does not fail the whole read.
                _logger?.LogWarning(ex, "AssignedSkuIdsJson parse failed for user {UserId}", r.UserId);
                skuIds = [];
            }

            result.Add(new M365UserLicenseRecord(
                r.UserId,
                r.UserPrincipalName ?? "",
                r.LastSignInUtc,
                skuIds,
                r.ScannedAtUtc));
        }
        return result;
    }

    /// <inheritdoc/>
    public DateTime? GetLatestSkuSnapshotAtUtc()
    {
        using var conn = _db.Open();
        // MAX over an empty table yields NULL, which comes back as a null DateTime.
        return conn.QueryFirstOrDefault<DateTime?>(
            "SELECT MAX(ScannedAtUtc) FROM M365SubscribedSkuSnapshot;");
    }

    /// <inheritdoc/>
    public IReadOnlyList<M365SubscribedSkuRecord> GetPreviousSkuSnapshot()
    {
        // Example: with distinct scan times T1 < T2 < T3 the rows at T2 are returned; with fewer
        // than two distinct times the subquery yields NULL, nothing matches, and the list is
        // empty.
        using var conn = _db.Open();
        // 「直近の ScannedAtUtc ひとつ前（= 上から2番目のユニークなスキャン時刻）」を返す
        return conn.Query<SkuRow>(
            """
            SELECT ScannedAtUtc, SkuId, SkuPartNumber, PrepaidEnabledUnits,
                     PrepaidSuspendedUnits, PrepaidWarningUnits, ConsumedUnits
              FROM M365SubscribedSkuSnapshot
              WHERE ScannedAtUtc = (
                  SELECT DISTINCT ScannedAtUtc
                  FROM M365SubscribedSkuSnapshot
                  ORDER BY ScannedAtUtc DESC
                  LIMIT 1 OFFSET 1);
            """)
            .Select(r => new M365SubscribedSkuRecord(
                r.SkuId,
                r.SkuPartNumber ?? "",
                (int)r.PrepaidEnabledUnits,
                (int)r.PrepaidSuspendedUnits,
                (int)r.PrepaidWarningUnits,
                (int)r.ConsumedUnits,
                r.ScannedAtUtc))
            .ToList();
    }

    // ── Dapper row DTOs（recordは Dapper のプロパティ代入では使えないため）───────

    private sealed class SkuRow
    {
        public string  SkuId                 { get; set; } = "";
        public string? SkuPartNumber         { get; set; }
        /// <summary>
        /// SQLite returns integer columns as 64-bit values, so the unit counts are long here and
        /// are narrowed to int when the record is built.
        /// </summary>
        public long    PrepaidEnabledUnits   { get; set; }
        public long    PrepaidSuspendedUnits { get; set; }
        public long    PrepaidWarningUnits   { get; set; }
        public long    ConsumedUnits         { get; set; }
        public DateTime ScannedAtUtc         { get; set; }
    }

    /// <summary>
    /// Maps one M365UserLicenseSnapshot row; AssignedSkuIdsJson holds the raw JSON that
    /// GetLatestUserLicenseSnapshot parses into a list.
    /// </summary>
    private sealed class UserRow
    {
        public string    UserId              { get; set; } = "";
        public string?   UserPrincipalName   { get; set; }
        public DateTime? LastSignInUtc       { get; set; }
        public string?   AssignedSkuIdsJson  { get; set; }
        public DateTime  ScannedAtUtc        { get; set; }
    }
}
