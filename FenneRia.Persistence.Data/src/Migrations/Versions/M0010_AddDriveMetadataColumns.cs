/*
 * Version 10 appends nine columns to DriveAnalytics in one batch: quota and item counts, library
 * creation and drive modification times, site and library names, and the last scan mode. Numeric
 * and name columns get defaults, so existing rows read 0, empty strings or 'Incremental' instead
 * of NULL, while the two date columns start out NULL.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0010_AddDriveMetadataColumns: Adds quota, item count, and library context columns
/// to DriveAnalytics for the new library info grid.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0010_AddDriveMetadataColumns : IDbMigration
{
    public int Version => 10;
    public string Name => "AddDriveMetadataColumns";
    public string Description => "Add quota, item count, and library context columns to DriveAnalytics";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            ALTER TABLE DriveAnalytics ADD COLUMN QuotaUsedBytes INTEGER DEFAULT 0;
            ALTER TABLE DriveAnalytics ADD COLUMN QuotaDeletedBytes INTEGER DEFAULT 0;
            ALTER TABLE DriveAnalytics ADD COLUMN ItemCount INTEGER DEFAULT 0;
            ALTER TABLE DriveAnalytics ADD COLUMN LibraryCreatedDate TEXT;
            ALTER TABLE DriveAnalytics ADD COLUMN SiteId TEXT DEFAULT '';
            ALTER TABLE DriveAnalytics ADD COLUMN SiteName TEXT DEFAULT '';
            ALTER TABLE DriveAnalytics ADD COLUMN LibraryName TEXT DEFAULT '';
            ALTER TABLE DriveAnalytics ADD COLUMN LastScanMode TEXT DEFAULT 'Incremental';
            ALTER TABLE DriveAnalytics ADD COLUMN DriveLastModifiedDateTime TEXT;
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // No-op.
        await Task.CompletedTask;
    }
}
