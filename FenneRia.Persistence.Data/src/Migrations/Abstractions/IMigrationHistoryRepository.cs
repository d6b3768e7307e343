using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Persists and reads migration state and history records.
    /// </summary>
    public interface IMigrationHistoryRepository
    {
        /// <summary>
        /// Creates framework tables and default metadata when absent.
        /// </summary>
        Task EnsureTablesExistAsync(SqliteConnection connection, CancellationToken ct);

        /// <summary>
        /// Gets current schema version.
        /// </summary>
        Task<int> GetCurrentSchemaVersionAsync(SqliteConnection connection, CancellationToken ct);

        /// <summary>
        /// Gets dirty-state flag.
        /// </summary>
        Task<bool> IsDirtyAsync(SqliteConnection connection, CancellationToken ct);

        /// <summary>
        /// Marks the database dirty and records the current backup path.
        /// </summary>
        Task MarkDirtyAsync(SqliteConnection connection, string backupPath, CancellationToken ct);

        /// <summary>
        /// Marks the database clean and records app/schema metadata.
        /// </summary>
        Task MarkCleanAsync(SqliteConnection connection, int schemaVersion, string appVersion, CancellationToken ct);

        /// <summary>
        /// Updates the current schema version.
        /// </summary>
        Task SetCurrentSchemaVersionAsync(SqliteConnection connection, SqliteTransaction transaction, int version, CancellationToken ct);

        /// <summary>
        /// Inserts a running history row and returns its identifier.
        /// </summary>
        Task<long> RecordStartAsync(SqliteConnection connection, SqliteTransaction transaction, MigrationStep step, string backupPath, CancellationToken ct);

        /// <summary>
        /// Marks a history row as successful.
        /// </summary>
        Task RecordSuccessAsync(SqliteConnection connection, SqliteTransaction transaction, long historyId, CancellationToken ct);

        /// <summary>
        /// Marks a history row as failed.
        /// </summary>
        Task RecordFailureAsync(
            SqliteConnection connection,
            long historyId,
            Exception exception,
            CancellationToken ct);

        /// <summary>
        /// Records a batch-level failure (outside a single-step context) into MigrationHistory.
        /// Uses versionFrom=-1 as a sentinel for batch failures.
        /// </summary>
        Task RecordBatchFailureAsync(SqliteConnection connection, MigrationDirection direction, Exception exception, CancellationToken ct);

        /// <summary>
        /// Returns true when the database has non-empty user tables but SchemaMetadata has
        /// no CurrentSchemaVersion row — the signature of a pre-framework database produced by
        /// an older version of the software whose version cannot be reliably reconstructed.
        /// </summary>
        Task<bool> DetectPreFrameworkDatabaseAsync(SqliteConnection connection, CancellationToken ct);
    }
}
