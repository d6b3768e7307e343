/*
 * Serves the compiled-in manifests as catalog entries. GetModulesAsync filters
 * BundledModuleManifests.All by the caller's platform version and maps each remaining manifest
 * through ToEntry, which stamps this provider's id and marks the entry available, trusted, bundled
 * and installed. The list is built synchronously and wrapped in a completed ValueTask.
 */
using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Default <see cref="IFenneRiaModuleCatalogProvider"/> — emits the bundled modules
/// compiled into the app.
/// </summary>
public sealed class LocalBundledModuleCatalogProvider : IFenneRiaModuleCatalogProvider
{
    public const string Id = "local.bundled";

    public string ProviderId => Id;

    public ValueTask<IReadOnlyList<ModuleCatalogEntry>> GetModulesAsync(
        ModuleCatalogProviderContext context,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ModuleCatalogEntry> entries = BundledModuleManifests.All
            .Where(m => m.MinPlatformVersion <= context.PlatformVersion)
            .Select(ToEntry)
            .ToList();
        return ValueTask.FromResult(entries);
    }

    /// <summary>
    /// The package id is the module id's string and the package version is the manifest version.
    /// </summary>
    private static ModuleCatalogEntry ToEntry(ModuleManifest manifest) => new()
    {
        Manifest = manifest,
        Package = new ModulePackageIdentity
        {
            ProviderId = Id,
            PackageId = manifest.ModuleId.Value,
            PackageVersion = manifest.Version
        },
        Availability = ModuleAvailability.Available,
        Authenticity = ModuleAuthenticity.TrustedBundled,
        IsBundled = true,
        IsInstalled = true // bundled modules are always on disk
    };
}
