namespace FenneRia.Common.Models.Modules;

/// <summary>
/// A module contained within the module catalog.
/// </summary>
public sealed record ModuleCatalogEntry
{
    /// <summary>
    /// The manifest of the module.
    /// </summary>
    public required ModuleManifest Manifest { get; init; }

    /// <summary>
    /// The identity of the package containing the module.
    /// </summary>
    public required ModulePackageIdentity Package { get; init; }

    /// <summary>
    /// The availability of the module.
    /// </summary>
    public ModuleAvailability Availability { get; init; } = ModuleAvailability.Available;

    /// <summary>
    /// The authenticity of the module.
    /// </summary>
    public ModuleAuthenticity Authenticity { get; init; } = ModuleAuthenticity.TrustedBundled;

    /// <summary>
    /// A value which indicates whether the module package is bundled with the application.
    /// </summary>
    public bool IsBundled { get; init; }

    /// <summary>
    /// A value which indicates whether the module package is installed.
    /// </summary>
    public bool IsInstalled { get; init; }
}
