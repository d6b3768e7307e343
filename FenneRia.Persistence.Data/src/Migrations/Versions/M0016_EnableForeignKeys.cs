using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Closes Wave 1 (FK declaration). Cleans up orphan rows in the drive-scoped
/// and site-scoped tables, then rebuilds each of them with FK declarations to
/// its parent, and points <c>Jobs.DriveId</c> at <c>Libraries.DriveId</c>
/// (Restrict, since DriveId is NOT NULL on that table).
/// </summary>
/// <remarks>
/// The table-rebuild pattern is required because SQLite cannot <c>ALTER</c>
/// an existing FK in place — the table must be dropped and recreated with the
/// new declaration. Each rebuild copies the data across into the new table.
/// The ORPHAN-eliminating DELETEs run BEFORE the rebuilds so the rebuild copy
/// never hits an orphan and never trips the new FK constraint.
/// </remarks>
public sealed class M0016_EnableForeignKeys : IDbMigration
{
    /// <summary>
    /// Schema version this migration moves the database to; the class name carries the same number.
    /// </summary>
    public int Version => 16;
    public string Name => "EnableForeignKeys";
    public string Description => "Orphan cleanup + FK declarations on all drive/site-scoped tables; closes Wave 1";
    /// <summary>
    /// Marked Destructive because UpAsync permanently deletes orphan rows and drops and recreates
    /// eleven tables, so data that fails the new constraints is gone afterwards.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.Destructive;
    /// <summary>
    /// False matches DownAsync, which returns without running any SQL, so nothing Up does can be
    /// reversed through this class.
    /// </summary>
    public bool IsReversible => false;

    /// <summary>
    /// Runs three phases strictly in sequence: orphan deletes, table rebuilds, then the integrity
    /// check. Each phase relies on the one before it. The rebuild copies assume the deletes have
    /// already removed rows that would violate the new FOREIGN KEY clauses. The final check reports
    /// any row that slipped through. Dropping a SQLite table also drops its indexes, so each
    /// rebuild script recreates them by name on the renamed table. The explicit column lists in
    /// every INSERT ... SELECT pair columns by name, so a different physical column order in the
    /// old table cannot shift values into the wrong column.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // ------------------------------------------------------------
        // 1. Orphan cleanup: DELETE rows whose parent doesn't exist.
        //    Order matters for cascade-bound tables (DriveItems before
        //    ItemMetrics etc.), but explicit per-table DELETEs are
        //    cheap and clearer than relying on implicit cascade.
        // ------------------------------------------------------------
        await DeleteAndLog(context, "DriveItems",
            "DELETE FROM DriveItems WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // Uses the same single-parent test as the DriveItems delete. For example, an IndexedScopes
        // row with DriveId 'd9' is removed when no Libraries row has DriveId 'd9', and kept if one
        // does.
        await DeleteAndLog(context, "IndexedScopes",
            "DELETE FROM IndexedScopes WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // ListColumns must be cleaned before the ItemFieldValues delete below. That delete tests
        // its (DriveId, ColumnName) pairs against ListColumns, so the test should only see columns
        // whose library still exists.
        await DeleteAndLog(context, "ListColumns",
            "DELETE FROM ListColumns WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // OperationResults rows for a missing library are removed here. Otherwise the rebuilt
        // table's CASCADE foreign key to Libraries would report them in the final check.
        await DeleteAndLog(context, "OperationResults",
            "DELETE FROM OperationResults WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // Removes ReadinessScores history for libraries that no longer exist. This covers every
        // ScoredAt row of such a drive, not just the latest.
        await DeleteAndLog(context, "ReadinessScores",
            "DELETE FROM ReadinessScores WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // Removes SavedViews rows for vanished libraries before the rebuild copies the remaining
        // Id values across.
        await DeleteAndLog(context, "SavedViews",
            "DELETE FROM SavedViews WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // ItemFieldValues has two parents, so a row survives only if all three tests pass. The
        // row-value comparisons match both columns together. For example, a row (D1, A, Status) is
        // kept only if DriveItems has (D1, A) and ListColumns has (D1, Status); a DriveItems row
        // (D2, A) does not count. This statement runs after the DriveItems and ListColumns
        // deletes, so it compares against their already-cleaned contents.
        await DeleteAndLog(context, "ItemFieldValues",
            @"DELETE FROM ItemFieldValues
              WHERE DriveId NOT IN (SELECT DriveId FROM Libraries)
                 OR (DriveId, ItemId) NOT IN (SELECT DriveId, Id FROM DriveItems)
                 OR (DriveId, ColumnName) NOT IN (SELECT DriveId, ColumnName FROM ListColumns);");
        // Site-scoped tables are checked against Sites.SiteId rather than Libraries. A snapshot
        // row survives only if a Sites row with the same SiteId exists.
        await DeleteAndLog(context, "RecycleBinSnapshots",
            "DELETE FROM RecycleBinSnapshots WHERE SiteId NOT IN (SELECT SiteId FROM Sites);");
        // Same Sites test as the snapshots delete. Each RecycleBinItems row is judged on its own
        // SiteId, so items of a missing site go even if other sites' items remain.
        await DeleteAndLog(context, "RecycleBinItems",
            "DELETE FROM RecycleBinItems WHERE SiteId NOT IN (SELECT SiteId FROM Sites);");
        // Jobs must be cleaned before the DriveAnalytics JobId delete, whose subquery reads Jobs.
        // If the order were swapped, an analytics row pointing at a job removed here would survive
        // the cleanup. It would then fail the final foreign_key_check against the rebuilt Jobs
        // table.
        await DeleteAndLog(context, "Jobs",
            "DELETE FROM Jobs WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // Analytics rows with an orphan DriveId or an empty/null/orphan JobId
        // could not satisfy the new FKs, so they are dropped before the rebuild.
        await DeleteAndLog(context, "DriveAnalytics (orphan DriveId)",
            "DELETE FROM DriveAnalytics WHERE DriveId NOT IN (SELECT DriveId FROM Libraries);");
        // The explicit IS NULL test is needed because JobId NOT IN (...) evaluates to NULL, not
        // true, for a NULL JobId, so such a row would not match the NOT IN test. The rebuilt table
        // declares JobId NOT NULL, so a NULL row would make the copy fail. The empty-string test
        // removes '' even when a Jobs row happens to have that JobId.
        await DeleteAndLog(context, "DriveAnalytics (empty/null/orphan JobId)",
            "DELETE FROM DriveAnalytics WHERE JobId IS NULL OR JobId = '' OR JobId NOT IN (SELECT JobId FROM Jobs);");

        // ------------------------------------------------------------
        // 2. Rebuild DriveItems with FK to Libraries.DriveId ON DELETE
        //    CASCADE. The explicit column list makes the copy ordering
        //    explicit. Indexes are recreated after the rebuild.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE DriveItems_new (
                Id TEXT NOT NULL,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                LastModified TEXT,
                LastModifiedBy TEXT DEFAULT '',
                CreatedDateTime TEXT,
                CreatedBy TEXT DEFAULT '',
                IsFolder INTEGER NOT NULL DEFAULT 0,
                ChildCount INTEGER DEFAULT 0,
                MimeType TEXT DEFAULT '',
                WebUrl TEXT DEFAULT '',
                ParentPath TEXT DEFAULT '',
                ParentId TEXT DEFAULT '',
                QuickXorHash TEXT,
                PRIMARY KEY (DriveId, Id),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO DriveItems_new (
                Id, DriveId, Name, Size, LastModified, LastModifiedBy,
                CreatedDateTime, CreatedBy, IsFolder, ChildCount, MimeType,
                WebUrl, ParentPath, ParentId, QuickXorHash)
            SELECT
                Id, DriveId, Name, Size, LastModified, LastModifiedBy,
                CreatedDateTime, CreatedBy, IsFolder, ChildCount, MimeType,
                WebUrl, ParentPath, ParentId, QuickXorHash
            FROM DriveItems;
            DROP TABLE DriveItems;
            ALTER TABLE DriveItems_new RENAME TO DriveItems;
            CREATE INDEX IF NOT EXISTS IX_DriveItems_NameSize ON DriveItems (DriveId, IsFolder, Name, Size);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentId ON DriveItems (DriveId, ParentId);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_IsFolder ON DriveItems (DriveId, IsFolder, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_Hash ON DriveItems (DriveId, QuickXorHash) WHERE QuickXorHash IS NOT NULL;
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentPath ON DriveItems (DriveId, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_LastModified ON DriveItems (DriveId, IsFolder, LastModified);
        ");

        // ------------------------------------------------------------
        // 3. Rebuild IndexedScopes with FK to Libraries.DriveId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE IndexedScopes_new (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL DEFAULT 'root',
                ScopePath TEXT DEFAULT '',
                ScanMode TEXT NOT NULL DEFAULT 'Delta',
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
                DriveId, ScopeFolderId, ScopePath, ScanMode, IndexedAt,
                ItemCount, IsComplete, DeltaToken, ResumeToken,
                ResumeItemCount, ResumeTimestamp)
            SELECT
                DriveId, ScopeFolderId, ScopePath, ScanMode, IndexedAt,
                ItemCount, IsComplete, DeltaToken, ResumeToken,
                ResumeItemCount, ResumeTimestamp
            FROM IndexedScopes;
            DROP TABLE IndexedScopes;
            ALTER TABLE IndexedScopes_new RENAME TO IndexedScopes;
            CREATE INDEX IF NOT EXISTS IX_IndexedScopes_Drive ON IndexedScopes (DriveId, IndexedAt);
        ");

        // ------------------------------------------------------------
        // 4. Rebuild ListColumns with FK to Libraries.DriveId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE ListColumns_new (
                DriveId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                ColumnType TEXT DEFAULT '',
                IsRequired INTEGER DEFAULT 0,
                IsCustom INTEGER DEFAULT 1,
                ChoiceValues TEXT DEFAULT '',
                PRIMARY KEY (DriveId, ColumnName),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO ListColumns_new (
                DriveId, ColumnName, DisplayName, ColumnType,
                IsRequired, IsCustom, ChoiceValues)
            SELECT
                DriveId, ColumnName, DisplayName, ColumnType,
                IsRequired, IsCustom, ChoiceValues
            FROM ListColumns;
            DROP TABLE ListColumns;
            ALTER TABLE ListColumns_new RENAME TO ListColumns;
        ");

        // ------------------------------------------------------------
        // 5. Rebuild ItemFieldValues with FKs to both parents.
        //    Each FK is compound and matches the parent's compound PK:
        //    (DriveId, ItemId) on DriveItems and (DriveId, ColumnName)
        //    on ListColumns.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE ItemFieldValues_new (
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                Value TEXT DEFAULT '',
                PRIMARY KEY (DriveId, ItemId, ColumnName),
                FOREIGN KEY (DriveId, ItemId) REFERENCES DriveItems(DriveId, Id) ON DELETE CASCADE,
                FOREIGN KEY (DriveId, ColumnName) REFERENCES ListColumns(DriveId, ColumnName) ON DELETE CASCADE
            );
            INSERT INTO ItemFieldValues_new (DriveId, ItemId, ColumnName, Value)
            SELECT DriveId, ItemId, ColumnName, Value FROM ItemFieldValues;
            DROP TABLE ItemFieldValues;
            ALTER TABLE ItemFieldValues_new RENAME TO ItemFieldValues;
            CREATE INDEX IF NOT EXISTS IX_ItemFieldValues_Column ON ItemFieldValues (DriveId, ColumnName);
        ");

        // ------------------------------------------------------------
        // 6. Rebuild OperationResults with FK to Libraries.DriveId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE OperationResults_new (
                DriveId TEXT NOT NULL,
                OperationType INTEGER NOT NULL,
                CompletedAt TEXT NOT NULL,
                OldestCachedAt TEXT,
                ScopePath TEXT DEFAULT '',
                ResultJson TEXT NOT NULL DEFAULT '{}',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, OperationType),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO OperationResults_new (
                DriveId, OperationType, CompletedAt, OldestCachedAt,
                ScopePath, ResultJson, CreatedAt, ModifiedAt)
            SELECT
                DriveId, OperationType, CompletedAt, OldestCachedAt,
                ScopePath, ResultJson, CreatedAt, ModifiedAt
            FROM OperationResults;
            DROP TABLE OperationResults;
            ALTER TABLE OperationResults_new RENAME TO OperationResults;
        ");

        // ------------------------------------------------------------
        // 7. Rebuild ReadinessScores with FK to Libraries.DriveId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE ReadinessScores_new (
                DriveId TEXT NOT NULL,
                ScoredAt TEXT NOT NULL,
                Composite INTEGER NOT NULL,
                DuplicateScore INTEGER NOT NULL,
                MetadataScore INTEGER NOT NULL,
                FreshnessScore INTEGER NOT NULL,
                NamingScore INTEGER NOT NULL,
                NoiseScore INTEGER NOT NULL,
                TriggerDescription TEXT DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ScoredAt),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO ReadinessScores_new (
                DriveId, ScoredAt, Composite, DuplicateScore, MetadataScore,
                FreshnessScore, NamingScore, NoiseScore, TriggerDescription, CreatedAt)
            SELECT
                DriveId, ScoredAt, Composite, DuplicateScore, MetadataScore,
                FreshnessScore, NamingScore, NoiseScore, TriggerDescription, CreatedAt
            FROM ReadinessScores;
            DROP TABLE ReadinessScores;
            ALTER TABLE ReadinessScores_new RENAME TO ReadinessScores;
            CREATE INDEX IF NOT EXISTS IX_ReadinessScores_Drive ON ReadinessScores (DriveId, ScoredAt DESC);
        ");

        // ------------------------------------------------------------
        // 8. Rebuild SavedViews with FK to Libraries.DriveId CASCADE.
        //    SavedViews uses an INTEGER PRIMARY KEY AUTOINCREMENT so the
        //    rebuild needs to preserve the explicit Id values rather than
        //    let the new table re-allocate from a fresh sqlite_sequence.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE SavedViews_new (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                FilterJson TEXT NOT NULL DEFAULT '{}',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO SavedViews_new (Id, DriveId, Name, FilterJson, CreatedAt)
            SELECT Id, DriveId, Name, FilterJson, CreatedAt FROM SavedViews;
            DROP TABLE SavedViews;
            ALTER TABLE SavedViews_new RENAME TO SavedViews;
            CREATE INDEX IF NOT EXISTS IX_SavedViews_Drive ON SavedViews (DriveId);
        ");

        // ------------------------------------------------------------
        // 9. Rebuild RecycleBinSnapshots with FK to Sites.SiteId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE RecycleBinSnapshots_new (
                SiteId TEXT PRIMARY KEY,
                ItemCount INTEGER NOT NULL DEFAULT 0,
                UpdatedAt TEXT NOT NULL,
                FOREIGN KEY (SiteId) REFERENCES Sites(SiteId) ON DELETE CASCADE
            );
            INSERT INTO RecycleBinSnapshots_new (SiteId, ItemCount, UpdatedAt)
            SELECT SiteId, ItemCount, UpdatedAt FROM RecycleBinSnapshots;
            DROP TABLE RecycleBinSnapshots;
            ALTER TABLE RecycleBinSnapshots_new RENAME TO RecycleBinSnapshots;
        ");

        // ------------------------------------------------------------
        // 10. Rebuild RecycleBinItems with FK to Sites.SiteId CASCADE.
        // ------------------------------------------------------------
        await context.ExecuteAsync(@"
            CREATE TABLE RecycleBinItems_new (
                SiteId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                Name TEXT NOT NULL,
                DirName TEXT,
                ItemType INTEGER NOT NULL,
                DeletedDateTime TEXT,
                DeletedBy TEXT,
                DeletedByName TEXT,
                Size INTEGER,
                SiteUrl TEXT,
                WebUrl TEXT,
                ParentId TEXT,
                PRIMARY KEY (SiteId, ItemId),
                FOREIGN KEY (SiteId) REFERENCES Sites(SiteId) ON DELETE CASCADE
            );
            INSERT INTO RecycleBinItems_new (
                SiteId, ItemId, Name, DirName, ItemType, DeletedDateTime,
                DeletedBy, DeletedByName, Size, SiteUrl, WebUrl, ParentId)
            SELECT
                SiteId, ItemId, Name, DirName, ItemType, DeletedDateTime,
                DeletedBy, DeletedByName, Size, SiteUrl, WebUrl, ParentId
            FROM RecycleBinItems;
            DROP TABLE RecycleBinItems;
            ALTER TABLE RecycleBinItems_new RENAME TO RecycleBinItems;
            CREATE INDEX IF NOT EXISTS idx_recyclebin_siteid_name ON RecycleBinItems (SiteId, Name);
            CREATE INDEX IF NOT EXISTS idx_recyclebin_siteid_deleted ON RecycleBinItems (SiteId, DeletedDateTime);
        ");

        // ------------------------------------------------------------
        // 11. Rebuild Jobs with FK to Libraries(DriveId) ON DELETE
        //     RESTRICT. The DriveId column is NOT NULL so SET NULL
        //     would be a constraint violation on parent delete;
        //     RESTRICT is the correct semantic. Preserves every column.
        // ------------------------------------------------------------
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
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE RESTRICT
            );
            INSERT INTO Jobs_new (
                JobId, JobType, DriveId, Status, Progress, ProgressMessage,
                StartedAt, CompletedAt, ErrorMessage, CheckpointJson, RequestJson,
                FilePath, FileName, ScopePath, Silent, ResultJson, FailureReason,
                CreatedAt, ModifiedAt)
            SELECT
                JobId, JobType, DriveId, Status, Progress, ProgressMessage,
                StartedAt, CompletedAt, ErrorMessage, CheckpointJson, RequestJson,
                FilePath, FileName, ScopePath, Silent, ResultJson, FailureReason,
                CreatedAt, ModifiedAt
            FROM Jobs;
            DROP TABLE Jobs;
            ALTER TABLE Jobs_new RENAME TO Jobs;
            CREATE INDEX IF NOT EXISTS IX_Jobs_Drive ON Jobs (DriveId, StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_StartedAt ON Jobs (StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Status ON Jobs (Status);
        ");

        // ------------------------------------------------------------
        // 12. Rebuild DriveAnalytics with FK to Libraries.DriveId CASCADE
        //     + FK to Jobs.JobId CASCADE.
        // ------------------------------------------------------------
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
                LastScanMode TEXT DEFAULT 'Incremental',
                DriveLastModifiedDateTime TEXT,
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE,
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE CASCADE
            );
            INSERT INTO DriveAnalytics_new (
                DriveId, ComputedAt, JobId,
                FileCount, FileSizeSum, FolderCount,
                FileStaleCount30d, FileStaleCount1y, FileStaleCount2y, FileStaleSizeSum2y,
                FileDuplicateGroupCount, FileDuplicateFileCount, FileDuplicateReclaimableBytes,
                FileMetadataCustomFieldCount, FileMetadataFilledCount, FileMetadataMissingCount,
                FileNameViolationCount, FileLastActivityDate, FileNewestCreatedDate, FileOldestModifiedDate,
                FolderEmptyCount, CreatedAt, ModifiedAt,
                QuotaUsedBytes, QuotaDeletedBytes, ItemCount, LibraryCreatedDate, LastScanMode, DriveLastModifiedDateTime)
            SELECT
                DriveId, ComputedAt, JobId,
                FileCount, FileSizeSum, FolderCount,
                FileStaleCount30d, FileStaleCount1y, FileStaleCount2y, FileStaleSizeSum2y,
                FileDuplicateGroupCount, FileDuplicateFileCount, FileDuplicateReclaimableBytes,
                FileMetadataCustomFieldCount, FileMetadataFilledCount, FileMetadataMissingCount,
                FileNameViolationCount, FileLastActivityDate, FileNewestCreatedDate, FileOldestModifiedDate,
                FolderEmptyCount, CreatedAt, ModifiedAt,
                QuotaUsedBytes, QuotaDeletedBytes, ItemCount, LibraryCreatedDate, LastScanMode, DriveLastModifiedDateTime
            FROM DriveAnalytics;
            DROP TABLE DriveAnalytics;
            ALTER TABLE DriveAnalytics_new RENAME TO DriveAnalytics;
        ");

        // ------------------------------------------------------------
        // 13. Sanity check: foreign_key_check must return zero violations.
        //    If it returns any rows, the rebuilt data violates the
        //    constraints just declared. Halt; the exception carries a
        //    summary of the violations.
        // ------------------------------------------------------------
        var violations = (await context.QueryAsync<(string TableName, long RowId, string ParentTable, long FkId)>(
            "PRAGMA foreign_key_check;")).ToList();
        // Any returned row at all counts as a failure; there is no tolerance threshold. With zero
        // rows execution falls through to the success log.
        if (violations.Count > 0)
        {
            // Builds one entry per violating row in the form table, rowid and parent table, joined
            // with "; ". FkId is read but left out of the text. For example, two bad
            // ItemFieldValues rows would produce "ItemFieldValues rowid=7 → DriveItems;
            // ItemFieldValues rowid=9 → ListColumns".
            var summary = string.Join("; ", violations.Select(v => $"{v.TableName} rowid={v.RowId} → {v.ParentTable}"));
            // Throwing stops UpAsync here, so the success message below is never logged. The
            // message carries the violation count alongside the summary so the failure can be
            // diagnosed from the exception alone.
            throw new System.InvalidOperationException(
                $"Foreign-key integrity check failed after M0016 rebuild ({violations.Count} violations): {summary}");
        }
        // Reached only when foreign_key_check returned no rows, after every delete and rebuild
        // statement has completed without throwing.
        context.Logger.LogInformation("M0016: foreign_key_check passed; FK enforcement now active");
    }

    /// <summary>
    /// Completes immediately without running any SQL. The rebuilt tables, their constraints and the
    /// deleted rows all stay as UpAsync left them.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Reversibility is intentionally false. Removing FKs requires
        // another destructive rebuild, and the orphans deleted in Up
        // cannot be restored. Operators who need to roll back should
        // restore from a pre-migration backup.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs one cleanup statement and reports how many rows it removed. The label appears only in
    /// the log message, not in the SQL. This lets two deletes on the same table, such as the
    /// DriveAnalytics pair, be told apart by a suffix like "(orphan DriveId)".
    /// </summary>
    private static async Task DeleteAndLog(MigrationContext context, string label, string sql)
    {
        // The value returned by ExecuteAsync is treated as the number of rows the DELETE removed.
        var deleted = await context.ExecuteAsync(sql);
        // A statement that removed nothing is not logged, so a database with no orphans produces
        // no cleanup messages at all.
        if (deleted > 0)
        {
            // The structured template fills Count and Table from the arguments in order, so the
            // count and label stay available as separate log properties.
            context.Logger.LogInformation("M0016: deleted {Count} orphan row(s) from {Table}", deleted, label);
        }
    }
}
