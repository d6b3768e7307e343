using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Backup/restore a SQLite database via <c>SqliteConnection.BackupDatabase</c>.
/// Sets journal_mode=DELETE on the backup connection to avoid WAL issues.
/// </summary>
public sealed class DatabaseBackupService : IDatabaseBackupService
{
    private readonly MigrationOptions _options;
    private readonly ILogger _logger;

    public DatabaseBackupService(MigrationOptions options, ILogger<DatabaseBackupService> logger)
    {
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Copies the live database to a new file named by UTC time and schema version, e.g.
    /// fenneria-db-backup-20240101T120000Z-schema-34.db, and returns its path.
    /// </summary>
    public async Task<string> CreateBackupAsync(
        SqliteConnection sourceConnection,
        int currentSchemaVersion,
        CancellationToken ct = default)
    {
        string dbPath = sourceConnection.DataSource
            ?? throw new InvalidOperationException("Cannot determine database path from connection.");

        // With no configured directory, the backup goes next to the database file.
        string backupDir = _options.BackupDirectory
            ?? Path.GetDirectoryName(dbPath)
            ?? throw new InvalidOperationException("Cannot determine backup directory.");

        Directory.CreateDirectory(backupDir);

        // The name has second precision, so two backups in the same second at the same version
        // share a path.
        string timestamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        string backupFileName = $"fenneria-db-backup-{timestamp}-schema-{currentSchemaVersion}.db";
        string backupPath = Path.Combine(backupDir, backupFileName);

        await using var destConnection = new SqliteConnection($"Data Source={backupPath}");
        await destConnection.OpenAsync(ct);

        // Use DELETE journal mode for the backup to avoid WAL issues.
        using (var cmd = destConnection.CreateCommand())
        {
            // Set before the copy so the backup file is written as a single file with no WAL
            // sidecar.
            cmd.CommandText = "PRAGMA journal_mode=DELETE;";
            await cmd.ExecuteNonQueryAsync(ct);
        }

        sourceConnection.BackupDatabase(destConnection);

        _logger.LogInformation(
            "Created backup at {BackupPath} (schema version {Version})",
            backupPath, currentSchemaVersion);

        return backupPath;
    }

    /// <summary>
    /// Overwrites dbPath with the backup. Any connection still open on the file would conflict with
    /// the copy.
    /// </summary>
    public Task RestoreAsync(string backupPath, string dbPath, CancellationToken ct)
    {
        if (!File.Exists(backupPath))
            throw new FileNotFoundException("Backup file not found.", backupPath);

        // Clear connection pool so no connections hold handles to the DB file.
        SqliteConnection.ClearAllPools();

        // Remove WAL/SHM sidecar files if present.
        string walPath = dbPath + "-wal";
        // A leftover WAL from the old database could be replayed onto the restored file, so it and
        // the SHM are removed first.
        string shmPath = dbPath + "-shm";
        if (File.Exists(walPath)) File.Delete(walPath);
        if (File.Exists(shmPath)) File.Delete(shmPath);

        // Copy backup over the DB file.
        File.Copy(backupPath, dbPath, overwrite: true);

        _logger.LogInformation("Restored database from backup {BackupPath}", backupPath);

        return Task.CompletedTask;
    }
}
