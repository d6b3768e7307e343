using FenneRia.Persistence.Data.Migrations;
using FenneRia.Persistence.Data.Migrations.Abstractions;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0019_AddUsersAndCreatedBy : IDbMigration
{
    public int Version => 19;
    public string Name => "AddUsersAndCreatedBy";
    public string Description => "Add tenant Users replica + Jobs.CreatedByUserId FK";
    public MigrationRisk Risk => MigrationRisk.Destructive; // rebuilds Jobs (FK parent of DriveAnalytics)
    public bool IsReversible => false;

    /// <summary>
    /// Used as both Id and LocalIdentity of the sentinel inserted in step 2. The Jobs SQL spells
    /// the same value as the literal 'system' in the column DEFAULT and in the backfill SELECT.
    /// Changing this constant alone would leave jobs pointing at an Id with no Users row.
    /// </summary>
    public const string SystemUserId = "system";

    /// <summary>
    /// CREATE IF NOT EXISTS leaves a Users table or index that already exists as it is. INSERT OR
    /// IGNORE skips the sentinel when its Id, or the unique LocalIdentity, is already taken. If
    /// another row already holds LocalIdentity 'system' under a different Id, no 'system' row is
    /// added and the copied jobs fail the later check. The Email index is partial and covers only
    /// non-null addresses.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // 1. Create Users table (tenant Users replica).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS Users (
                Id            TEXT PRIMARY KEY,
                LocalIdentity TEXT NOT NULL,
                Email         TEXT,
                DisplayName   TEXT,
                ObjectId      TEXT,
                GraphTenantId TEXT,
                FirstSeenAt   TEXT NOT NULL,
                LastSeenAt    TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_LocalIdentity
                ON Users (LocalIdentity);
            CREATE INDEX IF NOT EXISTS IX_Users_Email
                ON Users (Email) WHERE Email IS NOT NULL;
        ", null);

        // 2. Sentinel row 'system' — owner of the jobs that existed before this migration.
        await context.ExecuteAsync(@"
            INSERT OR IGNORE INTO Users (Id, LocalIdentity, DisplayName, FirstSeenAt, LastSeenAt)
            VALUES (@Id, @LocalIdentity, @DisplayName, @Now, @Now);",
            new { Id = SystemUserId, LocalIdentity = SystemUserId, DisplayName = "System", Now = DateTime.UtcNow.ToString("o") });

        // 3. Rebuild Jobs with CreatedByUserId column + backfill. Must preserve CreatedAt exactly.
        await context.ExecuteAsync(@"
            CREATE TABLE Jobs_new (
                JobId TEXT PRIMARY KEY,
                JobType INTEGER NOT NULL,
                DriveId TEXT NOT NULL,
                Status INTEGER NOT NULL DEFAULT 0,
                Progress INTEGER DEFAULT 0,
                ProgressMessage TEXT DEFAULT '',
                StartedAt TEXT NOT NULL,
                CompletedAt TEXT,
                ErrorMessage TEXT,
                CheckpointJson TEXT,
                RequestJson TEXT,
                FilePath TEXT DEFAULT '',
                FileName TEXT DEFAULT '',
                ScopePath TEXT DEFAULT '',
                Silent INTEGER DEFAULT 0,
                ResultJson TEXT,
                FailureReason INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                CreatedByUserId TEXT NOT NULL DEFAULT 'system',
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE RESTRICT,
                FOREIGN KEY (CreatedByUserId) REFERENCES Users(Id) ON DELETE RESTRICT
            );
            INSERT INTO Jobs_new (
                JobId, JobType, DriveId, Status, Progress, ProgressMessage,
                StartedAt, CompletedAt, ErrorMessage, CheckpointJson, RequestJson,
                FilePath, FileName, ScopePath, Silent, ResultJson, FailureReason,
                CreatedAt, ModifiedAt, CreatedByUserId)
            SELECT
                JobId, JobType, DriveId, Status, Progress, ProgressMessage,
                StartedAt, CompletedAt, ErrorMessage, CheckpointJson, RequestJson,
                FilePath, FileName, ScopePath, Silent, ResultJson, FailureReason,
                CreatedAt, ModifiedAt, 'system'
            FROM Jobs;
            DROP TABLE Jobs;
            ALTER TABLE Jobs_new RENAME TO Jobs;
            CREATE INDEX IF NOT EXISTS IX_Jobs_Drive ON Jobs (DriveId, StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_StartedAt ON Jobs (StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Status ON Jobs (Status);
            CREATE INDEX IF NOT EXISTS IX_Jobs_CreatedByUserId ON Jobs (CreatedByUserId);
        ", null);

        // 4. FK integrity verification — mirrors M0017's pattern.
        var violations = (await context.QueryAsync<(string Table, long Rowid, string Parent, long Oid)>(
            "PRAGMA foreign_key_check;", null)).ToList();
        // Would list jobs whose DriveId has no Libraries row, creators missing from Users, or
        // DriveAnalytics rows whose JobId lost its parent during the rebuild.
        if (violations.Count > 0)
        {
            var details = string.Join("; ", violations.Select(v => $"{v.Table} rowid={v.Rowid} → {v.Parent}"));
            // Stops UpAsync before the log line, with the violation count and list in the message.
            throw new InvalidOperationException(
                $"Foreign-key integrity check failed after M0019 rebuild ({violations.Count} violations): {details}");
        }

        context.Logger.LogInformation("M0019: Users replica + Jobs.CreatedByUserId FK active");
    }

    /// <summary>
    /// Returns an already completed task without running SQL; Users and the new Jobs column stay in
    /// place.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct) => Task.CompletedTask;
}
