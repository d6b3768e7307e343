using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Adds <c>AuditLog</c> — the tenant-scoped access audit trail.
///
/// One row is written per qualifying HTTP response by
/// <c>AuditLoggingMiddleware</c>.  The table is small and append-only for
/// normal operation; <c>AuditLogPurgeJob</c> deletes rows that age past the
/// tenant's configured retention window (0 disables, default 90 days).
///
/// Indexes: (UserId, Timestamp DESC) for per-user retention queries;
/// (Timestamp DESC) for 5-minute write-scheduler batches.
/// </summary>
public sealed class M0023_AddAuditLog : IDbMigration
{
    public int Version => 23;
    public string Name => "AddAuditLog";
    public string Description => "Add tenant-scoped AuditLog table for access audit trail";
    /// <summary>
    /// This only adds objects, so existing data is untouched.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Every text column defaults to '' rather than NULL, so the collapse to NULL from M0021
        // does not apply here, and rows never hold NULL in these fields.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS AuditLog (
                Id             INTEGER PRIMARY KEY AUTOINCREMENT,
                Timestamp      TEXT    NOT NULL,
                UserId         TEXT    NOT NULL DEFAULT '',
                ControllerName TEXT    NOT NULL DEFAULT '',
                ActionName     TEXT    NOT NULL DEFAULT '',
                HttpMethod     TEXT    NOT NULL DEFAULT '',
                RoutePattern   TEXT    NOT NULL DEFAULT '',
                ResourceId     TEXT    NOT NULL DEFAULT '',
                StatusCode     INTEGER NOT NULL DEFAULT 0,
                Outcome        TEXT    NOT NULL DEFAULT '',
                DetailsJson    TEXT    NOT NULL DEFAULT ''
            );
        ");

        // UserId comes first in this index, so it serves per-user lookups ordered by newest
        // Timestamp.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_UserTimestamp ON AuditLog (UserId, Timestamp DESC);");

        // A separate Timestamp-only index serves age-based scans across all users.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_AuditLog_Timestamp ON AuditLog (Timestamp DESC);");
    }

    /// <summary>
    /// Dropping the table also drops its indexes, so they need no separate DROP INDEX.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Rolling back deletes every audit row, since nothing is archived first.
        await context.ExecuteAsync("DROP TABLE IF EXISTS AuditLog;");
    }
}
