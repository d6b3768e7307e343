using FenneRia.Persistence.Data.Migrations;
using FenneRia.Persistence.Data.Migrations.Abstractions;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Holds no fields, so each call works only through the MigrationContext it is given, and the
/// metadata properties return the same values every time.
/// </summary>
public sealed class M0018_ScanDepthVocabulary : IDbMigration
{
    public int Version => 18;
    public string Name => "ScanDepthVocabulary";
    public string Description =>
        "Rename ScanModeRef→ScanDepthRef, drop IndexedScopes.ScanMode, convert DriveAnalytics.LastScanMode TEXT→LastScanDepth INTEGER FK";
    // Destructive: rebuilds DriveAnalytics (FK child of Jobs + Libraries) via the
    // 12-step rename-copy-drop dance.
    public MigrationRisk Risk => MigrationRisk.Destructive;
    /// <summary>
    /// Matches DownAsync below, which runs no SQL and so has nothing it could undo.
    /// </summary>
    public bool IsReversible => false;

    /// <summary>
    /// The steps are awaited one after another, so a failing statement stops the method before any
    /// later step runs. Step 2 uses REPLACE, so 'SCANMODE.FULL' becomes 'SCANDEPTH.FULL' while its
    /// Id stays the same, and rows that refer to it by Id still match. In step 3 the CASE turns the
    /// old text into an Id: 'Incremental' gives 0, 'Full' gives 1 and 'Quick' gives 2. Any other
    /// text, or NULL (since NULL = 'Full' is not true), falls to ELSE 0. Step 4 copies every
    /// IndexedScopes column except ScanMode. Dropping the old table removes its indexes, so
    /// IX_IndexedScopes_Drive is created again after the rename.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // 1. Rename ScanModeRef → ScanDepthRef.
        await context.ExecuteAsync(@"ALTER TABLE ScanModeRef RENAME TO ScanDepthRef;", null);

        // 2. Rename tags to SCANDEPTH.* while preserving Ids.
        await context.ExecuteAsync(@"
            UPDATE ScanDepthRef
            SET Tag = REPLACE(Tag, 'SCANMODE.', 'SCANDEPTH.'),
                ModifiedAt = @Now
            WHERE Tag LIKE 'SCANMODE.%';",
            new { Now = DateTime.UtcNow.ToString("o") });

        // 3. Rebuild DriveAnalytics with LastScanDepth INTEGER NOT NULL DEFAULT 0 + FK.
        await context.ExecuteAsync(@"
            CREATE TABLE DriveAnalytics_new (
                DriveId TEXT NOT NULL PRIMARY KEY,
                ComputedAt TEXT NOT NULL,
                JobId TEXT NOT NULL,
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
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE,
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE CASCADE,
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
                CASE
                    WHEN LastScanMode = 'Incremental' THEN 0
                    WHEN LastScanMode = 'Full' THEN 1
                    WHEN LastScanMode = 'Quick' THEN 2
                    ELSE 0
                END,
                DriveLastModifiedDateTime
            FROM DriveAnalytics;
            DROP TABLE DriveAnalytics;
            ALTER TABLE DriveAnalytics_new RENAME TO DriveAnalytics;
        ", null);

        // 4. Rebuild IndexedScopes dropping ScanMode column.
        await context.ExecuteAsync(@"
            CREATE TABLE IndexedScopes_new (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL DEFAULT 'root',
                ScopePath TEXT DEFAULT '',
                IndexedAt TEXT NOT NULL,
                ItemCount INTEGER DEFAULT 0,
                IsComplete INTEGER DEFAULT 0,
                DeltaToken TEXT,
                ResumeToken TEXT,
                ResumeItemCount INTEGER DEFAULT 0,
                ResumeTimestamp TEXT,
                PRIMARY KEY (DriveId, ScopeFolderId),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO IndexedScopes_new (
                DriveId, ScopeFolderId, ScopePath, IndexedAt,
                ItemCount, IsComplete, DeltaToken, ResumeToken,
                ResumeItemCount, ResumeTimestamp)
            SELECT
                DriveId, ScopeFolderId, ScopePath, IndexedAt,
                ItemCount, IsComplete, DeltaToken, ResumeToken,
                ResumeItemCount, ResumeTimestamp
            FROM IndexedScopes;
            DROP TABLE IndexedScopes;
            ALTER TABLE IndexedScopes_new RENAME TO IndexedScopes;
            CREATE INDEX IF NOT EXISTS IX_IndexedScopes_Drive ON IndexedScopes (DriveId, IndexedAt);
        ", null);

        // 5. Post-migration referential integrity check — if any foreign key
        //    points to a missing parent row, fail the migration loudly.
        var violations = (await context.QueryAsync<(string Table, long Rowid, string Parent, long Oid)>(
            "PRAGMA foreign_key_check;", null))
            .ToList();
        if (violations.Count > 0)
        {
            // Renders each violation as table, rowid and parent table joined with "; ", e.g.
            // "DriveAnalytics rowid=3 → ScanDepthRef"; the fourth tuple field, Oid, is read but
            // not shown.
            var details = string.Join("; ", violations.Select(v => $"{v.Table} rowid={v.Rowid} → {v.Parent}"));
            // Throwing here ends UpAsync before the log line, so dangling keys surface as a failed
            // migration whose message carries the count and the details.
            throw new InvalidOperationException(
                $"Foreign-key integrity check failed after M0017 rebuild ({violations.Count} violations): {details}");
        }

        // Reached only after all four steps and the integrity check have passed.
        context.Logger.LogInformation("M0017: ScanDepth vocabulary unified; LastScanDepth FK active");
    }

    /// <summary>
    /// Returns an already completed task without running SQL, so a down call leaves the scan-depth
    /// schema in place.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct) => Task.CompletedTask;
}
