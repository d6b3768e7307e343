/*
 * Contract for reading module catalog entries, either by query or one by module id, and for
 * refreshing them. Every call returns a ValueTask and accepts a cancellation token.
 */
using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Module catalog.
/// </summary>
public interface IFenneRiaModuleCatalog
{
    ValueTask<IReadOnlyList<ModuleCatalogEntry>> GetModulesAsync(
        ModuleCatalogQuery query, CancellationToken cancellationToken);
    ValueTask<ModuleCatalogEntry> GetModuleAsync(
        ModuleId moduleId, CancellationToken cancellationToken);
    ValueTask RefreshAsync(CancellationToken cancellationToken);
}
