using System.Text.Json.Serialization;

namespace FenneRia.Licensing.Common;

/// <summary>
/// Licensing tier — determines which modules are unlocked.
/// <para>
/// <see cref="ModuleClaimLevel"/> is the per-module equivalent carried on
/// <see cref="ModuleClaim"/> entries.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum LicenseTier
{
    /// <summary>
    /// Members are serialised by name, so renaming one breaks stored payloads. An unknown name
    /// fails deserialisation, unlike the free-string ProviderId.
    /// </summary>
    Free,
    Pro,
    Enterprise,
    /// <summary>
    /// The paid tier as the Explorer capability rows name it; appended, so the order above (which
    /// tier comparisons rank by) is unchanged.
    /// </summary>
    Unlocked,
}

/// <summary>
/// Per-module claim levels carried on <see cref="ModuleClaim.Level"/>.
/// <para>
/// <see cref="Free"/> is the default.
/// </para>
/// <para>
/// The per-module counterpart of <see cref="LicenseTier.Pro"/> is named
/// <see cref="ModulePro"/> here to avoid confusion with the
/// payload-level Pro tier.
/// </para>
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ModuleClaimLevel
{
    /// <summary>
    /// Free is 0, matching default(ModuleClaimLevel).
    /// </summary>
    Free,
    ModulePro,
    Bundle,
    Enterprise,
    HighAssurance,
    Msp,
    Preview,
    // Appended for the module-claim mapping, in the order the product's
    // ModuleEntitlementLevel carries them.
    None,
    Observe,
    Attribute,
    Write,
    Administer,
    Ephemeral,
}
