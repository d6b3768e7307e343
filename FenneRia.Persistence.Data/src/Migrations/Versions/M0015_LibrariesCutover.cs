using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0015: Drop the denormalized site context columns from DriveAnalytics and Jobs
/// now that all reads and writes go through the Libraries table.
///
/// Drops (4 columns each table, 8 total):
///   - SiteId
///   - SiteName
///   - LibraryName
///   - ListId
///
/// SQLite has supported DROP COLUMN since 3.35.0 (2021-03-12).
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0015_LibrariesCutover : IDbMigration
{
    public int Version => 15;
    public string Name => "LibrariesCutover";
    public string Description => "Drop denormalized site context columns from DriveAnalytics and Jobs; reads/writes now go through Libraries";
    public MigrationRisk Risk => MigrationRisk.Destructive;
    /// <summary>
    /// Depends on M0014 having populated Libraries; after this runs the site context exists only
    /// there.
    /// </summary>
    public bool IsReversible => false;      // No clean way to re-derive lost denormalized values

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Requires SQLite 3.35.0 or later; on an older engine the first DROP COLUMN fails. Any
        // index or view that still references a dropped column also makes the drop fail.
        await context.ExecuteAsync(@"
            ALTER TABLE DriveAnalytics DROP COLUMN SiteId;
            ALTER TABLE DriveAnalytics DROP COLUMN SiteName;
            ALTER TABLE DriveAnalytics DROP COLUMN LibraryName;
            ALTER TABLE DriveAnalytics DROP COLUMN ListId;
            ALTER TABLE Jobs DROP COLUMN SiteId;
            ALTER TABLE Jobs DROP COLUMN SiteName;
            ALTER TABLE Jobs DROP COLUMN ListId;
            ALTER TABLE Jobs DROP COLUMN LibraryName;
        ");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Not reversible — the dropped values cannot be re-derived.
        return Task.CompletedTask;
    }
}
