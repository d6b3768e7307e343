using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// M0013: Add TenantInfo singleton table for tenant DB self-identification.
/// Ensures every per-tenant DB records its tenant GUID on first open.
///
/// IMPORTANT: Append new migrations here. Never rewrite history.
/// </summary>
public sealed class M0013_AddTenantInfo : IDbMigration
{
    public int Version => 13;
    public string Name => "AddTenantInfo";
    public string Description => "Adds TenantInfo singleton table for tenant DB self-identification";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The CHECK on Id limits the table to a single row; a second insert with Id 1 fails on the
        // key.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS TenantInfo (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                TenantId TEXT NOT NULL,
                TenantName TEXT,
                FirstUsedAt TEXT NOT NULL
            );
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS TenantInfo;");
    }
}
