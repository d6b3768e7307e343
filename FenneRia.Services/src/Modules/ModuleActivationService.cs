/*
 * Records whether each module is enabled by reading and upserting rows through the repository,
 * treating a module with no row as enabled. Each call runs synchronously and returns a completed
 * task. Enabling and disabling both rewrite the whole row and carry over the stored configuration
 * JSON.
 */
using FenneRia.Common.Models.Modules;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Persists per-module enablement via <see cref="IModuleActivationRepository"/>.
/// A module with no stored row is enabled by default (bundled modules are on by
/// default).
/// </summary>
public sealed class ModuleActivationService : IModuleActivationService
{
    private readonly IModuleActivationRepository _repo;

    public ModuleActivationService(IModuleActivationRepository repo)
    {
        _repo = repo;
    }

    public Task<bool> IsEnabledAsync(ModuleId moduleId, CancellationToken ct = default)
    {
        var state = _repo.Get(moduleId);
        // A module turns off only after DisableAsync writes a row with IsEnabled false.
        return Task.FromResult(state?.IsEnabled ?? true);
    }

    /// <summary>
    /// Returns stored rows only, so a module that was never toggled is absent here even though
    /// IsEnabledAsync reports it as enabled.
    /// </summary>
    public Task<IReadOnlyList<ModuleActivationState>> GetActivationsAsync(CancellationToken ct = default)
        => Task.FromResult(_repo.GetAll());

    public Task EnableAsync(ModuleId moduleId, string? by = null, CancellationToken ct = default)
    {
        _repo.Upsert(new ModuleActivationState
        {
            ModuleId = moduleId,
            IsEnabled = true,
            EnabledAtUtc = DateTimeOffset.UtcNow,
            EnabledBy = by,
            ConfigurationJson = _repo.Get(moduleId)?.ConfigurationJson
        });
        return Task.CompletedTask;
    }

    public Task DisableAsync(ModuleId moduleId, string? by = null, CancellationToken ct = default)
    {
        var existing = _repo.Get(moduleId);
        // Keeps the previous enable time and enabler, so the row still shows who last enabled the
        // module; with no earlier row, both stay null.
        _repo.Upsert(new ModuleActivationState
        {
            ModuleId = moduleId,
            IsEnabled = false,
            EnabledAtUtc = existing?.EnabledAtUtc,
            EnabledBy = existing?.EnabledBy,
            ConfigurationJson = existing?.ConfigurationJson
        });
        return Task.CompletedTask;
    }
}
