using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Enumerates migration risk classifications used for planning and operator warnings.
    /// </summary>
    public enum MigrationRisk
    {
        /// <summary>
        /// Adds or changes schema without losing existing data.
        /// </summary>
        NonDestructive,
        /// <summary>
        /// May remove or rewrite existing data, so the run should warn the operator before it
        /// starts.
        /// </summary>
        Destructive,
        /// <summary>
        /// Cannot be undone by a down step, so a backup is the only way to roll back.
        /// </summary>
        Irreversible
    }

    /// <summary>
    /// Defines a versioned, typed migration step.
    /// </summary>
    public interface IDbMigration
    {
        /// <summary>
        /// Gets the target schema version for this migration.
        /// </summary>
        int Version { get; }

        /// <summary>
        /// Gets the migration name.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the optional human-readable description of the migration.
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Gets the migration risk classification.
        /// </summary>
        MigrationRisk Risk { get; }

        /// <summary>
        /// Gets a value indicating whether the migration defines a down implementation.
        /// </summary>
        bool IsReversible { get; }

        /// <summary>
        /// Applies migration changes.
        /// </summary>
        Task UpAsync(MigrationContext context, CancellationToken ct = default);

        /// <summary>
        /// Rolls back migration changes.
        /// </summary>
        Task DownAsync(MigrationContext context, CancellationToken ct);
    }
}
