/*
 * Stores named site groups and their ordered members in SQLite through Dapper. Reads use
 * connections from the factory's Open, and every write goes through its ExecuteWrite callback.
 * Reads load the groups first, then attach members, either with one bulk query grouped in memory
 * or with a per-group query. Writes check their input up front and return 0 or false on bad input
 * or on a constraint failure instead of throwing. Member changes also refresh the parent group's
 * UpdatedAt.
 */
using Dapper;
using FenneRia.Common.Models;

namespace FenneRia.Persistence.Data;

public class SiteGroupRepository : ISiteGroupRepository
{
    /// <summary>
    /// Name length is checked before trimming, so a name of 100 letters plus padding spaces is
    /// rejected.
    /// </summary>
    public const int MaxNameLength = 100;
    /// <summary>
    /// Limits both siteId and driveId in AddMember.
    /// </summary>
    public const int MaxIdLength = 512;

    private readonly DbConnectionFactory _db;

    public SiteGroupRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    public List<SiteGroup> GetAllWithMembers()
    {
        using var conn = _db.Open();
        var groups = conn.Query<SiteGroup>(
            "SELECT Id, Name, SortOrder, CreatedAt, UpdatedAt FROM SiteGroups ORDER BY SortOrder, Name COLLATE NOCASE")
            .AsList();

        // With no groups, the member query is skipped entirely.
        if (groups.Count == 0) return groups;

        // The rows arrive ordered by GroupId, SortOrder, Id, and GroupBy keeps that order, so each
        // group's list is sorted by SortOrder with Id breaking ties.
        var allMembers = conn.Query<SiteGroupMember>(@"
            SELECT Id, GroupId, Kind, SiteId, DriveId, SortOrder
            FROM SiteGroupMembers
            ORDER BY GroupId, SortOrder, Id")
            .AsList()
            .GroupBy(m => m.GroupId)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var group in groups)
        {
            // Groups with no member rows are skipped, so their Members and MemberCount stay as
            // SiteGroup initialises them.
            if (allMembers.TryGetValue(group.Id, out var members))
            {
                group.Members = members;
                group.MemberCount = members.Count;
            }
        }

        return groups;
    }

    public SiteGroup? GetById(long id)
    {
        using var conn = _db.Open();
        var group = conn.QuerySingleOrDefault<SiteGroup>(
            "SELECT Id, Name, SortOrder, CreatedAt, UpdatedAt FROM SiteGroups WHERE Id = @Id",
            new { Id = id });
        // An unknown id returns null without running the member query.
        if (group == null) return null;

        group.Members = conn.Query<SiteGroupMember>(@"
            SELECT Id, GroupId, Kind, SiteId, DriveId, SortOrder
            FROM SiteGroupMembers WHERE GroupId = @Id ORDER BY SortOrder, Id",
            new { Id = id }).AsList();
        group.MemberCount = group.Members.Count;
        return group;
    }

    public long Create(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength) return 0;

        long id = 0;
        _db.ExecuteWrite(conn =>
        {
            try
            {
                var now = DateTime.UtcNow.ToString("o");
                // The new group goes last, so if the highest SortOrder is 4 it gets 5. On an empty
                // table MAX yields NULL and COALESCE gives 0.
                id = conn.ExecuteScalar<long>(@"
                    INSERT INTO SiteGroups (Name, SortOrder, CreatedAt, UpdatedAt)
                    VALUES (@Name, COALESCE((SELECT MAX(SortOrder)+1 FROM SiteGroups), 0), @Now, @Now);
                    SELECT last_insert_rowid();",
                    new { Name = name.Trim(), Now = now });
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // Error code 19 is SQLite's constraint violation, reported to the caller as id 0.
                id = 0;
            }
        });
        return id;
    }

    public bool Rename(long id, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName) || newName.Length > MaxNameLength) return false;

        var ok = false;
        _db.ExecuteWrite(conn =>
        {
            try
            {
                var n = conn.Execute(
                    "UPDATE SiteGroups SET Name = @Name, UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = id, Name = newName.Trim(), Now = DateTime.UtcNow.ToString("o") });
                // n is the number of rows affected, which is 0 for an unknown id.
                ok = n > 0;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19)
            {
                // A constraint violation on rename is reported as false.
                ok = false;
            }
        });
        return ok;
    }

    public bool Delete(long id)
    {
        var removed = false;
        _db.ExecuteWrite(conn =>
        {
            var n = conn.Execute("DELETE FROM SiteGroups WHERE Id = @Id", new { Id = id });
            removed = n > 0;
        });
        return removed;
    }

    /// <summary>
    /// Assigns SortOrder values 0..N-1 to the supplied ordering.
    /// Any IDs not in the collection retain their current order value.
    /// </summary>
    public void ReorderGroups(IList<long> orderedIds)
    {
        // A null or empty list is a no-op.
        if (orderedIds == null || orderedIds.Count == 0) return;

        _db.ExecuteWrite(conn =>
        {
            // All updates commit together. If one throws, the transaction is disposed without
            // Commit and rolls back. For example, [7, 3] sets group 7 to 0 and group 3 to 1, and
            // ids that don't exist update nothing.
            using var tx = conn.BeginTransaction();
            for (int i = 0; i < orderedIds.Count; i++)
            {
                conn.Execute(
                    "UPDATE SiteGroups SET SortOrder = @Sort, UpdatedAt = @Now WHERE Id = @Id",
                    new { Sort = i, Id = orderedIds[i], Now = DateTime.UtcNow.ToString("o") },
                    transaction: tx);
            }
            tx.Commit();
        });
    }

    /// <summary>
    /// Idempotent: returns existing row Id if the (groupId, siteId, driveId) tuple is already a member.
    /// Returns 0 if the group doesn't exist or validation fails.
    /// </summary>
    public long AddMember(long groupId, string kind, string siteId, string? driveId)
    {
        // Kind must be exactly lowercase "site" or "library".
        if (kind != "site" && kind != "library") return 0;
        if (string.IsNullOrWhiteSpace(siteId) || siteId.Length > MaxIdLength) return 0;
        if (kind == "library")
        {
            if (string.IsNullOrWhiteSpace(driveId) || driveId.Length > MaxIdLength) return 0;
        }
        // For "site" members driveId is optional, but when given it still obeys the length limit.
        if (driveId is { Length: > MaxIdLength }) return 0;

        long id = 0;
        _db.ExecuteWrite(conn =>
        {
            // A plain DriveId = @DriveId is never true for NULL, so the explicit IS NULL branch is
            // needed to match site-only members. Kind is not part of the match.
            var existingId = conn.ExecuteScalar<long?>(@"
                SELECT Id FROM SiteGroupMembers
                WHERE GroupId = @GroupId AND SiteId = @SiteId
                  AND ((DriveId IS NULL AND @DriveId IS NULL) OR DriveId = @DriveId)",
                new { GroupId = groupId, SiteId = siteId, DriveId = driveId });
            if (existingId != null) { id = existingId.Value; return; }

            var groupExists = conn.ExecuteScalar<int>(
                "SELECT EXISTS(SELECT 1 FROM SiteGroups WHERE Id = @Id)",
                new { Id = groupId });
            // EXISTS yields 1 or 0.
            if (groupExists != 1) { id = 0; return; }

            // SortOrder is numbered within the group, so a group whose members reach SortOrder 2
            // gives the new member 3, and a group's first member gets 0.
            id = conn.ExecuteScalar<long>(@"
                INSERT INTO SiteGroupMembers (GroupId, Kind, SiteId, DriveId, SortOrder)
                VALUES (@GroupId, @Kind, @SiteId, @DriveId,
                        COALESCE((SELECT MAX(SortOrder)+1 FROM SiteGroupMembers WHERE GroupId = @GroupId), 0));
                SELECT last_insert_rowid();",
                new { GroupId = groupId, Kind = kind, SiteId = siteId, DriveId = driveId });

            // The timestamp is only refreshed after an actual insert, not when an existing member
            // is returned.
            conn.Execute("UPDATE SiteGroups SET UpdatedAt = @Now WHERE Id = @Id",
                new { Id = groupId, Now = DateTime.UtcNow.ToString("o") });
        });
        return id;
    }

    /// <summary>
    /// Returns true if the delete removed a row. Scoped by GroupId so a memberId
    /// belonging to a different group can never be deleted through this method.
    /// </summary>
    public bool RemoveMember(long groupId, long memberId)
    {
        var removed = false;
        _db.ExecuteWrite(conn =>
        {
            var n = conn.Execute(
                "DELETE FROM SiteGroupMembers WHERE Id = @MemberId AND GroupId = @GroupId",
                new { MemberId = memberId, GroupId = groupId });
            removed = n > 0;
            // UpdatedAt changes only when a row was actually deleted.
            if (removed)
            {
                conn.Execute("UPDATE SiteGroups SET UpdatedAt = @Now WHERE Id = @Id",
                    new { Id = groupId, Now = DateTime.UtcNow.ToString("o") });
            }
        });
        return removed;
    }
}
