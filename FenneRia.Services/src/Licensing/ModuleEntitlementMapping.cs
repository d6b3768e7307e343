using FenneRia.Common.Models.Modules;
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Translates a module entitlement level into the product licence tier that covers it, for the
/// tier comparisons in <see cref="Modules.ModuleFeatureGate"/>.
/// </summary>
public static class ModuleEntitlementMapping
{
    /// <summary>
    /// Free and None need no licence; Advanced and the enterprise-grade levels need Enterprise;
    /// every other paid level needs Pro.
    /// </summary>
    public static LicenseTier ToLicenseTier(ModuleEntitlementLevel level) => level switch
    {
        ModuleEntitlementLevel.Free or ModuleEntitlementLevel.None => LicenseTier.Free,
        ModuleEntitlementLevel.Advanced or ModuleEntitlementLevel.Enterprise or ModuleEntitlementLevel.HighAssurance
            or ModuleEntitlementLevel.Msp or ModuleEntitlementLevel.Administer => LicenseTier.Enterprise,
        _ => LicenseTier.Pro
    };
}
