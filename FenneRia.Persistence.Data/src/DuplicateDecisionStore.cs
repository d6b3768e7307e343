/*
 * Stores one keeper-decision JSON payload per drive and group in the RemediationKeeperDecisions
 * table, together with the time of the last save. GetDecisions loads every row for a drive,
 * ordered by group id, and maps each row to a RemediationKeeperDecision. SaveDecisions upserts a
 * single row keyed by drive and group. Timestamps are written as invariant round-trip strings and
 * read back through Parse.
 */
using System.Data;
using System.Globalization;
using Dapper;
using FenneRia.Common.Models.Remediation;

namespace FenneRia.Persistence.Data;

public sealed class DuplicateDecisionStore(DbConnectionFactory db) : IDuplicateDecisionStore
{
    public IReadOnlyList<RemediationKeeperDecision> GetDecisions(string driveId)
    {
        // A blank drive id returns an empty list without opening a connection.
        if (string.IsNullOrWhiteSpace(driveId))
            return Array.Empty<RemediationKeeperDecision>();

        using var conn = db.Open();
        const string sql = """
        SELECT DriveId, GroupId, PayloadJson, UpdatedUtc
          FROM RemediationKeeperDecisions
         WHERE DriveId = @DriveId
         ORDER BY GroupId;
        """;

        return conn.Query<DecisionRow>(sql, new { DriveId = driveId })
            .Select(r => new RemediationKeeperDecision(
                r.DriveId,
                r.GroupId,
                r.PayloadJson ?? string.Empty,
                Parse(r.UpdatedUtc)))
            .ToList();
    }

    public void SaveDecisions(string driveId, string groupId, string payloadJson)
    {
        // A blank drive or group id is dropped silently, and no row is written.
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(groupId))
            return;

        db.ExecuteWrite(conn =>
        {
            const string sql = """
            INSERT INTO RemediationKeeperDecisions (DriveId, GroupId, PayloadJson, UpdatedUtc)
            VALUES (@DriveId, @GroupId, @PayloadJson, @UpdatedUtc)
            ON CONFLICT(DriveId, GroupId) DO UPDATE SET
                PayloadJson = excluded.PayloadJson,
                UpdatedUtc = excluded.UpdatedUtc;
            """;
            return conn.Execute(sql, new
            {
                DriveId = driveId,
                GroupId = groupId,
                PayloadJson = payloadJson ?? string.Empty,
                UpdatedUtc = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            });
        });
    }

    /// <summary>
    /// A null or unparseable stored timestamp becomes DateTimeOffset.MinValue rather than throwing,
    /// so one bad row cannot fail the whole read.
    /// </summary>
    private static DateTimeOffset Parse(string? value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : DateTimeOffset.MinValue;

    /// <summary>
    /// Dapper fills these properties by matching them to the selected column names.
    /// </summary>
    private sealed class DecisionRow
    {
        public string DriveId { get; init; } = string.Empty;
        public string GroupId { get; init; } = string.Empty;
        public string? PayloadJson { get; init; }
        public string? UpdatedUtc { get; init; }
    }
}
