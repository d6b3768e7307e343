using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0014: Add Libraries reference table and backfill from the existing
/// DriveAnalytics and Jobs sources.
///
/// Why: SharePoint libraries are stable identities — once a document library
/// exists in SharePoint, its drive ID, list ID, and library name don't
/// change (or barely do). The Libraries table centralizes that reference data
/// so there is one authoritative place to look up library identity by drive ID.
///
/// Note: this migration ONLY adds + backfills; the source columns on
/// DriveAnalytics and Jobs are left in place.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0014_AddLibraries : IDbMigration
{
    public int Version => 14;
    public string Name => "AddLibraries";
    public string Description => "Add Libraries reference table and backfill from DriveAnalytics + Jobs";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // 1. Create the Libraries table.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Libraries (
                DriveId       TEXT PRIMARY KEY,
                SiteId        TEXT NOT NULL,
                ListId        TEXT NOT NULL DEFAULT '',
                LibraryName   TEXT NOT NULL DEFAULT '',
                DiscoveredAt  TEXT NOT NULL,
                UpdatedAt     TEXT NOT NULL,
                RetiredAt     TEXT
            );

            CREATE INDEX IF NOT EXISTS IX_Libraries_SiteId ON Libraries (SiteId);
        ");

        // 2. Backfill from DriveAnalytics.
        await context.ExecuteAsync(@"
            INSERT OR IGNORE INTO Libraries (DriveId, SiteId, ListId, LibraryName, DiscoveredAt, UpdatedAt)
            SELECT DriveId,
                   SiteId,
                   COALESCE(ListId, ''),
                   COALESCE(LibraryName, ''),
                   COALESCE(ComputedAt, datetime('now')),
                   COALESCE(ComputedAt, datetime('now'))
            FROM DriveAnalytics
            WHERE SiteId != '';
        ");

        // 3. Backfill from Jobs for drive IDs that exist in the jobs table but
        //    not yet in Libraries. Picks the most recent Job per DriveId.
        await context.ExecuteAsync(@"
            INSERT OR IGNORE INTO Libraries (DriveId, SiteId, ListId, LibraryName, DiscoveredAt, UpdatedAt)
            SELECT j.DriveId,
                   j.SiteId,
                   COALESCE(j.ListId, ''),
                   COALESCE(j.LibraryName, ''),
                   j.StartedAt,
                   j.StartedAt
            FROM Jobs j
            WHERE j.SiteId != ''
              AND j.DriveId NOT IN (SELECT DriveId FROM Libraries)
              AND j.StartedAt = (
                  SELECT MAX(j2.StartedAt) FROM Jobs j2
                  WHERE j2.DriveId = j.DriveId AND j2.SiteId != ''
              );
        ");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // One-way additive migration.
        return Task.CompletedTask;
    }
}
