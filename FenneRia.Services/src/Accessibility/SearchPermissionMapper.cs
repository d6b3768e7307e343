using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// Search ViewableBy flags → PermissionGrant.
/// </summary>
public static class SearchPermissionMapper
{
    /// <summary>
    /// Maps a search row to at most one read grant: an anonymous sharing-link
    /// grant when the row is viewable by anonymous users, otherwise an
    /// external grant when it is viewable by external users.
    /// </summary>
    /// <param name="driveId">The drive the row's item belongs to.</param>
    /// <param name="graphItemId">The drive item id the grants attach to.</param>
    public static IEnumerable<PermissionGrant> Map(string driveId, string graphItemId, SearchExposureRow row)
    {
        // The anonymous branch returns early, so a row yields at most one grant and both flags set
        // still produce only the anonymous grant.
        if (row.ViewableByAnonymousUsers)
        {
            // Highest tier: an anonymous flag supersedes the external one.
            yield return new PermissionGrant
            {
                DriveId = driveId,
                ItemId = graphItemId,
                PermissionId = "search:anonymous",
                Roles = ["read"],
                IsSharingLink = true,
                LinkScope = "anonymous",
                GranteeType = GranteeType.ExternalUser
            };
            yield break;
        }
        // Neither flag set yields no grants at all.
        if (row.ViewableByExternalUsers)
        {
            // Fixed PermissionIds make the grant id the same for every item, so uniqueness must
            // come from DriveId and ItemId.
            yield return new PermissionGrant
            {
                DriveId = driveId,
                ItemId = graphItemId,
                PermissionId = "search:external",
                Roles = ["read"],
                GranteeType = GranteeType.ExternalUser
            };
        }
    }
}
