/*
 * Removes the OperationResults table and any rows in it, which is why Risk is Destructive. IF
 * EXISTS makes Up a no-op when the table is already gone. Down always throws, so this migration
 * can't bring the dropped data back.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// TECH_DEBT #2: drop the dead OperationResults table (no production writer).
/// </summary>
public sealed class M0040_DropOperationResults : IDbMigration
{
    public int Version => 40;
    public string Name => "DropOperationResults";
    public string Description => "Drop the dead OperationResults table (no production writer; TECH_DEBT #2)";
    public MigrationRisk Risk => MigrationRisk.Destructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS OperationResults;");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Dropping tables is not supported in SQLite");
}
