using System.Text.Json.Serialization;

namespace FenneRia.Common.Models.Accessibility;

/// <summary>
/// Vendor-neutral permission role carried on a permission entrypoint.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PermissionRole
{
    /// <summary>Unmapped or pre-classification sentinel.</summary>
    Unknown = 0,

    /// <summary>Read access.</summary>
    Read = 1,

    /// <summary>Write / contribute / edit access. One level above <see cref="Read"/>.</summary>
    Write = 2,

    /// <summary>Owner / full control. Highest rank in the permission ladder.</summary>
    Owner = 3
}

/// <summary>
/// Classification of the principal named by a permission entrypoint, relative to
/// the middleware tenant boundary. Vendor-neutral.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GranteeType
{
    /// <summary>Unmapped or pre-classification sentinel.</summary>
    Unknown = 0,

    /// <summary>Principal that belongs to the same directory / domain as the middleware tenant.</summary>
    Internal = 1,

    /// <summary>Principal outside the middleware tenant boundary.</summary>
    External = 2,

    /// <summary>Anyone-with-link or equivalent unauthenticated principal.</summary>
    Anonymous = 3,

    /// <summary>An external user (longer name).</summary>
    ExternalUser = External,

    /// <summary>Everyone in an organization, as search permissions report it.</summary>
    Organization = 4
}

/// <summary>
/// Scope of a shareable-link permission entrypoint.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LinkScope
{
    /// <summary>Not a link scope or pre-classification sentinel.</summary>
    Unknown = 0,

    /// <summary>Anyone-with-link access.</summary>
    Anonymous = 1,

    /// <summary>Organization-wide link within the middleware tenant.</summary>
    Organization = 2,

    /// <summary>Specific named users.</summary>
    Users = 3,

    /// <summary>Access for those who already have access.</summary>
    ExistingAccess = 4
}
