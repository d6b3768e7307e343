using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Immutable Verified Savings fact ledger.
///
/// <c>RemediationOutcome</c> is the APPEND-ONLY base fact the Verified Savings
/// projection (A003) replays: one row per completed remediation OCCURRENCE.
/// Kind-specific factual numbers default to zero, matching Execute's
/// write-what-you-have approach (ReclaimedBytes for Storage, RemovedSeats for
/// License). No frozen basis snapshot is stored and no annualized savings
/// amount is kept on the row; these rows feed verified/recoverable spend
/// rather than invented savings.
///
/// Additive create + removal of the EMPTY v1 <c>VerifiedSavingsRecord</c>
/// (zero readers/writers). Reversible in Down.
/// </summary>
public sealed class M0032_AddRemediationOutcome : IDbMigration
{
    public int Version => 32;
    public string Name => "AddRemediationOutcome";
    public string Description =>
        "Add immutable RemediationOutcome fact ledger; drop conflated empty VerifiedSavingsRecord (verified savings is now a derived projection) - PR-Cost A2";
    public MigrationRisk Risk => MigrationRisk.Destructive;
    public bool IsReversible => true;

    /// <summary>
    /// RemediationOutcome is created before VerifiedSavingsRecord is dropped. If the drop fails,
    /// the new ledger already exists and a rerun skips creating it because of IF NOT EXISTS.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Kind-specific amounts default to 0, so a row only needs to supply the figure that
        // applies to its kind. JobId uses SET NULL, so deleting a job keeps the outcome row.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS RemediationOutcome (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                OccurredAtUtc TEXT NOT NULL,
                DriveId TEXT,
                SiteId TEXT,
                Kind INTEGER NOT NULL,
                ReclaimedBytes INTEGER NOT NULL DEFAULT 0,
                RemovedSeats INTEGER NOT NULL DEFAULT 0,
                ItemCount INTEGER NOT NULL DEFAULT 0,
                SourceOpportunityType INTEGER,
                JobId TEXT,
                PerformedByUserId TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_RemediationOutcome_Time
                ON RemediationOutcome(OccurredAtUtc DESC);
            CREATE INDEX IF NOT EXISTS IX_RemediationOutcome_Kind_Time
                ON RemediationOutcome(Kind, OccurredAtUtc DESC);
        ");

        // v1 table was created empty and never written/read; the projection
        // replaces it. Removed in Up.
        await context.ExecuteAsync("DROP TABLE IF EXISTS VerifiedSavingsRecord;");
    }

    /// <summary>
    /// Down restores the table and its index with the same structure as M0029 but no data. Any rows
    /// that were in VerifiedSavingsRecord before Up are not brought back.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS RemediationOutcome;");
        // Restore the old empty table shape (matches M0029) so Down is real.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS VerifiedSavingsRecord (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScopeType INTEGER NOT NULL DEFAULT 0,
                ScopeId TEXT NOT NULL DEFAULT '',
                ActionId TEXT,
                SourceOpportunityId INTEGER,
                RemediationJobId TEXT,
                Category INTEGER NOT NULL,
                SavingsType INTEGER NOT NULL,
                VerifiedAtUtc TEXT NOT NULL,
                ReclaimedBytes INTEGER NOT NULL DEFAULT 0,
                RemovedSeats INTEGER NOT NULL DEFAULT 0,
                AnnualizedSavingsAmount REAL NOT NULL DEFAULT 0,
                PerformedByUserId TEXT,
                VerificationMethod TEXT,
                Notes TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (RemediationJobId) REFERENCES Jobs(JobId) ON DELETE SET NULL
            );
            CREATE INDEX IF NOT EXISTS IX_VerifiedSavings_Scope_Time
                ON VerifiedSavingsRecord(ScopeType, ScopeId, VerifiedAtUtc DESC);
        ");
    }
}
