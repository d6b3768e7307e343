using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Adds the <c>SkuAnnualPricesJson</c> column to <c>CostAssumptions</c>.
///
/// Per-SKU annual prices live here as a single JSON column on the existing scoped
/// assumption row (a JSON map keyed by <c>SkuId</c> inside) rather than a child
/// table — the license lever prices each <c>LicenseSkuSnapshot</c> row by its
/// <c>SkuId</c>, and this matches the project's existing JSON-blob conventions
/// (<c>AssessmentSnapshot.*Json</c>, <c>Jobs.ConfigurationJson</c>,
/// <c>SavedReports.*Json</c>). Nullable and additive: assumption rows that predate
/// this column read back as <c>null</c> ("no per-SKU prices"). <c>CostAssumptions</c> is
/// <c>UNIQUE (ScopeType, ScopeId)</c>, so upsert-only convergence means each scope keeps
/// a single row carrying this payload.
/// </summary>
public sealed class M0030_AddSkuPrices : IDbMigration
{
    public int Version => 30;
    public string Name => "AddSkuPrices";
    public string Description =>
        "Add CostAssumptions.SkuAnnualPricesJson (per-SKU annual prices) for the license lever - PR-Cost2b";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    /// <summary>
    /// The ColumnExists check keeps Up rerunnable, because SQLite errors when asked to add a column
    /// that already exists.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        if (!context.ColumnExists("CostAssumptions", "SkuAnnualPricesJson"))
        {
            // The column is nullable with no default, so rows written before this migration read
            // null.
            await context.ExecuteAsync("ALTER TABLE CostAssumptions ADD COLUMN SkuAnnualPricesJson TEXT;");
        }
    }

    /// <summary>
    /// IsReversible is false, so this empty Down is not expected to undo the column.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct) => Task.CompletedTask;
}
