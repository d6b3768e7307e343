/*
 * Adds the RecycleBinSnapshots table, which holds one latest item count per site rather than a
 * history because SiteId is the primary key; DownAsync drops the table and its rows.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0005_AddRecycleBinSnapshots : IDbMigration
{
    public int Version => 5;
    public string Name => "AddRecycleBinSnapshots";
    public string Description => "Add RecycleBinSnapshots table for per-site recycle bin item counts";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // UpdatedAt has no default, so every insert must supply it, while ItemCount falls back to
        // 0.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS RecycleBinSnapshots (
                SiteId TEXT PRIMARY KEY,
                ItemCount INTEGER NOT NULL DEFAULT 0,
                UpdatedAt TEXT NOT NULL
            );
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS RecycleBinSnapshots;");
    }
}
