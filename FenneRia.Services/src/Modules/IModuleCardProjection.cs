/*
 * Contract that asynchronously builds the full list of module card view models.
 */
namespace FenneRia.Services.Services.Modules;

/// <summary>Builds renderable module cards.</summary>
public interface IModuleCardProjection
{
    Task<IReadOnlyList<ModuleCardViewModel>> BuildAllAsync(CancellationToken ct = default);
}
