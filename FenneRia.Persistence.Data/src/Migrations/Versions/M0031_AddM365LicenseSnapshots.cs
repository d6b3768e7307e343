using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0031 — raw M365 license snapshot data foundation for Cost Optimization
/// PR 1277-B.
///
/// Introduces two new fact tables that decouple the estimator (PR 1277-C)
/// from live Graph for every day 2+ run:
///
///   <c>M365SubscribedSkuSnapshot</c> — one row per SKU per M365 scan capturing
///   tenant-level license unit counts (subscribed SKUs). Estimator reads tenant
///   inventory against this snapshot.
///
///   <c>M365UserLicenseSnapshot</c> — one row per user per M365 scan capturing
///   which SKUs that user holds plus last-sign-in. Powers the reclaimable-seat
///   lever (users with assigned-but-never-signed-in licenses whose last pull
///   was older than the threshold).
///
/// This migration also marks <c>LicenseSkuSnapshot</c> as superseded — it was
/// never populated by any code and the modern M365 scanner now writes the
/// Subscribed-SKU and User-License tables directly. The table is left in
/// place (no destructive migration under the safety contract) but documented
/// as no-longer-written.
///
/// Additive create-if-not-exists. Reversible.
/// </summary>
public sealed class M0031_AddM365LicenseSnapshots : IDbMigration
{
    public int Version => 31;
    public string Name => "AddM365LicenseSnapshots";
    public string Description =>
        "Add raw M365 license scan snapshot tables (M365SubscribedSkuSnapshot, M365UserLicenseSnapshot)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    /// <summary>
    /// Neither snapshot table has a foreign key or a unique constraint. The same SkuId or UserId
    /// may appear once per ScannedAtUtc, and rows from repeated scans accumulate rather than
    /// replace each other.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS M365SubscribedSkuSnapshot (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScannedAtUtc TEXT NOT NULL,
                SkuId TEXT NOT NULL,
                SkuPartNumber TEXT,
                PrepaidEnabledUnits INTEGER NOT NULL DEFAULT 0,
                PrepaidSuspendedUnits INTEGER NOT NULL DEFAULT 0,
                PrepaidWarningUnits INTEGER NOT NULL DEFAULT 0,
                ConsumedUnits INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );");

        // AssignedSkuIdsJson defaults to the JSON text '[]', so a user with no assignments still
        // holds a parseable empty array rather than NULL.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS M365UserLicenseSnapshot (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ScannedAtUtc TEXT NOT NULL,
                UserId TEXT NOT NULL,
                UserPrincipalName TEXT,
                LastSignInUtc TEXT,
                AssignedSkuIdsJson TEXT NOT NULL DEFAULT '[]',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );");

        // Indexing ScannedAtUtc in descending order supports reading the newest scan first.
        await context.ExecuteAsync(@"
            CREATE INDEX IF NOT EXISTS IX_M365SubscribedSkuSnapshot_Time
                ON M365SubscribedSkuSnapshot(ScannedAtUtc DESC);");

        await context.ExecuteAsync(@"
            CREATE INDEX IF NOT EXISTS IX_M365UserLicenseSnapshot_Time
                ON M365UserLicenseSnapshot(ScannedAtUtc DESC);");
    }

    /// <summary>
    /// The two snapshot tables do not reference each other, so the order of these drops does not
    /// matter. Rolling back loses all scanned snapshot rows.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS M365UserLicenseSnapshot;");
        await context.ExecuteAsync("DROP TABLE IF EXISTS M365SubscribedSkuSnapshot;");
    }
}
