/*
 * Adds the SavedViews table, where each row is a named filter stored as JSON text and tied to a
 * drive by DriveId, plus an index on DriveId.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0002_AddSavedViews : IDbMigration
{
    public int Version => 2;
    public string Name => "AddSavedViews";
    public string Description => "Add SavedViews table for persisting user-defined filtered views";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // AUTOINCREMENT stops SQLite from reusing the Id of a deleted view. Nothing makes Name
        // unique, so one drive may hold several views with the same name.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS SavedViews (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                FilterJson TEXT NOT NULL DEFAULT '{}',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );

            CREATE INDEX IF NOT EXISTS IX_SavedViews_Drive ON SavedViews (DriveId);
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS SavedViews;");
    }
}
