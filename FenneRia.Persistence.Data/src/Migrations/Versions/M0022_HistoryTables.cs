using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Converts <c>OperationResults</c> from overwrite-in-place to append-only
/// history and introduces the <c>IndexedScopesHistory</c> audit table.
///
/// Prior behaviour: <c>PRIMARY KEY (DriveId, OperationType)</c> meant every
/// scan OVERWROTE the previous result. The user-reported symptom: duplicate
/// finder rebuilds showed stale values while the DB had already been updated,
/// because the live surfaces (DriveCacheService) cache at the first-write
/// level and never notice subsequent writes.
///
/// New behaviour: composite PK <c>(DriveId, OperationType, CompletedAt)</c>.
/// Every scan appends a fresh row; reads project the latest via
/// <c>DuplicateReportQueryService</c> and related. Historical rows accumulate
/// until an eventual purge job lands (follow-up, see H3b1-cleanup-review I10).
///
/// The view half of H4 (switch the 5 visualisation endpoints to query-time
/// latest-only) lands in the Stage-2 WS-D1 piece — these two halves ship
/// together as <c>feat(H4)</c>.
/// </summary>
public sealed class M0022_HistoryTables : IDbMigration
{
    /// <summary>
    /// Version 22 depends on 21 having already made OperationResults.ScopePath nullable.
    /// </summary>
    public int Version => 22;
    public string Name => "HistoryTables";
    public string Description =>
        "OperationResults → history (composite PK) + new IndexedScopesHistory audit log";
    /// <summary>
    /// Destructive because OperationResults is dropped and recreated under a new primary key.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.Destructive;
    /// <summary>
    /// Once more than one row exists per (DriveId, OperationType), the old two-column key could not
    /// be restored without discarding history.
    /// </summary>
    public bool IsReversible => false;

    /// <summary>
    /// The copy cannot hit a key collision: the old key (DriveId, OperationType) was unique, so
    /// adding CompletedAt to it keeps every existing row unique.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Step 1 — rebuild OperationResults with composite PK.
        // Every column on the new table matches the schema in
        // LatestMigration.InitialSchema exactly (see DriveSearchSchema.cs:200-214).
        // FK `ON DELETE CASCADE` preserved from the pre-rebuild schema.
        //
        // Note: no PRAGMA foreign_keys=OFF — it's a no-op inside a transaction.
        // databaseHealer already disables FK enforcement at the connection
        // level via EnsureConnectionPragmas before backup+migrate; the
        // PRAGMA foreign_key_check after the rebuild catches any drift.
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
                PRIMARY KEY (DriveId, OperationType, CompletedAt),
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
            CREATE INDEX IF NOT EXISTS IX_OperationResults_DriveLatest
                ON OperationResults (DriveId, OperationType, CompletedAt DESC);
        ");

        // Step 2 — IndexedScopesHistory audit table. Populated by the same
        // scan completion path that writes to IndexedScopes (wired in later
        // work — the table ships empty for now, matching the pre-M0022
        // behaviour for OperationResults).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS IndexedScopesHistory (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL,
                IndexedAt TEXT NOT NULL,
                ItemCount INTEGER NOT NULL DEFAULT 0,
                ScopePath TEXT,
                DeltaTokenSnapshot TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ScopeFolderId, IndexedAt),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
            CREATE INDEX IF NOT EXISTS IX_IndexedScopesHistory_Drive
                ON IndexedScopesHistory (DriveId, IndexedAt DESC);
        ");

        // Post-rebuild integrity. MUST be MigrationContext.QueryAsync — see
        // M0021 comment + docs/plans/feature/consistency-review/workstream-H/deferred.md.
        var fkViolations = (await context.QueryAsync<(string Table, long Rowid, string Parent, long FkId)>(
            "PRAGMA foreign_key_check;")).ToList();

        // This is the same integrity gate as M0021; it also covers the new IndexedScopesHistory
        // foreign key, which is trivially clean on an empty table.
        if (fkViolations.Count > 0)
        {
            // Each violation reads, for example, "OperationResults rowid=3 → Libraries".
            var summary = string.Join("; ",
                fkViolations.Select(v => $"{v.Table} rowid={v.Rowid} → {v.Parent}"));
            throw new InvalidOperationException(
                $"Foreign-key integrity check failed after M0022 rebuild ({fkViolations.Count} violations): {summary}");
        }

        // After this point, writers insert a new row per scan, and readers must choose the latest
        // by CompletedAt.
        context.Logger.LogInformation(
            "M0022: OperationResults now append-only history; IndexedScopesHistory audit log created");
    }

    /// <summary>
    /// This is a no-op because the migration is irreversible; collapsing the history back would
    /// need a latest-row-per-key choice that this method does not make.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => Task.CompletedTask;
}
