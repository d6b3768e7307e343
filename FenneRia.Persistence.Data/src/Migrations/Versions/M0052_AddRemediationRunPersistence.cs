/*
 * Creates the four remediation tables and two RunId indexes, and rolls back by dropping indexes
 * first, then tables. RemediationRuns holds one header row per RunId; action and undo-ledger rows
 * refer to their run through a plain RunId column that the schema does not constrain, so deleting
 * a run leaves them in place. Keeper decisions are keyed by drive and duplicate group rather than
 * by run, with one row per group on a drive.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Persistence for remediation runs: every cleanup or maintenance operation
/// records a durable run with its action rows, undo-ledger entries and
/// duplicate-keeper decisions, so the record survives a failed process and an
/// undo can reconstruct the keeper decision later.
/// </summary>
public sealed class M0052_AddRemediationRunPersistence : IDbMigration
{
    public int Version => 52;

    public string Name => "AddRemediationRunPersistence";

    public string Description
        => "Add tenant-scoped remediation run / run-action / undo-ledger / duplicate-keeper-decision tables (I016-A001)";

    public MigrationRisk Risk => MigrationRisk.NonDestructive;

    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // In RemediationRuns most columns are NOT NULL with a default of '' or 0, so an insert
        // that omits them stores an empty string or zero; only FinishedUtc, ScoreBefore and
        // ScoreAfter may be NULL, and StartedUtc has no default, so every run insert must supply
        // it.
        await context.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS RemediationRuns (
                RunId TEXT PRIMARY KEY,
                Name TEXT NOT NULL DEFAULT '',
                StartedUtc TEXT NOT NULL,
                FinishedUtc TEXT NULL,
                RunBy TEXT NOT NULL DEFAULT '',
                ScoreBefore INTEGER NULL,
                ScoreAfter INTEGER NULL,
                ItemsChanged INTEGER NOT NULL DEFAULT 0,
                ReclaimedBytes INTEGER NOT NULL DEFAULT 0,
                Failures INTEGER NOT NULL DEFAULT 0,
                Status TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS RemediationRunActions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RunId TEXT NOT NULL,
                ActionKind TEXT NOT NULL DEFAULT '',
                Title TEXT NOT NULL DEFAULT '',
                ResultJson TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS RemediationUndoLedger (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RunId TEXT NOT NULL,
                ItemId TEXT NOT NULL DEFAULT '',
                Kind TEXT NOT NULL DEFAULT '',
                PayloadJson TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS RemediationKeeperDecisions (
                DriveId TEXT NOT NULL,
                GroupId TEXT NOT NULL,
                PayloadJson TEXT NOT NULL DEFAULT '',
                UpdatedUtc TEXT NOT NULL,
                PRIMARY KEY (DriveId, GroupId)
            );
            """);

        // Action and ledger rows are read and replaced per run, hence the RunId indexes; the
        // AUTOINCREMENT Id keeps insertion order among one run's rows.
        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_RemediationRunActions_Run ON RemediationRunActions(RunId);
            """);

        await context.ExecuteAsync("""
            CREATE INDEX IF NOT EXISTS IX_RemediationUndoLedger_Run ON RemediationUndoLedger(RunId);
            """);
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Each statement uses IF EXISTS, so a rollback over a partly created schema still
        // completes.
        return context.ExecuteAsync("""
            DROP INDEX IF EXISTS IX_RemediationUndoLedger_Run;
            DROP INDEX IF EXISTS IX_RemediationRunActions_Run;
            DROP TABLE IF EXISTS RemediationKeeperDecisions;
            DROP TABLE IF EXISTS RemediationUndoLedger;
            DROP TABLE IF EXISTS RemediationRunActions;
            DROP TABLE IF EXISTS RemediationRuns;
            """);
    }
}
