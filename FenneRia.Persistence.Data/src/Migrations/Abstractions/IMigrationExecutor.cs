using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Executes migration plans with backup, dirty-state, and rollback safety controls.
    /// </summary>
    public interface IMigrationExecutor
    {
        /// <summary>
        /// Executes a migration plan and restores the database on unhandled failure.
        /// </summary>
        Task ExecuteAsync(SqliteConnection connection, MigrationPlan plan, string backupPath, CancellationToken ct);
    }
}
