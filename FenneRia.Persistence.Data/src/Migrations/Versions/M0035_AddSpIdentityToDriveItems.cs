/*
 * Bridges DriveItems to a second identity by adding a nullable SpUniqueId TEXT column and a
 * (DriveId, SpUniqueId) index. Each step is guarded or uses IF NOT EXISTS, so Up can run again.
 * Down always throws, matching IsReversible false.
 */
namespace FenneRia.Persistence.Data.Migrations.Versions;

using FenneRia.Persistence.Data.Migrations.Abstractions;

/// <summary>
/// Add the SharePoint↔Graph identity bridge on DriveItems.
/// Nullable TEXT SpUniqueId + the (DriveId, SpUniqueId) lookup index.
/// NonDestructive additive.
/// </summary>
public sealed class M0035_AddSpIdentityToDriveItems : IDbMigration
{
    public int Version => 35;
    public string Name => "AddSpIdentityToDriveItems";
    public string Description => "Add DriveItems.SpUniqueId SharePoint↔Graph identity bridge - PR-Protect B4b-0";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // SQLite's ADD COLUMN has no IF NOT EXISTS form, so adding SpUniqueId a second time would
        // fail with a duplicate-column error; this check skips the add on a rerun.
        if (!context.ColumnExists("DriveItems", "SpUniqueId"))
        {
            await context.ExecuteAsync("ALTER TABLE DriveItems ADD COLUMN SpUniqueId TEXT");
        }

        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_DriveItems_SpUniqueId ON DriveItems(DriveId, SpUniqueId);");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Removing columns is not supported in SQLite");
}
