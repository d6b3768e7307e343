using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Protect storage: <c>PermissionGrants</c>, a ports-pattern
/// persistence for the foundational Protect permission/sharing-link inventory
/// captured during drive seam enumeration.
///
/// Each row is one Graph <c>/drives/{id}/items/{itemId}/permissions</c>
/// entry — an ordinary share (Link is null), an "Anyone" sharing link with
/// <c>scope=anonymous</c>, or an organization-wide sharing link with
/// <c>scope=organization</c>. The B1.5 operator-confirmed Graph schema is:
/// <c>grantedTo.user</c> (Id/DisplayName), <c>grantedToV2.user</c>
/// (Id/DisplayName/Email), <c>grantedTo.siteUser</c>
/// (Email/LoginName/UserPrincipalName/Id/DisplayName),
/// <c>grantedToV2.siteUser</c>
/// (Email/LoginName/UserPrincipalName/Id/DisplayName), inherited-from as a
/// <c>driveItem</c> reference, <c>link</c> (Type/Scope/WebUrl/Application/
/// ExpirationDateTime/PreventsDownload), with Roles/Invitation/
/// Password/Share all live-validated.
///
/// Additive create-if-not-exists; reversible in <see cref="DownAsync"/>.
/// </summary>
public sealed class M0034_AddPermissionGrants : IDbMigration
{
    public int Version => 34;
    public string Name => "AddPermissionGrants";
    public string Description =>
        "Add foundational PermissionGrants permission/sharing-link inventory - PR-Protect B4a";
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    public bool IsReversible => true;

    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // Nothing makes (DriveId, ItemId, PermissionId) unique, so each rescan adds new rows for
        // the same permission. ScannedAtUtc and ScanJobId are what tell successive scans apart.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS PermissionGrants (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                PermissionId TEXT NOT NULL,
                Roles TEXT NOT NULL DEFAULT '',
                GrantedTo TEXT,
                GrantedToEmail TEXT,
                InheritedFrom TEXT,
                IsSharingLink INTEGER NOT NULL DEFAULT 0,
                LinkType TEXT,
                LinkScope TEXT,
                LinkExpirationDateTime TEXT,
                ScanJobId TEXT,
                ScannedAtUtc TEXT NOT NULL,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
            CREATE INDEX IF NOT EXISTS IX_PermissionGrants_Drive ON PermissionGrants(DriveId);
            CREATE INDEX IF NOT EXISTS IX_PermissionGrants_Drive_Item ON PermissionGrants(DriveId, ItemId);
        ");
    }

    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        await context.ExecuteAsync("DROP TABLE IF EXISTS PermissionGrants;");
    }
}
