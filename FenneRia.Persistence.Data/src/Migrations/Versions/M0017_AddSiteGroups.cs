using System.Threading;
using System.Threading.Tasks;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Adds <c>SiteGroups</c> and <c>SiteGroupMembers</c> so users can assemble
/// arbitrary groups of sites and libraries.
/// </summary>
/// <remarks>
/// SiteGroupMembers.Kind is a TEXT column with a CHECK constraint that
/// restricts the value to one of <c>site</c> / <c>library</c>. SiteId is
/// NOT NULL and DriveId is nullable — a library member carries a DriveId,
/// a site member leaves it NULL.
///
/// The only SQLite-level FK is GroupId → SiteGroups.Id (cascade delete).
/// No FK is declared on SiteGroupMembers.SiteId / DriveId, so removing a
/// site or drive leaves its member rows on disk.
/// </remarks>
public sealed class M0017_AddSiteGroups : IDbMigration
{
    /// <summary>
    /// Runs after 16, so FK enforcement on the older tables is already in place when these tables
    /// appear.
    /// </summary>
    public int Version => 17;
    public string Name => "AddSiteGroups";
    public string Description => "Add SiteGroups + SiteGroupMembers tables for user-defined site/library groupings";
    /// <summary>
    /// Only creates tables and indexes; no existing row is changed or removed.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    /// <summary>
    /// Reversible because DownAsync just drops the two new tables. Any groups the users created are
    /// lost when it runs.
    /// </summary>
    public bool IsReversible => true;

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so re-running Up on a database that already has the
    /// tables is a no-op. An existing table keeps its old shape even if it differs from this one.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // The name is unique without regard to case: "Finance" and "finance" cannot both exist,
        // and inserting the second fails.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS SiteGroups (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                Name       TEXT    NOT NULL UNIQUE COLLATE NOCASE,
                SortOrder  INTEGER NOT NULL DEFAULT 0,
                CreatedAt  TEXT    NOT NULL,
                UpdatedAt  TEXT    NOT NULL
            );
        ");

        // The CHECK is case-sensitive, so 'Site' or 'LIBRARY' is rejected. Nothing ties Kind to
        // DriveId, so a 'site' row with a DriveId, or a 'library' row without one, is still
        // accepted.
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS SiteGroupMembers (
                Id         INTEGER PRIMARY KEY AUTOINCREMENT,
                GroupId    INTEGER NOT NULL,
                Kind       TEXT    NOT NULL CHECK (Kind IN ('site', 'library')),
                SiteId     TEXT    NOT NULL,
                DriveId    TEXT,
                SortOrder  INTEGER NOT NULL DEFAULT 0,
                FOREIGN KEY (GroupId) REFERENCES SiteGroups(Id) ON DELETE CASCADE
            );
        ");

        // Supports loading a group's members and the GroupId side of the cascade delete from
        // SiteGroups.
        await context.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_groupmembers_group_id ON SiteGroupMembers(GroupId);");
        await context.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_groupmembers_site_id  ON SiteGroupMembers(SiteId);");
        // Site members store NULL here, so lookups by DriveId only ever match library members.
        await context.ExecuteAsync("CREATE INDEX IF NOT EXISTS idx_groupmembers_drive_id ON SiteGroupMembers(DriveId);");
    }

    /// <summary>
    /// Drops the tables in reverse order of creation.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Members go first because they reference SiteGroups. SiteGroups is then dropped with no
        // child table left pointing at it.
        await context.ExecuteAsync("DROP TABLE IF EXISTS SiteGroupMembers;");
        await context.ExecuteAsync("DROP TABLE IF EXISTS SiteGroups;");
    }
}
