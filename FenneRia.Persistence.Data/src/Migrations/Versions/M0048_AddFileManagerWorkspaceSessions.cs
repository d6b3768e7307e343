/*
 * Creates the live workspace-session table and a quarantine table beside it, and drops both on
 * rollback. CREATE TABLE IF NOT EXISTS lets Up run again without error where the tables already
 * exist.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

public sealed class M0048_AddFileManagerWorkspaceSessions : IDbMigration
{
    public int Version => 48;
    public string Name => "AddFileManagerWorkspaceSessions";
    public string Description => "Add per-user, per-tenant, per-product File Manager workspace sessions";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The composite key (UserId, TenantId, ProductId) admits one row per triple, so a second
        // plain INSERT for the same triple fails. Quarantine rows have their own AUTOINCREMENT Id
        // and no key on these fields, so one session can be quarantined many times.
        return context.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS FileManagerWorkspaceSessions (
                UserId TEXT NOT NULL,
                TenantId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                SchemaVersion INTEGER NOT NULL,
                PayloadJson TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                PRIMARY KEY (UserId, TenantId, ProductId)
            );

            CREATE TABLE IF NOT EXISTS FileManagerWorkspaceSessionQuarantine (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                UserId TEXT NOT NULL,
                TenantId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                SchemaVersion INTEGER NOT NULL,
                PayloadJson TEXT NOT NULL,
                OriginalUpdatedAtUtc TEXT NOT NULL,
                QuarantinedAtUtc TEXT NOT NULL,
                Reason TEXT NOT NULL
            );
            """);
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Quarantine is dropped before sessions, the reverse of creation; IF EXISTS keeps either
        // drop from failing when its table is absent.
        return context.ExecuteAsync("""
            DROP TABLE IF EXISTS FileManagerWorkspaceSessionQuarantine;
            DROP TABLE IF EXISTS FileManagerWorkspaceSessions;
            """);
    }
}
