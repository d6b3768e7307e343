/*
 * Adds two integer quota columns to DriveAnalytics and drops them on rollback. Each step first
 * checks whether its column exists, so either direction can be re-run after stopping partway.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Add the drive quota total and remaining capacity to existing per-scope
/// analytics snapshots.
/// </summary>
public sealed class M0049_AddDriveQuotaCapacity : IDbMigration
{
    public int Version => 49;
    public string Name => "AddDriveQuotaCapacity";
    public string Description => "Add total and remaining drive quota capacity to analytics snapshots";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // DEFAULT 0 is a constant, which SQLite accepts in ADD COLUMN, and it means snapshot rows
        // that existed before this migration read 0 for both quota columns rather than NULL.
        if (!context.ColumnExists("DriveAnalytics", "QuotaTotalBytes"))
        {
            await context.ExecuteAsync("""
                ALTER TABLE DriveAnalytics ADD COLUMN QuotaTotalBytes INTEGER DEFAULT 0;
                """);
        }

        if (!context.ColumnExists("DriveAnalytics", "QuotaRemainingBytes"))
        {
            await context.ExecuteAsync("""
                ALTER TABLE DriveAnalytics ADD COLUMN QuotaRemainingBytes INTEGER DEFAULT 0;
                """);
        }
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Guarded for idempotent re-run after a partial Down (e.g. a crash
        // between the two statements).
        if (context.ColumnExists("DriveAnalytics", "QuotaRemainingBytes"))
        {
            await context.ExecuteAsync("""
                ALTER TABLE DriveAnalytics DROP COLUMN QuotaRemainingBytes;
                """);
        }

        // QuotaTotalBytes goes last, the reverse of the order UpAsync added the two columns.
        if (context.ColumnExists("DriveAnalytics", "QuotaTotalBytes"))
        {
            await context.ExecuteAsync("""
                ALTER TABLE DriveAnalytics DROP COLUMN QuotaTotalBytes;
                """);
        }
    }
}
