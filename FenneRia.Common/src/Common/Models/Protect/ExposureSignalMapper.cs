using System.Collections.Generic;
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// Normalises raw Graph permission data into <see cref="ExposureSignals"/> for
/// scoring. Stateless and pure.
/// </summary>
public static class ExposureSignalMapper
{
    /// <summary>Maps a single permission grant into exposure signals.</summary>
    public static ExposureSignals ToSignals(PermissionGrant g)
    {
        System.ArgumentNullException.ThrowIfNull(g);
        LinkScope scope = MapScope(g.LinkScope);
        // Only link, role, expiry and external-target signals are set here. Age, labels, creator,
        // staleness and site risk stay at their defaults, so a score from this mapping alone
        // leaves them out.
        return new ExposureSignals
        {
            LinkScope = scope,
            Role = MapRole(g.Roles),
            HasNoExpiration = g.IsSharingLink && !g.LinkExpirationDateTime.HasValue,
            TargetsExternalPrincipal = g.GranteeType == GranteeType.External && scope == LinkScope.Users,
        };
    }

    /// <summary>Maps a sharing-link scope string (case-insensitive).</summary>
    public static LinkScope MapScope(string? scope) => scope?.Trim().ToLowerInvariant() switch
    {
        "anonymous" => LinkScope.Anonymous,
        "organization" => LinkScope.Organization,
        "users" => LinkScope.Users,
        "existingaccess" => LinkScope.ExistingAccess,
        _ => LinkScope.Unknown,
    };

    /// <summary>Maps the highest role present in the role list (Owner &gt; Write &gt; Read).</summary>
    public static PermissionRole MapRole(IReadOnlyList<string>? roles)
    {
        if (roles is null || roles.Count == 0)
        {
            return PermissionRole.Unknown;
        }

        PermissionRole best = PermissionRole.Unknown;
        foreach (string raw in roles)
        {
            // Null entries and unrecognised roles map to Unknown and never replace a better match.
            // Both "write" and "edit" count as Write.
            PermissionRole current = raw?.Trim().ToLowerInvariant() switch
            {
                "owner" => PermissionRole.Owner,
                "write" or "edit" => PermissionRole.Write,
                "read" => PermissionRole.Read,
                _ => PermissionRole.Unknown,
            };
            // This comparison uses the enum's numeric order, so the result is right only if Owner
            // ranks above Write, Write above Read, and Read above Unknown.
            if (current > best)
            {
                best = current;
            }
        }
        return best;
    }
}
