/*
 * Creates the six Cost Optimization tables and five lookup indexes, and drops the tables again on
 * the way down. UpAsync builds CostAnalysisRun first because CostOpportunity, LicenseSkuSnapshot
 * and StorageCostFinding hold foreign keys to it. It adds the indexes only after every table
 * exists. Every statement uses IF NOT EXISTS or IF EXISTS, so running it against a database that
 * already has a table leaves that table's shape and rows as they are. Deleting a run cascades to
 * its opportunities and findings and only clears the run link on SKU snapshots.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Introduces the six Cost Optimization tables that back the
/// Estimate layer (EPIC-COST-001) — the run/snapshot/assumption inputs and the
/// outputs the estimator prices. Table shape, indexes, and enum int values come
/// verbatim from the Cost Optimization spec. All tables are new and
/// the enum columns are INTEGER.
/// </summary>
public sealed class M0029_AddCostTables : IDbMigration
{
    /// <summary>
    /// Sits between M0028 and M0030. M0030's ALTER TABLE CostAssumptions needs the table created
    /// here. M0031 and M0032 later act on LicenseSkuSnapshot and VerifiedSavingsRecord from this
    /// step.
    /// </summary>
    public int Version => 29;
    /// <summary>
    /// Matches the class name without its M0029_ prefix, the same pattern every migration in this
    /// folder follows.
    /// </summary>
    public string Name => "AddCostTables";
    /// <summary>
    /// The bracketed labels in this text are descriptive only and change no behaviour. M0031
    /// documents LicenseSkuSnapshot as no longer written. M0032's Up drops VerifiedSavingsRecord,
    /// and M0032's Down recreates it in the same shape as here.
    /// </summary>
    public string Description =>
        "Add Cost Optimization foundation tables (CostAnalysisRun [live], CostOpportunity [live-I005/A001], CostAssumptions [live], LicenseSkuSnapshot [superseded-M0031], StorageCostFinding [deferred], VerifiedSavingsRecord [deferred]) - PR-Cost1";
    /// <summary>
    /// Up only creates new tables and indexes with IF NOT EXISTS, so it never alters or removes
    /// existing rows. A rerun finds everything present and changes nothing.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    /// <summary>
    /// True because DownAsync drops all six tables. Any cost data written after Up is lost with
    /// them.
    /// </summary>
    public bool IsReversible => true;

    /// <summary>
    /// Runs seven statements: six tables, then one batch of indexes. CostAnalysisRun must come
    /// before its three child tables. The foreign keys to Jobs and Libraries only act on delete
    /// while SQLite foreign-key enforcement is on. Then deleting a Jobs row nulls JobId and
    /// RemediationJobId, and deleting a Libraries row removes its StorageCostFinding rows.
    /// CostAssumptions allows one row per (ScopeType, ScopeId), so two inserts that both omit the
    /// scope columns share the default pair, and the second one fails. Its
    /// VersionBloatThresholdBytes default of 1073741824 is 1024 × 1024 × 1024 bytes.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Run — one estimator pass over a scope (spec section 10.1 — CostAnalysisRun).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS CostAnalysisRun (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScopeType INTEGER NOT NULL DEFAULT 0,
                ScopeId TEXT NOT NULL DEFAULT '',
                JobId TEXT,
                SourceScanId TEXT,
                AssumptionsVersion TEXT,
                Status INTEGER NOT NULL DEFAULT 0,
                StartedAtUtc TEXT,
                CompletedAtUtc TEXT,
                IncludedOpportunityCount INTEGER NOT NULL DEFAULT 0,
                TotalPotentialAnnualSavings REAL NOT NULL DEFAULT 0,
                TotalVerifiedSavingsYtd REAL NOT NULL DEFAULT 0,
                TotalReclaimableBytes INTEGER NOT NULL DEFAULT 0,
                ErrorMessage TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (JobId) REFERENCES Jobs(JobId) ON DELETE SET NULL
            );
        ");

        // Opportunity — ranked improvement produced by the estimator (spec 10.2).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS CostOpportunity (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CostAnalysisRunId INTEGER NOT NULL,
                Rank INTEGER NOT NULL DEFAULT 0,
                OpportunityType INTEGER NOT NULL,
                Category INTEGER NOT NULL,
                Title TEXT NOT NULL,
                Description TEXT,
                PotentialAnnualSavings REAL NOT NULL DEFAULT 0,
                ReclaimableBytes INTEGER NOT NULL DEFAULT 0,
                ReclaimableSeats INTEGER NOT NULL DEFAULT 0,
                AffectedUserCount INTEGER NOT NULL DEFAULT 0,
                AffectedSiteCount INTEGER NOT NULL DEFAULT 0,
                AffectedItemCount INTEGER NOT NULL DEFAULT 0,
                ImpactLevel INTEGER NOT NULL DEFAULT 0,
                EffortLevel INTEGER NOT NULL DEFAULT 0,
                ReliabilityLevel INTEGER NOT NULL DEFAULT 0,
                Status INTEGER NOT NULL DEFAULT 0,
                CapabilityGate INTEGER NOT NULL DEFAULT 0,
                IncludedInRollup INTEGER NOT NULL DEFAULT 0,
                CalculationNotes TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (CostAnalysisRunId) REFERENCES CostAnalysisRun(Id) ON DELETE CASCADE
            );
        ");

        // SKU snapshot — raw License & Service opportunity inputs (spec 10.4).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS LicenseSkuSnapshot (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CostAnalysisRunId INTEGER,
                SnapshotAtUtc TEXT NOT NULL,
                SkuId TEXT NOT NULL,
                SkuPartNumber TEXT,
                DisplayName TEXT,
                CapabilityStatus INTEGER NOT NULL DEFAULT 0,
                AppliesTo TEXT,
                PrepaidEnabledUnits INTEGER NOT NULL DEFAULT 0,
                PrepaidSuspendedUnits INTEGER NOT NULL DEFAULT 0,
                PrepaidWarningUnits INTEGER NOT NULL DEFAULT 0,
                ConsumedUnits INTEGER NOT NULL DEFAULT 0,
                UnassignedUnits INTEGER NOT NULL DEFAULT 0,
                ConfiguredAnnualUnitPrice REAL NOT NULL DEFAULT 0,
                PotentialAnnualSavings REAL NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (CostAnalysisRunId) REFERENCES CostAnalysisRun(Id) ON DELETE SET NULL
            );
        ");

        // Per-item storage finding — snapshot input, deferred (spec 10.3). FK to
        // Libraries(DriveId); the anchor spec's Drives table does not exist here.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS StorageCostFinding (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                CostAnalysisRunId INTEGER NOT NULL,
                DriveId TEXT,
                SiteId TEXT,
                LibraryId TEXT,
                ItemId TEXT,
                FindingType INTEGER NOT NULL,
                Path TEXT,
                FileName TEXT,
                FileExtension TEXT,
                SizeBytes INTEGER NOT NULL DEFAULT 0,
                ReclaimableBytes INTEGER NOT NULL DEFAULT 0,
                CurrentVersionBytes INTEGER NOT NULL DEFAULT 0,
                VersionHistoryBytes INTEGER NOT NULL DEFAULT 0,
                LastModifiedUtc TEXT,
                DeletedUtc TEXT,
                DuplicateGroupId TEXT,
                ConfidenceLevel INTEGER NOT NULL DEFAULT 0,
                RecommendedAction TEXT,
                IsActionable INTEGER NOT NULL DEFAULT 0,
                Notes TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (CostAnalysisRunId) REFERENCES CostAnalysisRun(Id) ON DELETE CASCADE,
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );
        ");

        // Verified savings ledger — post-execution attestation, deferred (A001 §9).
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
        ");

        // Assumptions — editable cost inputs, keyed by scope (spec 10.6).
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS CostAssumptions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScopeType INTEGER NOT NULL DEFAULT 0,
                ScopeId TEXT NOT NULL DEFAULT '',
                CurrencyCode TEXT NOT NULL DEFAULT 'USD',
                StorageCostPerGbYear REAL NOT NULL DEFAULT 0,
                DefaultAnnualSeatPrice REAL NOT NULL DEFAULT 0,
                StaleContentThresholdDays INTEGER NOT NULL DEFAULT 730,
                DormantLicenseThresholdDays INTEGER NOT NULL DEFAULT 90,
                AbandonedSiteThresholdDays INTEGER NOT NULL DEFAULT 365,
                VersionBloatThresholdBytes INTEGER NOT NULL DEFAULT 1073741824,
                UpdatedByUserId TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UNIQUE (ScopeType, ScopeId)
            );
        ");

        // Indexes — run/opportunity lookup, finding lookup, snapshot time, and
        // ledger time (spec names the finding index ..._Run).
        await context.ExecuteAsync(@"
            CREATE INDEX IF NOT EXISTS IX_CostAnalysisRun_Scope_Time
                ON CostAnalysisRun(ScopeType, ScopeId, CompletedAtUtc DESC);
            CREATE INDEX IF NOT EXISTS IX_CostOpportunity_Run
                ON CostOpportunity(CostAnalysisRunId);
            CREATE INDEX IF NOT EXISTS IX_StorageCostFinding_Run
                ON StorageCostFinding(CostAnalysisRunId);
            CREATE INDEX IF NOT EXISTS IX_LicenseSkuSnapshot_Time
                ON LicenseSkuSnapshot(SnapshotAtUtc DESC);
            CREATE INDEX IF NOT EXISTS IX_VerifiedSavings_Scope_Time
                ON VerifiedSavingsRecord(ScopeType, ScopeId, VerifiedAtUtc DESC);
        ");
    }

    /// <summary>
    /// Drops tables only; SQLite removes each table's indexes along with it. IF EXISTS keeps a
    /// table that is already gone from failing the batch. One example is VerifiedSavingsRecord once
    /// M0032's Up has run.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Child tables are listed before CostAnalysisRun, which three of them reference. With
        // foreign keys enforced, the parent's implicit row deletion then has no referencing rows
        // left to cascade into or null out. CostAssumptions has no keys either way, so it can go
        // last.
        await context.ExecuteAsync(@"
            DROP TABLE IF EXISTS VerifiedSavingsRecord;
            DROP TABLE IF EXISTS StorageCostFinding;
            DROP TABLE IF EXISTS LicenseSkuSnapshot;
            DROP TABLE IF EXISTS CostOpportunity;
            DROP TABLE IF EXISTS CostAnalysisRun;
            DROP TABLE IF EXISTS CostAssumptions;
        ");
    }
}
