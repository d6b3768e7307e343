/*
 * Adds the PinnedSites table, with at most one row per SiteId, the time the site was pinned and a
 * sort position defaulting to 0; DownAsync drops it with its rows.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0004_AddPinnedSites : IDbMigration
{
    public int Version => 4;
    public string Name => "AddPinnedSites";
    public string Description => "Add PinnedSites table for per-tenant favorited sites";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // SiteId is the only key, so pinning a site again conflicts with its existing row instead
        // of adding a second one.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS PinnedSites (
                SiteId TEXT PRIMARY KEY,
                PinnedAt TEXT NOT NULL,
                SortOrder INTEGER NOT NULL DEFAULT 0
            );
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS PinnedSites;");
    }
}
