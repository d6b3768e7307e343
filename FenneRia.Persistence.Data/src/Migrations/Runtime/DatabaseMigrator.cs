/*
 * Brings one SQLite database to the highest version in the registry. The steps run in order: make
 * sure the history tables exist, read the dirty flag and the current version, have the planner
 * build the steps, optionally back up the file, set the dirty flag, pass the plan to the executor,
 * and then clear the flag with the final version. The dirty flag surrounds the whole batch, so a
 * run that stops partway is still flagged on the next start. On failure the batch is recorded, the
 * file may be restored from the backup, and the original exception is rethrown.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Runtime;

/// <summary>
/// Orchestrates database migrations: backup, planning, execution, and state tracking.
/// </summary>
public sealed class DatabaseMigrator : IDatabaseMigrator
{
    private readonly IMigrationRegistry _registry;
    private readonly IMigrationPlanner _planner;
    private readonly IMigrationExecutor _executor;
    private readonly IMigrationHistoryRepository _history;
    private readonly IDatabaseBackupService _backupService;
    private readonly MigrationOptions _options;
    private readonly ILogger _logger;
    private readonly string? _appVersion;

    public DatabaseMigrator(
        IMigrationRegistry registry,
        IMigrationPlanner planner,
        IMigrationExecutor executor,
        IMigrationHistoryRepository history,
        IDatabaseBackupService backupService,
        MigrationOptions options,
        ILogger<DatabaseMigrator> logger,
        string? appVersion = null)
    {
        _registry = registry;
        _planner = planner;
        _executor = executor;
        _history = history;
        _backupService = backupService;
        _options = options;
        _logger = logger;
        _appVersion = appVersion;
    }

    public async Task MigrateAsync(SqliteConnection connection, CancellationToken ct)
    {
        // The target is always the registry's highest version. A downgrade plan therefore results
        // only when the stored version is above it.
        var targetVersion = _registry.MaxVersion;
        // MaxVersion is 0 only for an empty registry, so at least one migration must be registered
        // before anything runs.
        if (targetVersion == 0)
        {
            throw new InvalidOperationException(
                "Migration registry is empty. At least one migration is required.");
        }

        _logger.LogInformation("Migration started. Target schema version: {Target}", targetVersion);

        await _history.EnsureTablesExistAsync(connection, ct);

        // Check for dirty state from a previous failed migration
        var isDirty = await _history.IsDirtyAsync(connection, ct);
        // A dirty flag only produces a warning here. Each step's version change is committed
        // together with its schema change, so the stored version reflects the steps that actually
        // completed.
        if (isDirty)
        {
            _logger.LogWarning(
                "Database is in dirty state from a previous failed migration. " +
                "Proceeding from last committed schema version.");
        }

        var currentVersion = await _history.GetCurrentSchemaVersionAsync(connection, ct);

        // If currentVersion is 0 but the DB has tables, it is a pre-framework database
        if (currentVersion == 0)
        {
            await _history.DetectPreFrameworkDatabaseAsync(connection, ct);
        }

        _logger.LogInformation(
            "Current schema version: {Current}, target: {Target}", currentVersion, targetVersion);

        // The planner receives the full sorted list. For example, current 3 and target 5 gives the
        // steps 3→4 and 4→5.
        var plan = _planner.BuildPlan(currentVersion, targetVersion, _registry.AllMigrations);

        // With nothing to run, this returns before any backup is taken or the dirty flag is set.
        if (!plan.HasSteps)
        {
            // No schema work pending. If a prior failed attempt left the dirty flag set,
            // the schema is already at the target version — clear the stale dirty flag.
            if (await _history.IsDirtyAsync(connection, ct))
            {
                _logger.LogWarning(
                    "Clearing stale dirty flag — schema is already at target version {Version}",
                    currentVersion);
                // The flag is cleared with the unchanged current version, because no step ran that
                // could have moved it.
                await _history.MarkCleanAsync(connection, currentVersion, _appVersion, ct);
            }
            _logger.LogInformation(
                "Schema is up to date at version {Version}. No migrations needed.", currentVersion);
            return;
        }

        // Auto-backup before running migrations on a file database
        string? backupPath = null;
        var dbPath = connection.DataSource;
        // The backup is skipped when there is no file to copy, either because the data source is
        // empty or because it is SQLite's ":memory:" name. In that case backupPath stays null.
        if (_options.AutoBackupEnabled && !string.IsNullOrEmpty(dbPath) && dbPath != ":memory:")
        {
            backupPath = await _backupService.CreateBackupAsync(connection, currentVersion, ct);
            _logger.LogInformation("Pre-migration backup created at {BackupPath}", backupPath);
        }

        // Mark as dirty before attempting migrations
        await _history.MarkDirtyAsync(connection, backupPath, ct);

        try
        {
            await _executor.ExecuteAsync(connection, plan, backupPath, ct);

            // Compute final schema version from the last step
            var finalVersion = plan.Steps[^1].ToVersion;
            await _history.MarkCleanAsync(connection, finalVersion, _appVersion, ct);

            _logger.LogInformation(
                "Migration batch completed successfully. Schema version: {From} → {To}",
                currentVersion, finalVersion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Migration batch failed");
            // Recording the batch failure has its own try, so an error while logging cannot
            // replace the migration exception that is rethrown below.
            try
            {
                await _history.RecordBatchFailureAsync(connection, plan.Direction, ex, ct);
            }
            catch (Exception logEx)
            {
                _logger.LogWarning(logEx, "Failed to record batch failure in migration history");
            }

            // Optionally restore from backup automatically
            if (_options.AutoRestoreOnFailure && backupPath is not null && !string.IsNullOrEmpty(dbPath))
            {
                _logger.LogWarning(
                    "Auto-restoring database from backup {BackupPath}", backupPath);
                // The connection is closed and disposed and all pools are cleared so that no open
                // handle holds the file while RestoreAsync overwrites it. The caller's connection
                // cannot be used after this.
                connection.Close();
                connection.Dispose();
                SqliteConnection.ClearAllPools();
                await _backupService.RestoreAsync(backupPath, dbPath, ct);
            }

            // A bare throw keeps the original exception and its stack trace. The dirty flag stays
            // set for the next run.
            throw;
        }
    }
}
