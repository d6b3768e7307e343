using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// F008 finisher: add the optional one-time job-type-specific detail payload
/// column (nullable TEXT) so a job can store whole-job detail beyond the
/// per-item ledger (e.g. the frozen download plan).
/// </summary>
public sealed class M0046_AddJobDetailPayloadColumn : IDbMigration
{
    public int Version => 46;
    public string Name => "AddJobDetailPayloadColumn";
    public string Description
        => "Add JobDetail.Detail nullable TEXT payload column (one-time job-type-specific detail, e.g. the frozen download plan)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The column is nullable, so existing JobDetail rows get null and need no default.
        if (!context.ColumnExists("JobDetail", "Detail"))
        {
            await context.ExecuteAsync("ALTER TABLE JobDetail ADD COLUMN Detail TEXT;");
        }
    }

    /// <summary>
    /// Down drops the column and any payloads stored in it.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        if (context.ColumnExists("JobDetail", "Detail"))
        {
            // ALTER TABLE DROP COLUMN needs a SQLite version that supports it.
            await context.ExecuteAsync("ALTER TABLE JobDetail DROP COLUMN Detail;");
        }
    }
}
