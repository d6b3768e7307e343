using System.Collections.Generic;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Indexes and serves migration definitions.
    /// </summary>
    public interface IMigrationRegistry
    {
        /// <summary>
        /// Gets all migrations sorted by version.
        /// </summary>
        IReadOnlyList<IDbMigration> AllMigrations { get; }

        /// <summary>
        /// Gets the maximum supported version.
        /// </summary>
        int MaxVersion { get; }

        /// <summary>
        /// Resolves a migration by version.
        /// </summary>
        IDbMigration GetByVersion(int version);
    }
}
