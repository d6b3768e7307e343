/*
 * Creates the per-site recycle bin cache table and its two lookup indexes when version 6 is
 * applied, and drops the table again on rollback. Both directions use IF NOT EXISTS or IF EXISTS,
 * so a rerun after a partial run succeeds on a table that already exists or is already gone.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0006: Add RecycleBinItems table for per-site recycle bin item metadata.
/// Caches items from Microsoft Graph getDeletedItems for originalLocation resolution
/// and delta-based remediation.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0006_AddRecycleBinItems : IDbMigration
{
    public int Version => 6;
    public string Name => "AddRecycleBinItems";
    public string Description => "Add RecycleBinItems table for per-site recycle bin item cache";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The composite key (SiteId, ItemId) lets one item ID appear under several sites while
        // rejecting a second row for the same site and item. Both indexes lead with SiteId, so
        // lookups by name or by deletion time stay within one site.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS RecycleBinItems (
                SiteId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                Name TEXT NOT NULL,
                DirName TEXT,
                ItemType INTEGER NOT NULL,
                DeletedDateTime TEXT,
                DeletedBy TEXT,
                DeletedByName TEXT,
                Size INTEGER,
                SiteUrl TEXT,
                WebUrl TEXT,
                ParentId TEXT,
                PRIMARY KEY (SiteId, ItemId)
            );

            CREATE INDEX IF NOT EXISTS idx_recyclebin_siteid_name
                ON RecycleBinItems(SiteId, Name);
            CREATE INDEX IF NOT EXISTS idx_recyclebin_siteid_deleted
                ON RecycleBinItems(SiteId, DeletedDateTime);
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // In SQLite, dropping the table also removes both indexes created in UpAsync.
        await context.ExecuteAsync("DROP TABLE IF EXISTS RecycleBinItems;");
    }
}
