using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// A single migration to run, combining the logical operation (<see cref="IDbMigration"/>)
    /// with the direction the runner intends to execute it (Up or Down).
    /// </summary>
    public sealed class MigrationStep
    {
        /// <summary>
        /// The same migration object can appear in Up and Down steps; Direction tells the runner
        /// which side to run.
        /// </summary>
        public IDbMigration Migration { get; }
        public MigrationDirection Direction { get; }
        public int FromVersion { get; }
        public int ToVersion { get; }

        /// <summary>
        /// No checks are made here: FromVersion and ToVersion are stored as given, so a Down step
        /// is expected to carry a ToVersion below its FromVersion.
        /// </summary>
        public MigrationStep(IDbMigration migration, MigrationDirection direction, int fromVersion, int toVersion)
        {
            Migration = migration;
            Direction = direction;
            FromVersion = fromVersion;
            ToVersion = toVersion;
        }
    }
}
