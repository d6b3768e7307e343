using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Coordinates schema migrations for a managed SQLite database.
    /// </summary>
    public interface IDatabaseMigrator
    {
        /// <summary>
        /// Runs all pending migrations for the active database.
        /// </summary>
        Task MigrateAsync(SqliteConnection connection, CancellationToken ct);
    }
}
