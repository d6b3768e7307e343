/*
 * Stores and reads audit entries in the SQLite AuditLog table through Dapper. RecordAsync appends
 * a row and returns its new Id. QueryRecent reads rows newest-first, optionally for one user, and
 * turns each into an AuditLogEntry through the private AuditLogRow. PurgeOldAuditLogs deletes rows
 * older than a retention window. Timestamps are written and compared as round-trip "o" text, so
 * both sorting and the purge cutoff are plain string comparisons over that format.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Data-access layer for the <c>AuditLog</c> table. Rows are append-only;
/// read paths are filtered by an optional userId.
/// </summary>
public class AuditLogRepository : IAuditLogRepository
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<AuditLogRepository> _logger;

    public AuditLogRepository(DbConnectionFactory db, ILogger<AuditLogRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// The insert and the last_insert_rowid() select run as one command on the connection supplied
    /// by ExecuteWriteAsync. That is why the returned value is this row's Id: last_insert_rowid is
    /// tracked per connection.
    /// </summary>
    public Task<long> RecordAsync(AuditLogEntry entry, CancellationToken ct = default)
    {
        return _db.ExecuteWriteAsync(conn =>
        {
            return conn.ExecuteScalar<long>(@"
                INSERT INTO AuditLog (
                    Timestamp, UserId, ControllerName, ActionName,
                    HttpMethod, RoutePattern, ResourceId,
                    StatusCode, Outcome, DetailsJson)
                VALUES (
                    @Timestamp, @UserId, @ControllerName, @ActionName,
                    @HttpMethod, @RoutePattern, @ResourceId,
                    @StatusCode, @Outcome, @DetailsJson);
                SELECT last_insert_rowid();",
                new
                {
                    Timestamp = entry.Timestamp.ToString("o"),
                    entry.UserId,
                    entry.ControllerName,
                    entry.ActionName,
                    entry.HttpMethod,
                    entry.RoutePattern,
                    entry.ResourceId,
                    entry.StatusCode,
                    entry.Outcome,
                    entry.DetailsJson
                });
        });
    }

    public IReadOnlyList<AuditLogEntry> QueryRecent(string? userId = null, int limit = 100)
    {
        // A zero or negative limit returns an empty list without opening a connection. For
        // example, limit 0 gives an empty array.
        if (limit <= 0) return Array.Empty<AuditLogEntry>();

        using var conn = _db.Open();

        const string selectCols = "SELECT * FROM AuditLog";

        IEnumerable<AuditLogRow> rows;
        // Null and empty userId both mean "all users", so an empty string never filters on UserId
        // = ''.
        if (string.IsNullOrEmpty(userId))
        {
            // Id DESC breaks ties between rows whose Timestamp text is identical, putting the
            // later insert first.
            rows = conn.Query<AuditLogRow>(
                selectCols + " ORDER BY Timestamp DESC, Id DESC LIMIT @Limit",
                new { Limit = limit });
        }
        else
        {
            rows = conn.Query<AuditLogRow>(
                selectCols + " WHERE UserId = @UserId ORDER BY Timestamp DESC, Id DESC LIMIT @Limit",
                new { UserId = userId, Limit = limit });
        }

        // ToEntry parses each stored timestamp with DateTime.Parse. A row whose text is not a
        // parsable date makes this call throw FormatException.
        return rows.Select(r => r.ToEntry()).ToList();
    }

    public int PurgeOldAuditLogs(int retentionDays)
    {
        // A non-positive retention deletes nothing and reports 0 rows.
        if (retentionDays <= 0) return 0;

        // With retentionDays 30, the cutoff is UtcNow minus 30 days as "o" text. Every row whose
        // Timestamp string sorts below it is deleted, and Execute returns the deleted count.
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("o");

        return _db.ExecuteWrite(conn => conn.Execute(
            "DELETE FROM AuditLog WHERE Timestamp < @Cutoff",
            new { Cutoff = cutoff }));
    }

    /// <summary>
    /// Mirrors the table columns by name for the SELECT * mapping. Timestamp stays a string here
    /// because it is stored as text.
    /// </summary>
    private sealed class AuditLogRow
    {
        public long Id { get; set; }
        public string Timestamp { get; set; } = "";
        public string UserId { get; set; } = "";
        public string ControllerName { get; set; } = "";
        public string ActionName { get; set; } = "";
        public string HttpMethod { get; set; } = "";
        public string RoutePattern { get; set; } = "";
        public string ResourceId { get; set; } = "";
        public int StatusCode { get; set; }
        public string Outcome { get; set; } = "";
        public string DetailsJson { get; set; } = "";

        /// <summary>
        /// RoundtripKind keeps the kind carried by the text: a trailing "Z" parses as Utc, and an
        /// explicit offset converts to Local.
        /// </summary>
        public AuditLogEntry ToEntry() => new()
        {
            Id = Id,
            Timestamp = DateTime.Parse(Timestamp, System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.RoundtripKind),
            UserId = UserId,
            ControllerName = ControllerName,
            ActionName = ActionName,
            HttpMethod = HttpMethod,
            RoutePattern = RoutePattern,
            ResourceId = ResourceId,
            StatusCode = StatusCode,
            Outcome = Outcome,
            DetailsJson = DetailsJson
        };
    }
}
