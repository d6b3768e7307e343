using FenneRia.Common.Models.Modules;
using FenneRia.Licensing.Common;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Decides "should this feature run?" from the two axes FenneRia already
/// has: the module is installed (<see cref="IModuleActivationService"/> over
/// the install registry) and licensed at a high enough tier
/// (<see cref="ILicenseService"/>). Pure and side-effect-free.
/// </summary>
public sealed class ModuleFeatureGate : IModuleFeatureGate
{
    private readonly IModuleActivationService _activation;
    private readonly IFenneRiaModuleCatalog _catalog;
    private readonly ILicenseService _license;

    public ModuleFeatureGate(
        IModuleActivationService activation,
        IFenneRiaModuleCatalog catalog,
        ILicenseService license)
    {
        _activation = activation;
        _catalog = catalog;
        _license = license;
    }

    /// <summary>
    /// Checks run cheapest-first: install state, then manifest, then license, so an uninstalled
    /// module never reaches the license service.
    /// </summary>
    public async Task<bool> IsFeatureAvailableAsync(ModuleId moduleId, ModuleFeatureId featureId, CancellationToken ct = default)
    {
        // 1. Not installed → no feature is available, full stop.
        if (!await _activation.IsEnabledAsync(moduleId, ct))
            return false;

        // 2. Pull the module's manifest so we know which (if any) entitlement
        //    gates this feature and at what level.
        var entry = await _catalog.GetModuleAsync(moduleId, ct);
        // A module missing from the catalog yields a null entry and lands in the same false result
        // as an unknown feature.
        var entitlement = entry?.Manifest.Entitlements.FirstOrDefault(e => e.FeatureId == featureId);
        if (entitlement is null)
            return false; // Caller passed an unknown feature.

        // 3. Ungated free features are always on once installed.
        if (entitlement.Level == ModuleEntitlementLevel.None)
            return true;

        var state = _license.GetCurrentState();
        var required = ModuleEntitlementMapping.ToLicenseTier(entitlement.Level);

        // 4. Manifest-driven path: if the server has delivered an explicit
        //    per-module grant, that's the authoritative answer, independent
        //    of the whole-product tier.
        if (state.Entitlements.Count > 0)
        {
            // Once any per-module grant exists, a module with no grant of its own is denied even
            // if the product tier would cover it.
            var grant = state.Entitlements.Get(moduleId);
            return grant is not null
                && grant.IsInEffect
                && ModuleEntitlementMapping.ToLicenseTier(grant.GrantedLevel) >= required;
        }

        // 5. No per-module grants available. Fall back to product-level
        //    tier comparison.
        var live = state.Status is LicenseStatus.Licensed or LicenseStatus.GracePeriod;
        // Tier is compared only while the license is Licensed or in GracePeriod; any other status
        // denies every gated feature.
        return live && state.Tier >= required;
    }
}
