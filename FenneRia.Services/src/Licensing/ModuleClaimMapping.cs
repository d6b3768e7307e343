using FenneRia.Common.Models.Modules;
using FenneRia.Licensing.Common;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Translates the module-entitlement claims on a validated <see cref="LicenseResponse"/> into the
/// product's <see cref="ModuleEntitlementSet"/> — the seam between the *untrusted wire* and the
/// *authoritative* product model.
///
/// This lives in Services/ deliberately: <c>FenneRia.Licensing.Common.LicenseResponse</c> already
/// references <c>FenneRia.Common.Models.Modules.LicenseProviderId</c>, so Common —
/// which itself references Licensing.Common via <see cref="FenneRia.Common.Models.Modules.ILicenseModuleProvider"/> —
/// cannot reference the other way without a build cycle. The mapping is proper plumbing, so it stays
/// with the service layer rather than buying a vertical slice for one static conversion.
/// </summary>
/// <remarks>
/// This is the *only* place the Common assembly crosses into the wire shape — by design: the product
/// entitlement *types* (<c>ModuleEntitlement</c> and friends) flow to the UI and the modular core, but
/// the read path <em>builds</em> them exclusively here, and the write path <em>encodes</em> them
/// exclusively in <see cref="FenneRiaLicenseStore"/>. Keep it that way: new module-awareness work
/// must not leak wire detail into the UI or the core.
/// </remarks>
public static class ModuleClaimMapping
{
    /// <summary>
    /// Builds the entitlement set for a validated response. Malformed items — no identity, no issuing
    /// provider, a Denied status carrying a grant, or a set that breaks the denial-high-water rule —
    /// are handled *fail-tolerantly*, exactly per AD-016's rule that module entitlements must never
    /// brick the shell: a bad item (or one from a mismatched issuer) denies/drops that module and is
    /// logged; a malformed set degrades to <see cref="ModuleEntitlementSet.Empty"/>. The rest of the
    /// bundle — including its denials — always survives, and the access core stays dark by default.
    /// </summary>
    public static ModuleEntitlementSet ToEntitlementSet(LicenseResponse response, ILogger? logger = null)
    {
        // A null response is a caller error and throws; only the claims inside a response are
        // handled fail-tolerantly.
        ArgumentNullException.ThrowIfNull(response);

        var claims = response.Modules;
        // A null list and an empty list both mean no module claims, so both return the shared
        // Empty set.
        if (claims is null || claims.Count == 0)
        {
            return ModuleEntitlementSet.Empty;
        }

        var entitlements = new List<ModuleEntitlement>(claims.Count);
        foreach (ModuleClaim claim in claims)
        {
            // Each claim is mapped on its own, so one bad claim drops only itself and leaves the
            // others intact.
            ModuleEntitlement? mapped = ToEntitlement(claim, logger);
            if (mapped is not null)
            {
                entitlements.Add(mapped);
            }
        }

        // Only building the set is guarded here; the per-claim mapping in the loop runs outside
        // this try.
        try
        {
            return new ModuleEntitlementSet(entitlements);
        }
        catch (ArgumentException ex)
        {
            // Defense in depth: skipping malformed items above should leave the set valid, but a
            // mapping bug here must still never brick the shell — degrade to nothing (all locked).
            logger?.LogWarning(ex, "License response carried a malformed module claim set; entitlements denied");
            return ModuleEntitlementSet.Empty;
        }
    }

    private static ModuleEntitlement? ToEntitlement(ModuleClaim claim, ILogger? logger)
    {
        // Whitespace-only ids count as missing, just like null or empty ones.
        if (string.IsNullOrWhiteSpace(claim.ModuleId))
        {
            logger?.LogWarning("Dropping module claim with no module id");
            return null;
        }

        // A claim without an issuer cannot be attributed to a provider, so it is dropped rather
        // than defaulted.
        if (string.IsNullOrWhiteSpace(claim.ProviderId))
        {
            logger?.LogWarning("Dropping module claim for '{ModuleId}' with no issuing provider", claim.ModuleId);
            return null;
        }

        // The status is resolved first because a Denied result forces the level to None below.
        ModuleEntitlementStatus status = ToStatus(claim.Status);
        // Defensive, not load-bearing: the provider never issues a level against a denied module. It
        // is *not* where the denial-vs-level rule lives — the entitlement model owns that (its
        // constructor rejects a denied-with-grant entitlement, caught for the whole set above); this
        // just declines to forge one for the never-produced (Denied, level> None) combination.
        ModuleEntitlementLevel level = status == ModuleEntitlementStatus.Denied
            ? ModuleEntitlementLevel.None
            : ToLevel(claim.Level);

        return new ModuleEntitlement
        {
            ModuleId = new ModuleId(claim.ModuleId),
            GrantedLevel = level,
            Status = status,
            Provider = new LicenseProviderId(claim.ProviderId),
            // The wire carries UTC DateTimes, which deserialize as Unspecified — normalise to UTC.
            ExpiresAt = ToUtcOffset(claim.ExpiresAt)
        };
    }

    /// <summary>
    /// An unrecognised or out-of-range level falls back to None, the lowest grant.
    /// </summary>
    private static ModuleEntitlementLevel ToLevel(ModuleClaimLevel level) => level switch
    {
        ModuleClaimLevel.None => ModuleEntitlementLevel.None,
        ModuleClaimLevel.Observe => ModuleEntitlementLevel.Observe,
        ModuleClaimLevel.Attribute => ModuleEntitlementLevel.Attribute,
        ModuleClaimLevel.Write => ModuleEntitlementLevel.Write,
        ModuleClaimLevel.Administer => ModuleEntitlementLevel.Administer,
        ModuleClaimLevel.Preview => ModuleEntitlementLevel.Preview,
        ModuleClaimLevel.Ephemeral => ModuleEntitlementLevel.Ephemeral,
        _ => ModuleEntitlementLevel.None
    };

    /// <summary>
    /// Denied comes from two sources: an explicit Invalid status and any unrecognised value.
    /// </summary>
    private static ModuleEntitlementStatus ToStatus(LicenseStatus status) => status switch
    {
        LicenseStatus.Invalid => ModuleEntitlementStatus.Denied,
        LicenseStatus.Active => ModuleEntitlementStatus.Active,
        LicenseStatus.Trial => ModuleEntitlementStatus.Trial,
        LicenseStatus.Unavailable => ModuleEntitlementStatus.Unavailable,
        LicenseStatus.Revoked => ModuleEntitlementStatus.Revoked,
        // An unrecognised status from a newer server fails closed to Denied.
        _ => ModuleEntitlementStatus.Denied
    };

    private static DateTimeOffset? ToUtcOffset(DateTime? value) =>
        value.HasValue ? new DateTimeOffset(value.Value.ToUniversalTime()) : null;
}
