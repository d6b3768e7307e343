namespace FenneRia.Persistence.Data.Migrations.Abstractions
{
    /// <summary>
    /// Enumerates migration directions used in planning and history tracking.
    /// </summary>
    public enum MigrationDirection
    {
        /// <summary>
        /// Moves the schema to a newer version through UpAsync.
        /// </summary>
        Up,
        /// <summary>
        /// Moves the schema to an older version through DownAsync. Only migrations with
        /// IsReversible set can take this direction.
        /// </summary>
        Down
    }
}
