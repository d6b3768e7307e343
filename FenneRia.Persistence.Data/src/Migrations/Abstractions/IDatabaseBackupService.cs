using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Captures and restores SQLite database backups used by the migration framework.
    /// </summary>
    public interface IDatabaseBackupService
    {
        /// <summary>
        /// Creates an online SQLite backup (including WAL content) and returns the backup file path.
        /// </summary>
        Task<string> CreateBackupAsync(SqliteConnection sourceConnection, int currentSchemaVersion, CancellationToken ct);

        /// <summary>
        /// Restores database file state from a backup path.
        /// </summary>
        Task RestoreAsync(string backupPath, string dbPath, CancellationToken ct);
    }
}
