using FenneRia.Common.Models;

namespace FenneRia.Services.Services.SiteGroups;

/// <summary>
/// Account-local named site/library collections, stored in the
/// per-connection tenant store.
/// </summary>
public interface ISiteGroupService
{
    /// <summary>Maximum length of a group name.</summary>
    int MaxNameLength { get; }

    /// <summary>Every group with its members.</summary>
    List<SiteGroup> GetAllWithMembers();

    /// <summary>
    /// Fetches one group by its id.
    /// </summary>
    SiteGroup GetById(long id);

    /// <summary>Creates a group with the trimmed name. Throws on an invalid
    /// name or a case-insensitive duplicate.</summary>
    long Create(string name);

    /// <summary>Renames a group; false when not found. Throws on an invalid
    /// name or a duplicate.</summary>
    bool Rename(long id, string newName);

    /// <summary>Deletes a group and its members; false when not
    /// found.</summary>
    bool Delete(long id);

    /// <summary>Rewrites each group's sort order to match the position of
    /// its id in <paramref name="orderedIds"/>. Group ids not present in
    /// the list keep their existing order.</summary>
    void ReorderGroups(IList<long> orderedIds);

    /// <summary>
    /// Adds a member to a group and returns the member's id.
    /// </summary>
    long AddMember(long groupId, string kind, string siteId, string driveId);

    /// <summary>Removes one member by its own id within a group;
    /// <c>false</c> when not found.</summary>
    bool RemoveMember(long groupId, long memberId);

    /// <summary><see cref="AddMember"/> off the caller's thread, for the UI.</summary>
    Task<long> AddMemberAsync(long groupId, string kind, string siteId, string driveId);

    /// <summary><see cref="RemoveMember"/> off the caller's thread, for the UI.</summary>
    Task<bool> RemoveMemberAsync(long groupId, long memberId);
}
