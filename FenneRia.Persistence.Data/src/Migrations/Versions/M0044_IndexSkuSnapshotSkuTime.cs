using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// I004/A002: index M365SubscribedSkuSnapshot(SkuId, ScannedAtUtc DESC) so
/// the per-SKU "latest snapshot" query rides an index instead of a full
/// table scan.
/// </summary>
public sealed class M0044_IndexSkuSnapshotSkuTime : IDbMigration
{
    public int Version => 44;
    public string Name => "IndexSkuSnapshotSkuTime";
    public string Description
        => "Add composite index IX_M365SubscribedSkuSnapshot_Sku_Time on M365SubscribedSkuSnapshot(SkuId, ScannedAtUtc DESC) - I004/A002";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The DESC time column lets the newest snapshot for one SkuId be the first index entry.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_M365SubscribedSkuSnapshot_Sku_Time ON M365SubscribedSkuSnapshot(SkuId, ScannedAtUtc DESC);");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(
            "DROP INDEX IF EXISTS IX_M365SubscribedSkuSnapshot_Sku_Time;");
    }
}
