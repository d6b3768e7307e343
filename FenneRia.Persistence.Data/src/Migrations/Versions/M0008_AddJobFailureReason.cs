/*
 * Version 8 creates the JobFailureReasonRef lookup table, adds a FailureReason column to Jobs, and
 * then backfills that column for old jobs whose error message is 'App restarted'. The steps must
 * run in this order, because the UPDATE reads the column that the ALTER adds. Each step is guarded
 * or only touches rows still at 0, so a rerun after a partial failure completes.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0008: Add FailureReason column to Jobs and JobFailureReasonRef lookup table.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0008_AddJobFailureReason : IDbMigration
{
    public int Version => 8;
    public string Name => "AddJobFailureReason";
    public string Description => "Add FailureReason column to Jobs and JobFailureReasonRef lookup table";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS JobFailureReasonRef (
                Id INTEGER PRIMARY KEY,
                Name TEXT NOT NULL,
                Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL,
                ModifiedAt TEXT NOT NULL);");

        var hasColumn = await context.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM pragma_table_info('Jobs') WHERE name = 'FailureReason'");

        if (hasColumn == 0)
        {
            // A NOT NULL column added to an existing table needs a default, so every existing row
            // gets 0, and the backfill below relies on 0 to find rows it has not yet touched.
            await context.ExecuteAsync(
                "ALTER TABLE Jobs ADD COLUMN FailureReason INTEGER NOT NULL DEFAULT 0");
        }

        // Data migration: Backfill existing "App restarted" failures to Restart reason
        await context.ExecuteAsync(
            "UPDATE Jobs SET FailureReason = 1 WHERE Status = 3 AND ErrorMessage = 'App restarted' AND FailureReason = 0");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        throw new NotSupportedException("Removing columns is not supported in SQLite");
    }
}
