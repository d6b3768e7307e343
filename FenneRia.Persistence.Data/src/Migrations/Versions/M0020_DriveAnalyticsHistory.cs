using FenneRia.Persistence.Data.Migrations;
using FenneRia.Persistence.Data.Migrations.Abstractions;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0020_DriveAnalyticsHistory : IDbMigration
{
    public int Version => 20;
    public string Name => "DriveAnalyticsHistory";
    public string Description =>
        "Convert DriveAnalytics to append-only history table (composite PK on DriveId+ComputedAt)";
    public MigrationRisk Risk => MigrationRisk.Destructive; // PK change rebuilds DriveAnalytics (FK child)
    public bool IsReversible => false;

    /// <summary>
    /// The copy cannot collide on the new key. The old table had DriveId alone as its primary key,
    /// so each (DriveId, ComputedAt) pair read from it is distinct. Afterwards, a second row for a
    /// drive with a new ComputedAt adds history, while the same DriveId and ComputedAt still
    /// conflicts. Deleting a library still cascades to all of its rows, and LastScanDepth keeps its
    /// RESTRICT reference to ScanDepthRef. IX_DriveAnalytics_DriveLatest orders each drive's rows
    /// newest first, so a drive's latest row is the first entry it finds.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // SQLite can't ALTER a PRIMARY KEY — 12-step rebuild with composite PK (DriveId, ComputedAt).
        // JobId becomes nullable; deleting a job sets it to NULL on its history rows.
        await context.ExecuteAsync(@"
            CREATE TABLE DriveAnalytics_new (
                DriveId TEXT NOT NULL,
                ComputedAt TEXT NOT NULL,
                JobId TEXT,
                FileCount INTEGER NOT NULL DEFAULT 0,
                FileSizeSum INTEGER NOT NULL DEFAULT 0,
                FolderCount INTEGER NOT NULL DEFAULT 0,
                FileStaleCount30d INTEGER NOT NULL DEFAULT 0,
                FileStaleCount1y INTEGER NOT NULL DEFAULT 0,
                FileStaleCount2y INTEGER NOT NULL DEFAULT 0,
                FileStaleSizeSum2y INTEGER NOT NULL DEFAULT 0,
                FileDuplicateGroupCount INTEGER NOT NULL DEFAULT 0,
                FileDuplicateFileCount INTEGER NOT NULL DEFAULT 0,
                FileDuplicateReclaimableBytes INTEGER NOT NULL DEFAULT 0,
                FileMetadataCustomFieldCount INTEGER NOT NULL DEFAULT 0,
                FileMetadataFilledCount INTEGER NOT NULL DEFAULT 0,
                FileMetadataMissingCount INTEGER NOT NULL DEFAULT 0,
                FileNameViolationCount INTEGER NOT NULL DEFAULT 0,
                FileLastActivityDate TEXT,
                FileNewestCreatedDate TEXT,
                FileOldestModifiedDate TEXT,
                FolderEmptyCount INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                QuotaUsedBytes INTEGER DEFAULT 0,
                QuotaDeletedBytes INTEGER DEFAULT 0,
                ItemCount INTEGER DEFAULT 0,
                LibraryCreatedDate TEXT,
                LastScanDepth INTEGER NOT NULL DEFAULT 0,
                DriveLastModifiedDateTime TEXT,
                PRIMARY KEY (DriveId, ComputedAt),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE,
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE SET NULL,
                FOREIGN KEY (LastScanDepth) REFERENCES ScanDepthRef(Id) ON DELETE RESTRICT
            );
            INSERT INTO DriveAnalytics_new (
                DriveId, ComputedAt, JobId,
                FileCount, FileSizeSum, FolderCount,
                FileStaleCount30d, FileStaleCount1y, FileStaleCount2y, FileStaleSizeSum2y,
                FileDuplicateGroupCount, FileDuplicateFileCount, FileDuplicateReclaimableBytes,
                FileMetadataCustomFieldCount, FileMetadataFilledCount, FileMetadataMissingCount,
                FileNameViolationCount, FileLastActivityDate, FileNewestCreatedDate, FileOldestModifiedDate,
                FolderEmptyCount, CreatedAt, ModifiedAt,
                QuotaUsedBytes, QuotaDeletedBytes, ItemCount, LibraryCreatedDate,
                LastScanDepth, DriveLastModifiedDateTime)
            SELECT
                DriveId, ComputedAt, JobId,
                FileCount, FileSizeSum, FolderCount,
                FileStaleCount30d, FileStaleCount1y, FileStaleCount2y, FileStaleSizeSum2y,
                FileDuplicateGroupCount, FileDuplicateFileCount, FileDuplicateReclaimableBytes,
                FileMetadataCustomFieldCount, FileMetadataFilledCount, FileMetadataMissingCount,
                FileNameViolationCount, FileLastActivityDate, FileNewestCreatedDate, FileOldestModifiedDate,
                FolderEmptyCount, CreatedAt, ModifiedAt,
                QuotaUsedBytes, QuotaDeletedBytes, ItemCount, LibraryCreatedDate,
                LastScanDepth, DriveLastModifiedDateTime
            FROM DriveAnalytics;
            DROP TABLE DriveAnalytics;
            ALTER TABLE DriveAnalytics_new RENAME TO DriveAnalytics;
            CREATE INDEX IF NOT EXISTS IX_DriveAnalytics_DriveLatest
                ON DriveAnalytics (DriveId, ComputedAt DESC);
        ", null);

        // Runs after the rebuild, so it covers the copied JobId and LastScanDepth values. A
        // DriveAnalytics row listed here lacks its Libraries, Jobs or ScanDepthRef parent, and
        // rows from other tables are reported the same way.
        var violations = (await context.QueryAsync<(string Table, long Rowid, string Parent, long Oid)>(
            "PRAGMA foreign_key_check;", null)).ToList();
        if (violations.Count > 0)
        {
            // Formats each violation as, for instance, "DriveAnalytics rowid=7 → Jobs", separated
            // by "; ".
            var details = string.Join("; ", violations.Select(v => $"{v.Table} rowid={v.Rowid} → {v.Parent}"));
            // Stops UpAsync before the log line, with the count and details in the message.
            throw new InvalidOperationException(
                $"Foreign-key integrity check failed after M0020 rebuild ({violations.Count} violations): {details}");
        }

        context.Logger.LogInformation("M0020: DriveAnalytics is now append-only history (composite PK)");
    }

    /// <summary>
    /// Returns an already completed task without running SQL, so the composite key and history rows
    /// remain.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct) => Task.CompletedTask;
}
