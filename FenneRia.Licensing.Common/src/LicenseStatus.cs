using System.Text.Json.Serialization;

namespace FenneRia.Licensing.Common;

/// <summary>
/// License state, orthogonal to the <see cref="ModuleClaimLevel"/>.
/// <para>
/// <see cref="Active"/> is the happy path. <see cref="GracePeriod"/> preserves
/// the license for a brief window after expiry. <see cref="Expired"/> marks a
/// license that is no longer honored. <see cref="Suspended"/> is a distinct
/// state the issuer can force regardless of any expiration date.
/// Serialised as names ("Active", "GracePeriod", …) like
/// <see cref="LicenseTier"/> and <see cref="ModuleClaimLevel"/>.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseStatus
{
    /// <summary>
    /// Unlicensed is value 0, so default(LicenseStatus) is Unlicensed. ModuleClaim sets Active
    /// explicitly. Renaming any member breaks existing payloads, because names are what gets
    /// serialised.
    /// </summary>
    Unlicensed,
    Active,
    Expired,
    GracePeriod,
    Suspended,

    // The names below are appended (never reordered): the licence service (Free, Trial, Grace),
    // the module claims (Invalid, Unavailable, Revoked) and the pages (Licensed, FreeTier,
    // InGrace, ActiveLocal, GraceExpired, None) read them. They are distinct values, not
    // aliases, so the names above keep serialising as they always did.
    Free,
    Trial,
    Grace,
    Invalid,
    Unavailable,
    Revoked,
    Licensed,
    FreeTier,
    InGrace,
    ActiveLocal,
    GraceExpired,
    None,
}
