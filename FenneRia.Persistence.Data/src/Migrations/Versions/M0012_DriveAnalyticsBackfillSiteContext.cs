using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0012: Add ListId to DriveAnalytics and backfill SiteId, SiteName, LibraryName and
/// ListId on DriveAnalytics from the Jobs table.
///
/// For each DriveId, reads the most recent Job that has non-empty site info
/// and copies SiteId, SiteName, LibraryName, and ListId into DriveAnalytics where
/// SiteId is still empty.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0012_DriveAnalyticsBackfillSiteContext : IDbMigration
{
    public int Version => 12;
    public string Name => "DriveAnalyticsBackfillSiteContext";
    public string Description => "Add ListId to DriveAnalytics and backfill site context from Jobs";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Added before the backfill because the UPDATE below writes ListId.
        await context.ExecuteAsync(@"
            ALTER TABLE DriveAnalytics ADD COLUMN ListId TEXT DEFAULT '';
        ");

        // Each column repeats the same subquery so all four values come from one job: the latest
        // by StartedAt that has both SiteId and SiteName. With no such job, COALESCE writes ''
        // instead of NULL.
        await context.ExecuteAsync(@"
            UPDATE DriveAnalytics
            SET SiteId = COALESCE((
                    SELECT j.SiteId FROM Jobs j
                    WHERE j.DriveId = DriveAnalytics.DriveId
                      AND j.SiteId != '' AND j.SiteName != ''
                    ORDER BY j.StartedAt DESC LIMIT 1
                ), ''),
                SiteName = COALESCE((
                    SELECT j.SiteName FROM Jobs j
                    WHERE j.DriveId = DriveAnalytics.DriveId
                      AND j.SiteId != '' AND j.SiteName != ''
                    ORDER BY j.StartedAt DESC LIMIT 1
                ), ''),
                LibraryName = COALESCE((
                    SELECT j.LibraryName FROM Jobs j
                    WHERE j.DriveId = DriveAnalytics.DriveId
                      AND j.SiteId != '' AND j.SiteName != ''
                    ORDER BY j.StartedAt DESC LIMIT 1
                ), ''),
                ListId = COALESCE((
                    SELECT j.ListId FROM Jobs j
                    WHERE j.DriveId = DriveAnalytics.DriveId
                      AND j.SiteId != '' AND j.SiteName != ''
                    ORDER BY j.StartedAt DESC LIMIT 1
                ), '')
            WHERE COALESCE(SiteId, '') = '';
        ");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        return Task.CompletedTask;
    }
}
