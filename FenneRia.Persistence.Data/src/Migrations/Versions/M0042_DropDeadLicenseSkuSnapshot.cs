/*
 * In Up, drops the LicenseSkuSnapshot table and its time index. In Down, recreates the same table
 * shape and index, but empty. Both directions use IF EXISTS or IF NOT EXISTS, so each can run
 * again without error. Risk is Destructive because Up discards any stored rows, and Down can't
 * restore them.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// I005/B001: drop the dead LicenseSkuSnapshot table (superseded by M0031
/// M365SubscribedSkuSnapshot; never written). Down restores the schema
/// but NOT rows.
/// </summary>
public sealed class M0042_DropDeadLicenseSkuSnapshot : IDbMigration
{
    public int Version => 42;
    public string Name => "DropDeadLicenseSkuSnapshot";
    public string Description
        => "Drop the dead LicenseSkuSnapshot table (superseded by M0031 M365SubscribedSkuSnapshot; never written)";
    public MigrationRisk Risk => MigrationRisk.Destructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP INDEX IF EXISTS IX_LicenseSkuSnapshot_Time;");
        await context.ExecuteAsync("DROP TABLE IF EXISTS LicenseSkuSnapshot;");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // CostAnalysisRunId is nullable with ON DELETE SET NULL, so when foreign keys are
        // enforced, deleting a run keeps its snapshots and only clears the link. The unit-count
        // and price columns default to 0. CreatedAt defaults to SQLite's current UTC time, in the
        // form 'YYYY-MM-DD HH:MM:SS'.
        await context.ExecuteAsync(
            @"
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

        // Because SnapshotAtUtc is indexed DESC, newest-first reads can walk the index from its
        // start.
        await context.ExecuteAsync(
            "CREATE INDEX IF NOT EXISTS IX_LicenseSkuSnapshot_Time ON LicenseSkuSnapshot(SnapshotAtUtc DESC);");
    }
}
