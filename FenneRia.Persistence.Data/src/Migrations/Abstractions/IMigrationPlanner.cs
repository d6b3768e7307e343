using System.Collections.Generic;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Builds migration plans from a current version to a requested target version.
    /// </summary>
    public interface IMigrationPlanner
    {
        /// <summary>
        /// Produces an up or down migration plan between versions.
        /// </summary>
        MigrationPlan BuildPlan(int currentVersion, int targetVersion, IReadOnlyList<IDbMigration> migrations);
    }
}
