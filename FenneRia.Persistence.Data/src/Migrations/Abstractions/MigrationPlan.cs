using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Ordered list of migration steps to execute, and the overall direction.
    /// An empty plan means nothing needs to happen.
    /// </summary>
    public sealed class MigrationPlan
    {
        /// <summary>
        /// Steps run in list order; the runner reads this list as is, so callers must supply steps
        /// already sorted for the chosen direction.
        /// </summary>
        public IReadOnlyList<MigrationStep> Steps { get; }
        public MigrationDirection Direction { get; }

        public MigrationPlan(IReadOnlyList<MigrationStep> steps, MigrationDirection direction)
        {
            Steps = steps;
            Direction = direction;
        }

        /// <summary>
        /// False for Empty, which callers treat as "nothing to do" rather than an error.
        /// </summary>
        public bool HasSteps => Steps.Count > 0;

        /// <summary>A pre-constructed empty plan — no migrations to run.</summary>
        public static MigrationPlan Empty { get; } =
            new MigrationPlan(Array.Empty<MigrationStep>(), MigrationDirection.Up);
    }
}
