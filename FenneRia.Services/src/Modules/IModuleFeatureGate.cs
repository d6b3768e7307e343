/*
 * Contract that answers asynchronously whether one feature of one module is available.
 */
using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

public interface IModuleFeatureGate
{
    Task<bool> IsFeatureAvailableAsync(
        ModuleId moduleId,
        ModuleFeatureId featureId,
        CancellationToken ct = default);
}
