namespace FenneRia.Persistence.Data.Migrations.Abstractions;

/// <summary>
/// Configuration for the migration framework.
/// </summary>
public sealed class MigrationOptions
{
    /// <summary>
    /// If true, the migrator takes a single pre-migration backup before applying changes.
    /// Default: true.
    /// </summary>
    public bool AutoBackupEnabled { get; init; } = true;

    /// <summary>
    /// If true, the migrator automatically restores the file from backup on migration failure.
    /// Default: false for safety.
    /// </summary>
    public bool AutoRestoreOnFailure { get; init; }

    /// <summary>
    /// Directory where automatic migration backups are stored.
    /// If null, backups are stored next to the database file in a "backups" subdirectory.
    /// Only affects automatic operational backups, not user-initiated backups.
    /// </summary>
    public string? BackupDirectory { get; init; }

    /// <summary>
    /// Minimum schema version that can be upgraded.
    /// Upgrades from an older version are blocked.
    /// Default: 1 (fresh databases).
    /// </summary>
    public int MinimumSupportedSchemaVersion { get; init; } = 1;

    /// <summary>
    /// Minimum schema version that can be downgraded to.
    /// Downgrades past this version are blocked.
    /// Default: 1.
    /// </summary>
    public int MinimumRollbackSchemaVersion { get; init; } = 1;

    /// <summary>
    /// Busy timeout applied to migration connections. Long enough to tolerate checkpoints.
    /// </summary>
    public TimeSpan BusyTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
