/*
 * Tracks SQLite schema migrations through Dapper, using a one-row schema-info table for the
 * current version, dirty flag, lock id and backup path, plus a history table that gets one row per
 * migration step attempt and one per batch failure. EnsureTablesExistAsync has to run first,
 * because the other methods assume both tables and the single info row already exist.
 * RecordStartAsync, RecordSuccessAsync and SetCurrentSchemaVersionAsync take a caller's
 * transaction, so their writes commit or roll back with it. The dirty, clean and failure methods
 * write without one. Once set, the dirty flag stays set until MarkCleanAsync clears it together
 * with the lock id and backup path.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Reads and writes migration metadata (history + singleton schema info) using plain SQL.
/// The metadata tables are owned by this repository and the runner, not by the migrations
/// themselves, so migration attempts and dirty state are tracked even across out-of-band
/// transactions.
/// </summary>
public sealed class MigrationHistoryRepository : IMigrationHistoryRepository
{
    private readonly ILogger _logger;

    public MigrationHistoryRepository(ILogger<MigrationHistoryRepository> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Safe to call more than once, since every CREATE uses IF NOT EXISTS. On a new database this
    /// leaves schema version 0 and a clean state.
    /// </summary>
    public async Task EnsureTablesExistAsync(SqliteConnection connection, CancellationToken ct = default)
    {
        await connection.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS __mp_schema_info (
                schema_version    INTEGER NOT NULL,
                app_version_last_writer TEXT,
                updated_utc       TEXT NOT NULL,
                dirty             INTEGER NOT NULL DEFAULT 0,
                migration_lock_id TEXT,
                backup_path       TEXT
            );

            CREATE TABLE IF NOT EXISTS __mp_migration_history (
                id                INTEGER PRIMARY KEY AUTOINCREMENT,
                migration_version INTEGER NOT NULL,
                migration_name    TEXT NOT NULL,
                direction         TEXT NOT NULL,
                started_utc       TEXT NOT NULL,
                completed_utc     TEXT,
                success           INTEGER NOT NULL,
                from_schema_version INTEGER NOT NULL,
                to_schema_version INTEGER NOT NULL,
                app_version       TEXT,
                error_text        TEXT,
                backup_path       TEXT,
                checksum          TEXT
            );

            CREATE INDEX IF NOT EXISTS IX_mp_migration_history_version
                ON __mp_migration_history (migration_version);
            CREATE INDEX IF NOT EXISTS IX_mp_migration_history_started
                ON __mp_migration_history (started_utc);
        ");

        // The insert runs only when the table is empty, so the table keeps exactly one row. The
        // UPDATE statements below have no WHERE clause and depend on that single row.
        await connection.ExecuteAsync(
            @"INSERT INTO __mp_schema_info (schema_version, updated_utc, dirty)
              SELECT 0, @now, 0
              WHERE NOT EXISTS (SELECT 1 FROM __mp_schema_info);",
            new { now = DateTime.UtcNow.ToString("O") });

        _logger.LogDebug("Migration metadata tables ensured");
    }

    public async Task<int> GetCurrentSchemaVersionAsync(SqliteConnection connection, CancellationToken ct = default)
    {
        // Timestamps throughout are stored as round-trip "O" strings of UTC time, which have a
        // fixed width, so text order in the started_utc index matches time order.
        return await connection.ExecuteScalarAsync<int>(
            "SELECT schema_version FROM __mp_schema_info LIMIT 1;");
    }

    public async Task<bool> IsDirtyAsync(SqliteConnection connection, CancellationToken ct)
    {
        // The flag is read as an integer, and any nonzero value counts as dirty.
        var dirty = await connection.ExecuteScalarAsync<int>(
            "SELECT dirty FROM __mp_schema_info LIMIT 1;");
        return dirty != 0;
    }

    public async Task MarkDirtyAsync(SqliteConnection connection, string backupPath, CancellationToken ct)
    {
        // The lock id is the machine name and process id joined by a colon, for example
        // "HOST:4321", so a leftover dirty flag shows which process set it.
        var lockId = $"{Environment.MachineName}:{Environment.ProcessId}";
        // No transaction is used here, so the flag and backup path are committed independently and
        // stay in place even if a later migration transaction rolls back.
        await connection.ExecuteAsync(
            @"UPDATE __mp_schema_info SET dirty = 1, updated_utc = @now, migration_lock_id = @lock, backup_path = @backup;",
            new { now = DateTime.UtcNow.ToString("O"), @lock = lockId, backup = backupPath });
        _logger.LogInformation("Marked schema state as dirty (backup: {BackupPath}, lock: {LockId})",
            backupPath, lockId);
    }

    public async Task MarkCleanAsync(SqliteConnection connection, int schemaVersion, string appVersion, CancellationToken ct = default)
    {
        // Besides storing the final version, this clears the lock id and backup path.
        // SetCurrentSchemaVersionAsync changes only the version and the time.
        await connection.ExecuteAsync(
            @"UPDATE __mp_schema_info
              SET dirty = 0, schema_version = @version, app_version_last_writer = @appVersion,
                  updated_utc = @now, migration_lock_id = NULL, backup_path = NULL;",
            new { version = schemaVersion, appVersion, now = DateTime.UtcNow.ToString("O") });
        _logger.LogInformation("Marked schema clean at version {Version}", schemaVersion);
    }

    public async Task SetCurrentSchemaVersionAsync(
        SqliteConnection connection, SqliteTransaction transaction, int version, CancellationToken ct = default)
    {
        // The update joins the caller's transaction, so the stored version changes only if that
        // transaction commits.
        await connection.ExecuteAsync(
            @"UPDATE __mp_schema_info SET schema_version = @version, updated_utc = @now;",
            new { version, now = DateTime.UtcNow.ToString("O") }, transaction: transaction);
    }

    public async Task<long> RecordStartAsync(
        SqliteConnection connection, SqliteTransaction transaction, MigrationStep step, string? backupPath = null, CancellationToken ct = default)
    {
        // The batch holds two statements, and the scalar comes from last_insert_rowid(). That row
        // id is the history id to pass to RecordSuccessAsync or RecordFailureAsync. The row starts
        // with success 0 and no completion time, and the direction is stored as the enum name.
        return await connection.ExecuteScalarAsync<long>(
            @"INSERT INTO __mp_migration_history
              (migration_version, migration_name, direction, started_utc, success, from_schema_version, to_schema_version, backup_path)
              VALUES (@version, @name, @direction, @started, 0, @from, @to, @backup);
              SELECT last_insert_rowid();",
            new
            {
                version = step.Migration.Version,
                name = step.Migration.Name,
                direction = step.Direction.ToString(),
                started = DateTime.UtcNow.ToString("O"),
                from = step.FromVersion,
                to = step.ToVersion,
                backup = backupPath
            },
            transaction: transaction);
    }

    /// <summary>
    /// Runs inside the given transaction, so success and completion time are committed only
    /// together with that transaction.
    /// </summary>
    public async Task RecordSuccessAsync(SqliteConnection connection, SqliteTransaction transaction, long historyId, CancellationToken ct = default)
    {
        await connection.ExecuteAsync(
            @"UPDATE __mp_migration_history
              SET success = 1, completed_utc = @completed
              WHERE id = @id;",
            new { completed = DateTime.UtcNow.ToString("O"), id = historyId },
            transaction: transaction);
    }

    /// <summary>
    /// Runs without a transaction and stores the full exception text. If the start row was rolled
    /// back with its transaction, no row matches the id and nothing changes.
    /// </summary>
    public async Task RecordFailureAsync(SqliteConnection connection, long historyId, Exception exception, CancellationToken ct)
    {
        await connection.ExecuteAsync(
            @"UPDATE __mp_migration_history
              SET success = 0, completed_utc = @completed, error_text = @error
              WHERE id = @id;",
            new { completed = DateTime.UtcNow.ToString("O"), id = historyId, error = exception.ToString() });
    }

    public async Task RecordBatchFailureAsync(
        SqliteConnection connection, MigrationDirection direction, Exception exception, CancellationToken ct)
    {
        // The -1 versions and the '__batch_failure' name mark a row that belongs to no single
        // migration. The start and completion times share one timestamp.
        await connection.ExecuteAsync(
            @"INSERT INTO __mp_migration_history
              (migration_version, migration_name, direction, started_utc, completed_utc, success,
               from_schema_version, to_schema_version, error_text)
              VALUES (-1, '__batch_failure', @direction, @now, @now, 0, -1, -1, @error);",
            new { direction = direction.ToString(), now = DateTime.UtcNow.ToString("O"), error = exception.ToString() });
        _logger.LogError(exception, "Recorded batch migration failure");
    }

    /// <summary>
    /// Returns false when no DriveItems table exists and changes nothing in that case. Otherwise it
    /// drops the SchemaVersions table in its own committed transaction and returns true, even when
    /// that table was already missing.
    /// </summary>
    public async Task<bool> DetectPreFrameworkDatabaseAsync(SqliteConnection connection, CancellationToken ct)
    {
        var hasDriveItems = await connection.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='DriveItems';");
        if (hasDriveItems == 0)
        {
            // Not a FenneRia database at all
            return false;
        }

        using var tx = connection.BeginTransaction();
        await connection.ExecuteAsync("DROP TABLE IF EXISTS SchemaVersions;", transaction: tx);
        tx.Commit();
        _logger.LogInformation("Detected pre-framework database, legacy SchemaVersions dropped");
        return true;
    }
}
