/*
 * Creates the ModuleActivations table. ModuleId is the primary key, so there is at most one row
 * per module, with a required IsEnabled flag and an optional enable time, actor and JSON
 * configuration. IF NOT EXISTS makes a rerun a no-op, and Down always throws, matching
 * IsReversible false.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0038_AddModuleActivations : IDbMigration
{
    public int Version => 38;
    public string Name => "AddModuleActivations";
    public string Description => "Add ModuleActivations table (per-tenant module enable/disable) - PR-Module C3-1";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS ModuleActivations (
                ModuleId TEXT PRIMARY KEY,
                IsEnabled INTEGER NOT NULL,
                EnabledAtUtc TEXT,
                EnabledBy TEXT,
                ConfigurationJson TEXT,
                CreatedAt TEXT NOT NULL,
                ModifiedAt TEXT NOT NULL);");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Dropping tables is not supported in SQLite");
}
