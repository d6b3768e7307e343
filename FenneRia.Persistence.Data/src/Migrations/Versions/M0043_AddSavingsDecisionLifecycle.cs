/*
 * Adds decision tracking to RemediationOutcome: Provenance and DecisionState integer columns, plus
 * a SavingsDecisionHistory child table tied to each outcome, with a per-outcome newest-first
 * index. The column adds are guarded, and the table and index use IF NOT EXISTS, so Up can be
 * rerun. Down always throws.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// I004/A001: persist a recommendation's Provenance and decision state on
/// RemediationOutcome + a child SavingsDecisionHistory table.
/// </summary>
public sealed class M0043_AddSavingsDecisionLifecycle : IDbMigration
{
    public int Version => 43;
    public string Name => "AddSavingsDecisionLifecycle";
    public string Description
        => "Add Provenance + DecisionState columns to RemediationOutcome; create SavingsDecisionHistory child table - I004/A001";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        if (!context.ColumnExists("RemediationOutcome", "Provenance"))
        {
            // SQLite requires a default when adding a NOT NULL column, so existing outcome rows
            // take Provenance 0.
            await context.ExecuteAsync(
                "ALTER TABLE RemediationOutcome ADD COLUMN Provenance INTEGER NOT NULL DEFAULT 0;");
        }

        if (!context.ColumnExists("RemediationOutcome", "DecisionState"))
        {
            // Existing rows start at DecisionState 1, not 0, and keep that value until something
            // changes it.
            await context.ExecuteAsync(
                "ALTER TABLE RemediationOutcome ADD COLUMN DecisionState INTEGER NOT NULL DEFAULT 1;");
        }

        // With foreign keys enforced, ON DELETE RESTRICT means an outcome that has history rows
        // can't be deleted. The table and its index are sent together in a single ExecuteAsync
        // call.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS SavingsDecisionHistory (
                Id                   INTEGER PRIMARY KEY AUTOINCREMENT,
                RemediationOutcomeId INTEGER NOT NULL,
                DecisionState        INTEGER NOT NULL,
                DecidedAtUtc         TEXT    NOT NULL,
                DecidedByUserId      TEXT,
                Reason               TEXT,
                CreatedAt            TEXT    NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (RemediationOutcomeId) REFERENCES RemediationOutcome(Id) ON DELETE RESTRICT
            );
            CREATE INDEX IF NOT EXISTS IX_SavingsDecisionHistory_OutcomeTime
                ON SavingsDecisionHistory(RemediationOutcomeId, DecidedAtUtc DESC);
        ");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Removing columns is not supported in SQLite");
}
