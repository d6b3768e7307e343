using System.Linq;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0028 — cost optimization reclaimable data.
///
/// DriveAnalyticsSummaryService (PR-F55) computes RecycleBinCount per drive from
/// MungedFiles where SourceType=3, but the storage model has no container for it,
/// so the value had nowhere to persist or feed the cost estimator's recycle-bin
/// lever. Additive with a default → existing rows read 0 ("not computed").
/// </summary>
public sealed class M0028_AddRecycleBinCount : IDbMigration
{
    public int Version => 28;
    public string Name => "AddRecycleBinCount";
    public string Description => "Add DriveAnalytics.RecycleBinCount column (read but never created)";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The column list is read first because SQLite has no ADD COLUMN IF NOT EXISTS, and a
        // second ALTER on a database that already has the column would fail.
        var cols = (await context.QueryAsync<string>(
            "SELECT name FROM pragma_table_info('DriveAnalytics');")).ToList();

        if (cols.Contains("RecycleBinCount"))
        {
            context.Logger.LogInformation("M0028: DriveAnalytics.RecycleBinCount already present — skipping");
            return;
        }

        // The NOT NULL column needs the DEFAULT 0, since SQLite rejects adding a NOT NULL column
        // without a default to a table that already holds rows. Existing rows read 0.
        await context.ExecuteAsync(
            "ALTER TABLE DriveAnalytics ADD COLUMN RecycleBinCount INTEGER NOT NULL DEFAULT 0;");
        context.Logger.LogInformation("M0028: added DriveAnalytics.RecycleBinCount");
    }

    /// <summary>
    /// Down does nothing even though IsReversible is true, so rolling back leaves RecycleBinCount
    /// in place. A later Up still works because it checks for the column first.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct) => Task.CompletedTask;
}
