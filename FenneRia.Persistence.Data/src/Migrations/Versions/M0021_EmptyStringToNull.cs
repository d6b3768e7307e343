using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Collapse <c>''</c> to <c>NULL</c> for 14 nullable TEXT columns across 7 tables.
///
/// Historically <c>DriveRepository</c> wrote <c>item.LastModifiedBy ?? ""</c>
/// (and analogous for other nullable fields). That meant a UI checkbox "Has
/// Last Modified By" filtering on NULL returned zero because every signed-out
/// item had a <c>''</c> sentinel, not a true NULL.
///
/// This migration rewrites every column the H1 predicate registry references
/// (<c>CreatedBy</c>, <c>LastModifiedBy</c>, <c>MimeType</c>, <c>WebUrl</c>)
/// plus their unreferenced siblings (<c>ParentPath</c>, <c>ParentId</c>) in
/// <c>DriveItems</c>, along with every other persisted <c>?? ""</c> column in
/// the schema, so NULL and empty-string mean the same thing everywhere on
/// disk and downstream SQL predicates stop emitting <c>OR x IS NULL OR x = ''</c>
/// paperover clauses.
///
/// Affected columns:
///   - DriveItems: LastModifiedBy, CreatedBy, MimeType, WebUrl, ParentPath, ParentId
///   - IndexedScopes: ScopePath
///   - OperationResults: ScopePath (two-step migration — M0022 delivers full rebuild)
///   - Jobs: ProgressMessage, FilePath, FileName, ScopePath
///   - ReadinessScores: TriggerDescription
///   - ListColumns: ColumnType, ChoiceValues
///   - ItemFieldValues: Value
///
/// SQLite can't <c>ALTER COLUMN DROP NOT NULL</c>, so the tables are rebuilt
/// via the 12-step recipe (foreign_keys OFF → create _new → migrate data →
/// drop → rename → recreate indexes → foreign_keys ON → foreign_key_check).
///
/// See docs/plans/feature/consistency-review/workstream-H/H3b1-cleanup-review.md
/// items C1–C17, I12–I14, I15 for the per-column rationale.
/// </summary>
public sealed class M0021_EmptyStringToNull : IDbMigration
{
    /// <summary>
    /// Migrations run in ascending Version order, so 21 must stay ahead of 22, which rebuilds
    /// OperationResults again on top of this table shape.
    /// </summary>
    public int Version => 21;
    public string Name => "EmptyStringToNull";
    public string Description =>
        "Collapse '' to NULL in 14 nullable TEXT columns across 7 tables";
    /// <summary>
    /// Destructive because every rebuild drops and recreates a table; a crash between DROP and
    /// RENAME without the surrounding transaction would lose rows.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.Destructive;
    /// <summary>
    /// The '' to NULL collapse cannot be undone, since once converted a NULL that was always NULL
    /// is indistinguishable from one that was ''.
    /// </summary>
    public bool IsReversible => false;

    /// <summary>
    /// Phase A runs before Phase B so the INSERT ... SELECT copies already-collapsed NULLs into the
    /// rebuilt tables, rather than carrying '' across.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Phase A — no-rebuild: `UPDATE ... WHERE X = ''` for every nullable
        // column. These tables' columns already allow NULL; the data migrate
        // collapses '' sentinels in place.
        await ConvertEmptyToNull(context, "DriveItems",
            "LastModifiedBy", "CreatedBy", "MimeType", "WebUrl", "ParentPath", "ParentId");
        // ScopePath is updated here and rebuilt below; both steps must cover the same column list
        // or the new schema and the data drift apart.
        await ConvertEmptyToNull(context, "IndexedScopes", "ScopePath");
        // OperationResults is rebuilt again in M0022 with a composite key; this pass only changes
        // nullability.
        await ConvertEmptyToNull(context, "OperationResults", "ScopePath");
        // Four columns on one table means four separate UPDATE statements, each logged on its own.
        await ConvertEmptyToNull(context, "Jobs",
            "ProgressMessage", "FilePath", "FileName", "ScopePath");
        // TriggerDescription is the only converted column on ReadinessScores; the score columns
        // keep NOT NULL.
        await ConvertEmptyToNull(context, "ReadinessScores", "TriggerDescription");
        // ColumnType and ChoiceValues are converted; DisplayName stays NOT NULL because it is not
        // in this list.
        await ConvertEmptyToNull(context, "ListColumns", "ColumnType", "ChoiceValues");
        // ItemFieldValues references both DriveItems and ListColumns, so it is rebuilt last, after
        // both parents have been renamed back into place.
        await ConvertEmptyToNull(context, "ItemFieldValues", "Value");

        // Phase B — 12-step rebuilds. Hand-written CREATE TABLE mirrors
        // Latest.cs minus any NOT NULL constraints on columns we are converting
        // for the same logical row. Recreate every index that referenced the
        // rebuilt table (dropping + renaming loses them).
        //
        // PRAGMA foreign_keys=OFF is a no-op inside a transaction (SQLite
        // silently ignores PRAGMA foreign_keys changes mid-transaction).
        // databaseHealer already disables FK enforcement at the connection
        // level via EnsureConnectionPragmas before backup+migrate runs, so
        // we rely on that instead of issuing the pragma from here. The
        // trailing PRAGMA foreign_key_check after each rebuild catches any
        // parent/child drift introduced during DROP + RENAME.

        // DriveItems — rebuild to drop any NOT NULL on newly-nullable cols.
        await context.ExecuteAsync(@"
            CREATE TABLE DriveItems_new (
                Id TEXT NOT NULL,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                LastModified TEXT,
                LastModifiedBy TEXT,
                CreatedDateTime TEXT,
                CreatedBy TEXT,
                IsFolder INTEGER NOT NULL DEFAULT 0,
                ChildCount INTEGER DEFAULT 0,
                MimeType TEXT,
                WebUrl TEXT,
                ParentPath TEXT,
                ParentId TEXT,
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

        // IndexedScopes — ScopePath converts to nullable.
        await context.ExecuteAsync(@"
            CREATE TABLE IndexedScopes_new (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL DEFAULT 'root',
                ScopePath TEXT,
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
                DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount,
                IsComplete, DeltaToken, ResumeToken, ResumeItemCount, ResumeTimestamp)
            SELECT
                DriveId, ScopeFolderId, ScopePath, IndexedAt, ItemCount,
                IsComplete, DeltaToken, ResumeToken, ResumeItemCount, ResumeTimestamp
            FROM IndexedScopes;
            DROP TABLE IndexedScopes;
            ALTER TABLE IndexedScopes_new RENAME TO IndexedScopes;
            CREATE INDEX IF NOT EXISTS IX_IndexedScopes_Drive ON IndexedScopes (DriveId, IndexedAt);
        ");

        // OperationResults — currently has DriveId TEXT NOT NULL (stays).
        // ScopePath becomes nullable here; full composite-PK rebuild happens
        // in M0022.
        await context.ExecuteAsync(@"
            CREATE TABLE OperationResults_new (
                DriveId TEXT NOT NULL,
                OperationType INTEGER NOT NULL,
                CompletedAt TEXT NOT NULL,
                OldestCachedAt TEXT,
                ScopePath TEXT,
                ResultJson TEXT NOT NULL DEFAULT '{}',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, OperationType),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO OperationResults_new (
                DriveId, OperationType, CompletedAt, OldestCachedAt, ScopePath,
                ResultJson, CreatedAt, ModifiedAt)
            SELECT
                DriveId, OperationType, CompletedAt, OldestCachedAt, ScopePath,
                ResultJson, CreatedAt, ModifiedAt
            FROM OperationResults;
            DROP TABLE OperationResults;
            ALTER TABLE OperationResults_new RENAME TO OperationResults;
        ");

        // Jobs — ProgressMessage, FilePath, FileName, ScopePath become nullable.
        await context.ExecuteAsync(@"
            CREATE TABLE Jobs_new (
                JobId TEXT PRIMARY KEY,
                JobType INTEGER NOT NULL,
                DriveId TEXT NOT NULL,
                Status INTEGER NOT NULL DEFAULT 0,
                Progress INTEGER DEFAULT 0,
                ProgressMessage TEXT,
                StartedAt TEXT NOT NULL,
                CompletedAt TEXT,
                ErrorMessage TEXT,
                CheckpointJson TEXT,
                RequestJson TEXT,
                FilePath TEXT,
                FileName TEXT,
                ScopePath TEXT,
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
                CreatedAt, ModifiedAt, CreatedByUserId
            FROM Jobs;
            DROP TABLE Jobs;
            ALTER TABLE Jobs_new RENAME TO Jobs;
            CREATE INDEX IF NOT EXISTS IX_Jobs_Drive ON Jobs (DriveId, StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_StartedAt ON Jobs (StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Status ON Jobs (Status);
            CREATE INDEX IF NOT EXISTS IX_Jobs_CreatedByUserId ON Jobs (CreatedByUserId);
        ");

        // ReadinessScores — TriggerDescription becomes nullable.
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
                TriggerDescription TEXT,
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

        // ListColumns — ColumnType and ChoiceValues become nullable.
        await context.ExecuteAsync(@"
            CREATE TABLE ListColumns_new (
                DriveId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                ColumnType TEXT,
                IsRequired INTEGER DEFAULT 0,
                IsCustom INTEGER DEFAULT 1,
                ChoiceValues TEXT,
                PRIMARY KEY (DriveId, ColumnName),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            INSERT INTO ListColumns_new (
                DriveId, ColumnName, DisplayName, ColumnType, IsRequired,
                IsCustom, ChoiceValues)
            SELECT
                DriveId, ColumnName, DisplayName, ColumnType, IsRequired,
                IsCustom, ChoiceValues
            FROM ListColumns;
            DROP TABLE ListColumns;
            ALTER TABLE ListColumns_new RENAME TO ListColumns;
        ");

        // ItemFieldValues — Value becomes nullable.
        await context.ExecuteAsync(@"
            CREATE TABLE ItemFieldValues_new (
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                Value TEXT,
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

        // Post-rebuild integrity check — MUST be MigrationContext.QueryAsync,
        // NEVER ExecuteAsync: ExecuteAsync returns int (SQLite NON_QUERY pragma
        // returns null → DBNull.Value.ExecuteScalar<int>() → InvalidCastException).
        // See docs/plans/feature/consistency-review/workstream-H/deferred.md.
        var fkViolations = (await context.QueryAsync<(string Table, long Rowid, string Parent, long FkId)>(
            "PRAGMA foreign_key_check;")).ToList();

        // Any row left referencing a missing parent after DROP and RENAME aborts the migration
        // here, instead of leaving a half-consistent schema behind.
        if (fkViolations.Count > 0)
        {
            // Each violation reads, for example, "Jobs rowid=12 → Libraries"; FkId is read but not
            // shown in the message.
            var summary = string.Join("; ",
                fkViolations.Select(v => $"{v.Table} rowid={v.Rowid} → {v.Parent}"));
            // Throwing lets the runner abandon the migration; the count goes first so a long
            // summary can still be sized at a glance.
            throw new InvalidOperationException(
                $"Foreign-key integrity check failed after M0021 rebuild ({fkViolations.Count} violations): {summary}");
        }

        // This is logged once per successful run; the per-column counts come from
        // ConvertEmptyToNull.
        context.Logger.LogInformation(
            "M0021: 14 columns across 7 tables now nullable; '' values collapsed to NULL");
    }

    /// <summary>
    /// This is a no-op because the migration is marked irreversible, so rolling back relies on
    /// restoring a backup rather than on this method.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => Task.CompletedTask;

    /// <summary>
    /// <c>UPDATE {table} SET {col} = NULL WHERE {col} = ''</c> for each column
    /// in the variadic list. Logs row-count per column so a no-op run is
    /// visible in logs (and matters for "did this migration actually do
    /// anything?" diagnostics during production rollouts).
    /// </summary>
    private static async Task ConvertEmptyToNull(
        MigrationContext context, string table, params string[] columns)
    {
        // Columns are handled one at a time, so a failed UPDATE names the column it failed on, and
        // the ones before it are already done.
        foreach (var col in columns)
        {
            // The table and column names are interpolated straight into SQL, so callers must pass
            // only fixed identifiers and never user input.
            var count = await context.ExecuteAsync(
                $"UPDATE {table} SET {col} = NULL WHERE {col} = '';");
            // A zero count, meaning nothing matched or the column was already clean, is not
            // logged, so silence means a no-op for that column.
            if (count > 0)
            {
                context.Logger.LogInformation(
                    "M0021: {Table}.{Column}: collapsed {Count} '' values to NULL",
                    table, col, count);
            }
        }
    }
}
