/*
 * Creates the SyncDefinitions and SyncItems tables with three indexes; rollback drops the indexes
 * and then the tables. A SyncItems row points at its definition only through the SyncId text, with
 * no foreign key in the schema.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Phase 2: persistence for sync definitions and the sync item ledger.
/// The tables carry no TenantId column.
/// </summary>
public sealed class M0053_AddSyncPersistence : IDbMigration
{
    public int Version => 53;
    public string Name => "AddSyncPersistence";
    public string Description => "Add tenant-scoped sync definition and sync item ledger tables (Phase 2)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Enabled is an INTEGER defaulting to 1, so a definition inserted without it starts
        // enabled; IntervalMinutes defaults to 0, and Direction, LastSyncStatus and item State are
        // TEXT defaulting to empty.
        await context.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS SyncDefinitions (
                SyncId TEXT PRIMARY KEY,
                SiteId TEXT NOT NULL DEFAULT '',
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NULL,
                ScopePath TEXT NOT NULL DEFAULT '',
                LocalPath TEXT NOT NULL,
                Direction TEXT NOT NULL DEFAULT '',
                Enabled INTEGER NOT NULL DEFAULT 1,
                IntervalMinutes INTEGER NOT NULL DEFAULT 0,
                CreatedUtc TEXT NOT NULL,
                LastSyncUtc TEXT NULL,
                LastSyncStatus TEXT NOT NULL DEFAULT '',
                LastError TEXT NULL
            );

            CREATE TABLE IF NOT EXISTS SyncItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                SyncId TEXT NOT NULL,
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                RelativePath TEXT NOT NULL DEFAULT '',
                RemoteHash TEXT NULL,
                LocalHash TEXT NULL,
                RemoteModifiedUtc TEXT NULL,
                LocalModifiedUtc TEXT NULL,
                SizeBytes INTEGER NOT NULL DEFAULT 0,
                State TEXT NOT NULL DEFAULT '',
                AttemptCount INTEGER NOT NULL DEFAULT 0,
                LastAttemptUtc TEXT NULL,
                LastError TEXT NULL
            );
            """);

        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_SyncItems_Sync ON SyncItems(SyncId);
            """);

        // SyncItems uses a surrogate AUTOINCREMENT Id, so identity lives in this unique index: an
        // insert repeating the same SyncId, DriveId and ItemId fails unless it carries a conflict
        // clause, which is what the upsert by that triple relies on.
        await context.ExecuteAsync("""
            CREATE UNIQUE INDEX IF NOT EXISTS UX_SyncItems_Identity ON SyncItems(SyncId, DriveId, ItemId);
            """);

        // Indexing DriveId serves lookups of the sync definitions attached to one drive.
        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_SyncDefinitions_Drive ON SyncDefinitions(DriveId);
            """);
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        return context.ExecuteAsync("""
            DROP INDEX IF EXISTS IX_SyncDefinitions_Drive;
            DROP INDEX IF EXISTS UX_SyncItems_Identity;
            DROP INDEX IF EXISTS IX_SyncItems_Sync;
            DROP TABLE IF EXISTS SyncItems;
            DROP TABLE IF EXISTS SyncDefinitions;
            """);
    }
}
