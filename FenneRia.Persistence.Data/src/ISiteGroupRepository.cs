using System.Collections.Generic;
using FenneRia.Common.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// User-defined site groups (named collections of site and/or drive members) for the
    /// sidebar SITE GROUPS section. Pure CRUD; the selection model lives in the companion's
    /// SiteGroupSelection. Schema v71.
    /// </summary>
    public interface ISiteGroupRepository
    {
        /// <summary>All groups with their members, ordered by SortOrder. Defensive empty list when none.</summary>
        List<SiteGroup> GetAllWithMembers();

        /// <summary>One group with its members, or null when id is unknown.</summary>
        SiteGroup GetById(long id);

        /// <summary>Creates a group and returns its id.</summary>
        long Create(string name);

        /// <summary>Renames a group. Returns false when id is unknown.</summary>
        bool Rename(long id, string newName);

        /// <summary>Deletes a group and its members. Returns false when id is unknown.</summary>
        bool Delete(long id);

        /// <summary>Persists the whole group display order in one transaction. Unknown ids are skipped.</summary>
        void ReorderGroups(IList<long> orderedIds);

        /// <summary>
        /// Adds a member to a group and returns its id. kind is "site" or "drive"; exactly
        /// the matching id must be non-null. Duplicate members are the caller's concern.
        /// </summary>
        long AddMember(long groupId, string kind, string siteId, string driveId);

        /// <summary>Removes a member. Returns false when the member id is unknown.</summary>
        bool RemoveMember(long groupId, long memberId);
    }
}
