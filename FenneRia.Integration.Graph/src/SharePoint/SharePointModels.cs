using System.Collections.Generic;

namespace FenneRia.Integration.Graph.SharePoint;

/// <summary>One sharing/permission grant on a drive root, in Graph-neutral form.</summary>
public sealed record AudienceGrant
{
    /// <summary>
    /// Kind is required so that no grant can default silently to AnonymousLink, which is the enum's
    /// zero value.
    /// </summary>
    public required AudienceGrantKind Kind { get; init; }

    /// <summary>The Graph permission id, needed to remove this grant during narrowing. Empty if unavailable.</summary>
    public string? PermissionId { get; init; } = "";

    /// <summary>The grantee's principal id (user/group object id), or empty for link grants.</summary>
    public string PrincipalId { get; init; } = "";

    /// <summary>Link scope (<c>"anonymous"</c>/<c>"organization"</c>/<c>"users"</c>), or empty for direct grants.</summary>
    public string Scope { get; init; } = "";

    public string DisplayName { get; init; } = "";

    /// <summary>
    /// Roles keeps the values Graph gave, which may be empty when the permission carried no roles.
    /// </summary>
    public IReadOnlyList<string> Roles { get; init; } = System.Array.Empty<string>();
}

/// <summary>The live sharing posture of one drive's root item.</summary>
public sealed record SharePointAudience
{
    public string DriveId { get; init; } = "";

    /// <summary>
    /// The root item's sharing grants. <b>Empty</b> means one of two things —
    /// <see cref="ReadSucceeded"/> distinguishes them and the ladder must not conflate "read it, no
    /// grants = PASS" with "couldn't read it".
    /// </summary>
    public IReadOnlyList<AudienceGrant> Grants { get; init; } = System.Array.Empty<AudienceGrant>();

    /// <summary>
    /// <c>false</c> when the permissions call failed or the drive couldn't be reached; the empty
    /// <see cref="Grants"/> list then must not be read as "locked down".
    /// </summary>
    public bool ReadSucceeded { get; init; }

    /// <summary>"Anyone with the link" — the top exposure. False also when the audience is unreadable.</summary>
    public bool HasAnonymousLink => Grants.Any(g => g.Kind == AudienceGrantKind.AnonymousLink);

    /// <summary>
    /// This is computed from Grants and not from ReadSucceeded, so it is false for an unreadable
    /// audience as well.
    /// </summary>
    public bool HasOrganizationLink => Grants.Any(g => g.Kind == AudienceGrantKind.OrganizationLink);

    /// <summary>
    /// An empty list gives false here, so "specific grants only" never holds when nothing was read.
    /// A single Unknown grant also makes it false.
    /// </summary>
    public bool HasSpecificGrantsOnly => Grants.Count > 0 && Grants.All(g => g.Kind is AudienceGrantKind.DirectUser or AudienceGrantKind.DirectGroup);

    /// <summary>The audience could not be read (missing scope, throttle, or transport) — degrade-and-disclose.</summary>
    public static SharePointAudience Unreadable(string driveId) => new() { DriveId = driveId, ReadSucceeded = false };
}

/// <summary>A freshly provisioned document library (a backing list).</summary>
public sealed record ProvisionedLibrary
{
    public required string SiteId { get; init; }
    /// <summary>
    /// ListId and DriveId are empty when the create call or the drive lookup returned no id, and a
    /// later narrowing call needs DriveId.
    /// </summary>
    public string ListId { get; init; } = "";
    public string DriveId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string WebUrl { get; init; } = "";
}

/// <summary>Result of narrowing a library's sharing audience.</summary>
public sealed record AudienceNarrowingResult
{
    /// <summary>
    /// It is false after the first failed delete or after cancellation. RemovedGrantCount can still
    /// be above zero then, because deletes are not rolled back.
    /// </summary>
    public bool Succeeded { get; init; }

    /// <summary>How many grants were removed.</summary>
    public int RemovedGrantCount { get; init; }

    /// <summary>Populated when <see cref="Succeeded"/> is <c>false</c>.</summary>
    public string? ErrorMessage { get; init; }
}
