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
}
