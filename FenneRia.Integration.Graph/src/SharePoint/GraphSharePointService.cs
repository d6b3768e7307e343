/*
 * Reads, provisions and narrows the sharing of SharePoint document libraries through a Graph
 * client, which each public method gets fresh from the factory. Reading lists the drive root's
 * permissions and turns each one into a neutral AudienceGrant through MapPermission; any failure
 * becomes an Unreadable audience instead of an exception. Creating a library takes two calls: one
 * posts a documentLibrary list, and a second resolves that list's drive. Narrowing deletes root
 * permissions by id and reports how many were removed, even when it stops partway.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.Permissions;
using Microsoft.Graph.Models;

namespace FenneRia.Integration.Graph.SharePoint;

/// <summary>
/// Concrete SharePoint service. Sites, drives, lists and permissions all go through the Graph Beta client.
/// </summary>
public sealed class GraphSharePointService : IGraphSharePointService
{
    private readonly IGraphClientFactory _graphFactory;
    private readonly ILogger<GraphSharePointService> _logger;

    public GraphSharePointService(IGraphClientFactory graphFactory, ILogger<GraphSharePointService> logger)
    {
        _graphFactory = graphFactory;
        _logger = logger;
    }

    /// <summary>
    /// siteId is used only in the warning log; the permissions request goes through driveId alone.
    /// </summary>
    public async Task<SharePointAudience> ReadLibraryAudienceAsync(string siteId, string driveId, CancellationToken ct = default)
    {
        try
        {
            var client = _graphFactory.Create();
            var response = await client.Drives[driveId].Items["root"].Permissions
                .GetAsync(requestConfiguration: null, cancellationToken: ct)
                .ConfigureAwait(false);
            var grants = new List<AudienceGrant>();
            // A null response or null Value counts as zero grants, and ReadSucceeded is still
            // true.
            foreach (var p in response?.Value ?? new List<Permission>())
                grants.Add(MapPermission(p));
            return new SharePointAudience { DriveId = driveId, Grants = grants, ReadSucceeded = true };
        }
        catch (Exception ex)
        {
            // Degrade-and-disclose: a missing scope, a throttle, or a transport fault
            // becomes an Unreadable library, not a run error.
            _logger.LogWarning(ex, "ReadLibraryAudienceAsync failed for site={SiteId} drive={DriveId}", siteId, driveId);
            // Every exception is caught here, including cancellation through ct, so callers see
            // ReadSucceeded false rather than a throw.
            return SharePointAudience.Unreadable(driveId);
        }
    }

    /// <summary>
    /// Only the drive lookup is guarded, so a failure while creating the list reaches the caller.
    /// </summary>
    public async Task<ProvisionedLibrary> CreateLibraryAsync(string siteId, string displayName, CancellationToken ct = default)
    {
        var client = _graphFactory.Create();
        var created = await client.Sites[siteId].Lists.PostAsync(
            new Microsoft.Graph.Models.List
            {
                DisplayName = displayName,
                ListProp = new ListInfo { Template = "documentLibrary" },
            },
            requestConfiguration: null,
            cancellationToken: ct).ConfigureAwait(false);
        // If Graph returns no id, ListId is empty, the drive lookup is skipped and DriveId stays
        // empty.
        var listId = created?.Id ?? "";
        var driveId = "";
        var webUrl = created?.WebUrl ?? "";
        if (!string.IsNullOrEmpty(listId))
        {
            try
            {
                var drive = await client.Sites[siteId].Lists[listId].Drive
                    .GetAsync(requestConfiguration: null, cancellationToken: ct)
                    .ConfigureAwait(false);
                driveId = drive?.Id ?? "";
            }
            catch (Exception ex)
            {
                // The list already exists at this point; the result still returns with an empty
                // DriveId.
                _logger.LogWarning(ex, "Resolved list {ListId} but failed to read its drive id", listId);
            }
        }
        return new ProvisionedLibrary { SiteId = siteId, ListId = listId, DriveId = driveId, DisplayName = displayName, WebUrl = webUrl };
    }

    public async Task<AudienceNarrowingResult> SetLibraryAudienceAsync(
        string siteId, string driveId, IReadOnlyList<AudienceGrant> grantsToRemove, CancellationToken ct = default)
    {
        var client = _graphFactory.Create();
        var removed = 0;
        try
        {
            foreach (var grant in grantsToRemove)
            {
                // A grant without a permission id is neither deleted nor counted: with three
                // grants and one empty id, at most two deletes run and RemovedGrantCount is 2.
                if (string.IsNullOrEmpty(grant.PermissionId)) continue;
                // Checked before each delete, so cancellation stops the loop between requests, and
                // the catch turns it into a failed result.
                ct.ThrowIfCancellationRequested();
                await client.Drives[driveId].Items["root"].Permissions[grant.PermissionId!]
                    .DeleteAsync(requestConfiguration: null, cancellationToken: ct)
                    .ConfigureAwait(false);
                removed++;
            }
            return new AudienceNarrowingResult { Succeeded = true, RemovedGrantCount = removed };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SetLibraryAudienceAsync failed for site={SiteId} drive={DriveId}", siteId, driveId);
            // removed counts the deletes that finished before the fault; those permissions stay
            // removed.
            return new AudienceNarrowingResult { Succeeded = false, RemovedGrantCount = removed, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The checks run in order: a sharing link first, then a group, then a user or site user, and
    /// anything else is Unknown.
    /// </summary>
    private static AudienceGrant MapPermission(Permission p)
    {
        var roles = p.Roles?.ToList() ?? new List<string>();
        var id = p.Id ?? "";

        if (p.Link is { } link)
        {
            var scope = link.Scope ?? "";
            // The scope is matched case-insensitively, so "Anonymous" maps to AnonymousLink; a
            // "users" link is classed as DirectUser.
            var kind = scope.ToLowerInvariant() switch
            {
                "anonymous" => AudienceGrantKind.AnonymousLink,
                "organization" => AudienceGrantKind.OrganizationLink,
                "users" => AudienceGrantKind.DirectUser,
                _ => AudienceGrantKind.Unknown,
            };
            return new AudienceGrant
            {
                Kind = kind, PermissionId = id, Scope = scope, Roles = roles,
                DisplayName = string.IsNullOrEmpty(link.WebUrl) ? scope + " link" : "sharing link",
            };
        }

        // The group is tested first, so an identity that carries both a group and a user is
        // classed as a group.
        var identity = p.GrantedToV2;
        if (identity?.Group != null)
            return new AudienceGrant
            {
                Kind = AudienceGrantKind.DirectGroup, PermissionId = id, Roles = roles,
                PrincipalId = identity.Group.Id ?? "", DisplayName = identity.Group.DisplayName ?? "group",
            };
        if (identity?.User != null || identity?.SiteUser != null)
            return new AudienceGrant
            {
                Kind = AudienceGrantKind.DirectUser, PermissionId = id, Roles = roles,
                PrincipalId = identity?.User?.Id ?? "",
                DisplayName = identity?.User?.DisplayName ?? identity?.SiteUser?.DisplayName ?? "user",
            };

        return new AudienceGrant { Kind = AudienceGrantKind.Unknown, PermissionId = id, Roles = roles };
    }
}
