/*
 * Adds an owner to exposure findings and an audit ledger for them: a nullable Owner column on
 * ExposureFindings, the FindingAuditEvents table with its FindingId index, and the
 * FindingAuditEventTypeRef value table. Every step is guarded or uses IF NOT EXISTS, so Up can run
 * again on a partly migrated database. Down always throws.
 */
namespace FenneRia.Persistence.Data.Migrations.Versions;

using FenneRia.Persistence.Data.Migrations.Abstractions;

/// <summary>
/// Finding assignment + audit trail.
/// ExposureFindings.Owner (nullable TEXT) plus the FindingAuditEvents
/// ledger and its FindingAuditEventTypeRef value table. NonDestructive.
/// </summary>
public sealed class M0037_AddFindingAudit : IDbMigration
{
    public int Version => 37;
    public string Name => "AddFindingAudit";
    public string Description => "Add ExposureFindings.Owner + FindingAuditEvents ledger - PR-Protect B7-1";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The column has no default, so existing findings get NULL as their Owner.
        if (!context.ColumnExists("ExposureFindings", "Owner"))
        {
            await context.ExecuteAsync(
                "ALTER TABLE ExposureFindings ADD COLUMN Owner TEXT");
        }

        // Each event row belongs to one finding; when SQLite foreign-key enforcement is on,
        // deleting a finding also deletes its events. FromStatus, ToStatus, Owner, Note and Actor
        // are nullable, so an event row only needs to fill the fields it uses.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS FindingAuditEvents (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                FindingId TEXT NOT NULL REFERENCES ExposureFindings(Id) ON DELETE CASCADE,
                EventType INTEGER NOT NULL,
                FromStatus INTEGER,
                ToStatus INTEGER,
                Owner TEXT,
                Note TEXT,
                Actor TEXT,
                OccurredAtUtc TEXT NOT NULL,
                CreatedAt TEXT NOT NULL);");

        await context.ExecuteAsync(
            @"CREATE INDEX IF NOT EXISTS IX_FindingAuditEvents_FindingId ON FindingAuditEvents(FindingId);");

        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS FindingAuditEventTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Removing columns is not supported in SQLite");
}
