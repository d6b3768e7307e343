using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// A source of module catalog entries.
/// </summary>
public interface IFenneRiaModuleCatalogProvider
{
    /// <summary>
    /// Identifies which provider supplied the entries.
    /// </summary>
    string ProviderId { get; }
    ValueTask<IReadOnlyList<ModuleCatalogEntry>> GetModulesAsync(
        ModuleCatalogProviderContext context, CancellationToken cancellationToken);
}
