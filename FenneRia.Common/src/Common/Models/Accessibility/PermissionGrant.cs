namespace FenneRia.Common.Models.Accessibility;

/// <summary>
/// Represents a permission grant on a SharePoint item, normalized from
/// Microsoft Graph permission responses.
/// </summary>
public sealed record PermissionGrant
{
    /// <summary>
    /// The drive ID.
    /// </summary>
    public required string DriveId { get; init; } = string.Empty;

    /// <summary>
    /// SharePoint item ID.
    /// </summary>
    public required string ItemId { get; init; } = string.Empty;

    /// <summary>
    /// The Graph permission ID.
    /// </summary>
    public required string PermissionId { get; init; } = string.Empty;

    /// <summary>
    /// Granted roles (e.g., "read", "write", "owner").
    /// </summary>
    public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The ID of the grantee (user ID, group ID, or application ID).
    /// </summary>
    public string? GrantedTo { get; init; }

    /// <summary>
    /// The email of the grantee (for user grantees).
    /// </summary>
    public string? GrantedToEmail { get; init; }

    /// <summary>
    /// If the permission is inherited, the name of the source.
    /// </summary>
    public string? InheritedFrom { get; init; }

    /// <summary>
    /// Whether this grant is from a sharing link.
    /// </summary>
    public bool IsSharingLink { get; init; }

    /// <summary>
    /// Link type for sharing links.
    /// </summary>
    public string? LinkType { get; init; }

    /// <summary>
    /// Link scope for sharing links (anyone, organization, specificPeople).
    /// </summary>
    public string? LinkScope { get; init; }

    /// <summary>
    /// Expiration date for the sharing link, if applicable.
    /// </summary>
    public DateTimeOffset? LinkExpirationDateTime { get; init; }

    /// <summary>
    /// The type of grantee (User, Group, Application, ServicePrincipal).
    /// </summary>
    public GranteeType GranteeType { get; init; }
}
