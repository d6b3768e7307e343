namespace FenneRia.Persistence.Data.Migrations.Versions;

using FenneRia.Persistence.Data.Migrations.Abstractions;

/// <summary>
/// Add grantee provenance (who the permission was
/// granted TO) to the existing PermissionGrants table — GranteeType
/// INTEGER NOT NULL DEFAULT 0 — plus the GranteeTypeRef value table.
/// NonDestructive.
/// </summary>
public sealed class M0036_AddGranteeTypeToPermissionGrants : IDbMigration
{
    public int Version => 36;
    public string Name => "AddGranteeTypeToPermissionGrants";
    public string Description => "Add PermissionGrants.GranteeType grantee provenance - PR-Protect B4b-1a";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => false;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The check makes the migration safe to rerun, since ALTER TABLE ADD COLUMN fails on an
        // existing column.
        if (!context.ColumnExists("PermissionGrants", "GranteeType"))
        {
            // SQLite requires a non-null default when adding a NOT NULL column, so existing grants
            // all read as GranteeType 0.
            await context.ExecuteAsync(
                "ALTER TABLE PermissionGrants ADD COLUMN GranteeType INTEGER NOT NULL DEFAULT 0");
        }

        // Id has no AUTOINCREMENT, so value rows carry explicit Ids that GranteeType values can
        // match; Tag must be unique.
        await context.ExecuteAsync(
            @"
            CREATE TABLE IF NOT EXISTS GranteeTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);");
    }

    public Task DownAsync(MigrationContext context, CancellationToken ct)
        => throw new NotSupportedException("Removing columns is not supported in SQLite");
}
