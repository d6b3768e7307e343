using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Brings existing installations up to the current schema.
/// On fresh databases, M0001 creates all columns and this migration finds them already present.
/// On upgraded databases, this adds: Jobs.ModifiedAt, Jobs.CreatedAt, Jobs.ResultJson,
/// site metadata columns, Settings.Category, OperationResults timestamps.
/// </summary>
public sealed class M0003_AddMissingColumns : IDbMigration
{
    public int Version => 3;
    public string Name => "AddMissingColumns";
    public string Description => "Add ModifiedAt, CreatedAt, ResultJson, site metadata columns to Jobs; Category to Settings; timestamps to OperationResults";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false; // Column additions can't be cleanly reversed in SQLite

    /// <summary>
    /// Checks each column before adding it, so fresh databases that already have them from step 1
    /// are left untouched.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Helper: add column only if it doesn't already exist
        async Task AddIfMissing(string table, string column, string definition)
        {
            // Table and column names are spliced into the SQL text, so only the fixed literals
            // below may be passed here.
            var exists = await context.ExecuteScalarAsync<int>(
                $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{column}'");
            if (exists == 0)
                await context.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {column} {definition}");
        }

        // Existing rows get an empty string for these NOT NULL timestamps, because SQLite's ADD
        // COLUMN rejects a NOT NULL column without a constant default.
        await AddIfMissing("Jobs", "CreatedAt", "TEXT NOT NULL DEFAULT ''");
        await AddIfMissing("Jobs", "ModifiedAt", "TEXT NOT NULL DEFAULT ''");
        await AddIfMissing("Jobs", "ResultJson", "TEXT");
        await AddIfMissing("Jobs", "SiteId", "TEXT DEFAULT ''");
        await AddIfMissing("Jobs", "SiteName", "TEXT DEFAULT ''");
        await AddIfMissing("Jobs", "ListId", "TEXT DEFAULT ''");
        await AddIfMissing("Jobs", "LibraryName", "TEXT DEFAULT ''");
        await AddIfMissing("Settings", "Category", "INTEGER NOT NULL DEFAULT 0");
        await AddIfMissing("OperationResults", "CreatedAt", "TEXT NOT NULL DEFAULT ''");
        await AddIfMissing("OperationResults", "ModifiedAt", "TEXT NOT NULL DEFAULT ''");
    }

    /// <summary>
    /// Because this is a no-op, the columns added above stay in place after a rollback.
    /// </summary>
    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // SQLite doesn't support DROP COLUMN in older versions — no-op
        return Task.CompletedTask;
    }
}
