using System.Text.Json.Serialization;

namespace FenneRia.Licensing.Common;

/// <summary>
/// Per-module claim — an entitlement level for one named module, regardless
/// of which licensing provider issued it. The signed payload's <c>modules[]</c>
/// array carries one ModuleClaim per module the issuer wants to enable.
/// <para>
/// <see cref="ProviderId"/> is a free string — the canonical well-known
/// values are <see cref="LicenseProviders.SelfIssued"/> and
/// <see cref="LicenseProviders.Relayed"/>. Keeping this a string rather than an
/// enum lets a client running against a newer payload with a previously
/// unknown provider id round-trip the claim verbatim instead of failing
/// deserialization.
/// </para>
/// </summary>
public record ModuleClaim
{
    /// <summary>
    /// Module identifier, e.g. "grc", "network", "prtg". Free-form string.
    /// </summary>
    public string ModuleId { get; init; } = "";

    /// <summary>Entitlement level for this module.</summary>
    public ModuleClaimLevel Level { get; init; } = ModuleClaimLevel.Free;

    /// <summary>
    /// License state for this module — distinct from the claim-level
    /// <c>Level</c>.
    /// Default <see cref="LicenseStatus.Active"/> applies to a claim with
    /// no explicit Status field.
    /// </summary>
    public LicenseStatus Status { get; init; } = LicenseStatus.Active;

    /// <summary>
    /// Which licensing provider issued this claim — one of
    /// <see cref="LicenseProviders"/> canonical constants, or any free
    /// string for newer providers.
    /// </summary>
    public string ProviderId { get; init; } = "";

    /// <summary>
    /// Per-module expiration. Null = no per-module expiration.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
}
