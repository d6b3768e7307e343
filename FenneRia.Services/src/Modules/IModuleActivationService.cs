using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

public interface IModuleActivationService
{
    /// <summary>
    /// True when the module is enabled.
    /// </summary>
    Task<bool> IsEnabledAsync(ModuleId moduleId, CancellationToken ct = default);

    /// <summary>All persisted activation rows.</summary>
    Task<IReadOnlyList<ModuleActivationState>> GetActivationsAsync(CancellationToken ct = default);

    /// <summary>Enable a module.</summary>
    Task EnableAsync(ModuleId moduleId, string? by = null, CancellationToken ct = default);

    /// <summary>Disable a module.</summary>
    Task DisableAsync(ModuleId moduleId, string? by = null, CancellationToken ct = default);
}
