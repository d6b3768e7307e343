/*
 * Adds four nullable health columns to IndexedScopes on the way up and removes them on the way
 * down. UpAsync probes each column with ColumnExists before its ALTER TABLE, so a database that
 * already has some of the columns only receives the missing ones. DownAsync drops them under the
 * same guards, in the reverse of the order they were added.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Adds per-drive index-health columns (G007). All four are nullable: NULL
/// means "unknown / never recorded" — SQLite's ALTER TABLE ADD COLUMN forbids a
/// non-constant default, and a freshly scoped drive genuinely has no health
/// record until its first job runs.
/// </summary>
public sealed class M0047_AddDriveScanHealthColumns : IDbMigration
{
    public int Version => 47;
    public string Name => "AddDriveScanHealthColumns";
    public string Description => "Add nullable per-drive index-health columns (LastScanStatus, LastErrorCategory, LastErrorAt, LastSuccessfulScanAt) to IndexedScopes";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Each column gets its own check and statement because SQLite's ADD COLUMN takes one
        // column per statement and has no IF NOT EXISTS clause.
        if (!context.ColumnExists("IndexedScopes", "LastScanStatus"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes ADD COLUMN LastScanStatus TEXT;");
        }

        if (!context.ColumnExists("IndexedScopes", "LastErrorCategory"))
        {
            // LastErrorCategory is INTEGER while the other three columns are TEXT, so the category
            // is held as a number and the status and both timestamps as text.
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes ADD COLUMN LastErrorCategory INTEGER;");
        }

        if (!context.ColumnExists("IndexedScopes", "LastErrorAt"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes ADD COLUMN LastErrorAt TEXT;");
        }

        if (!context.ColumnExists("IndexedScopes", "LastSuccessfulScanAt"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes ADD COLUMN LastSuccessfulScanAt TEXT;");
        }
    }

    /// <summary>
    /// Rollback leaves the rest of IndexedScopes intact, but any health values written into these
    /// four columns are discarded with them.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Guarded for idempotent re-run after a partial Down.
        if (context.ColumnExists("IndexedScopes", "LastSuccessfulScanAt"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes DROP COLUMN LastSuccessfulScanAt;");
        }

        if (context.ColumnExists("IndexedScopes", "LastErrorAt"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes DROP COLUMN LastErrorAt;");
        }

        if (context.ColumnExists("IndexedScopes", "LastErrorCategory"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes DROP COLUMN LastErrorCategory;");
        }

        if (context.ColumnExists("IndexedScopes", "LastScanStatus"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE IndexedScopes DROP COLUMN LastScanStatus;");
        }
    }
}
