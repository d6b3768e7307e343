/*
 * Version 11 moves pin state out of PinnedSites into three new Sites columns and then drops
 * PinnedSites. Order matters: the columns are added first so the copy can write to them, pinned
 * sites missing from Sites are inserted, existing Sites rows are updated from PinnedSites, and
 * only after that is the source table dropped.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0011: Merge PinnedSites into Sites table and drop PinnedSites.
///
/// Adds IsPinned, PinnedAt, and PinnedSortOrder columns to Sites,
/// migrates existing pinned rows, then drops the now-redundant PinnedSites table.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0011_ConsolidateSiteRepository : IDbMigration
{
    public int Version => 11;
    public string Name => "ConsolidateSiteRepository";
    public string Description => "Merge PinnedSites into Sites table; drop PinnedSites";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            ALTER TABLE Sites ADD COLUMN IsPinned INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE Sites ADD COLUMN PinnedAt TEXT;
            ALTER TABLE Sites ADD COLUMN PinnedSortOrder INTEGER;
        ");

        // A pinned site with no Sites row gets an empty name and URL and uses PinnedAt as both its
        // discovery and update time. The NOT EXISTS filter keeps the insert from duplicating
        // existing rows. The UPDATE then marks rows as pinned through correlated lookups; rows
        // just inserted match it too and receive the same values again.
        await context.ExecuteAsync(@"
            INSERT INTO Sites (SiteId, SiteName, SiteUrl, DiscoveredAt, UpdatedAt,
                IsPinned, PinnedAt, PinnedSortOrder)
            SELECT
                p.SiteId,
                '' AS SiteName,
                '' AS SiteUrl,
                p.PinnedAt AS DiscoveredAt,
                p.PinnedAt AS UpdatedAt,
                1 AS IsPinned,
                p.PinnedAt,
                p.SortOrder
            FROM PinnedSites p
            WHERE NOT EXISTS (SELECT 1 FROM Sites s WHERE s.SiteId = p.SiteId);

            UPDATE Sites
            SET IsPinned = 1,
                PinnedAt = (SELECT PinnedAt FROM PinnedSites WHERE SiteId = Sites.SiteId),
                PinnedSortOrder = (SELECT SortOrder FROM PinnedSites WHERE SiteId = Sites.SiteId)
            WHERE EXISTS (SELECT 1 FROM PinnedSites WHERE SiteId = Sites.SiteId);
        ");

        await context.ExecuteAsync("DROP TABLE IF EXISTS PinnedSites;");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
