namespace FenneRia.Common.Models.Modules;

/// <summary>
/// An immutable set of <see cref="ModuleEntitlement"/> records keyed by module
/// identity. Used to make entitlement checks O(1) and to surface a tenant's
/// purchased-module snapshot to call sites without leaking the underlying
/// dictionary.
/// </summary>
public sealed class ModuleEntitlementSet
{
    /// <summary>
    /// Shared instance with zero entitlements; Get returns null and IsEntitled returns false for
    /// every module.
    /// </summary>
    public static readonly ModuleEntitlementSet Empty = new(Array.Empty<ModuleEntitlement>());

    private readonly Dictionary<ModuleId, ModuleEntitlement> _byModule;

    public ModuleEntitlementSet(IEnumerable<ModuleEntitlement> entitlements)
    {
        ArgumentNullException.ThrowIfNull(entitlements);

        Dictionary<ModuleId, ModuleEntitlement> byModule = new();
        foreach (ModuleEntitlement entitlement in entitlements)
        {
            // TryAdd rather than the indexer, so a second entitlement for the same module fails
            // the whole construction instead of silently replacing the first; the set never holds
            // two records per module.
            if (!byModule.TryAdd(entitlement.ModuleId, entitlement))
            {
                throw new ArgumentException(
                    $"Duplicate entitlement for module '{entitlement.ModuleId}'.",
                    nameof(entitlements));
            }
        }

        // Assigned only after the loop completes, so a duplicate leaves no partially built set
        // behind.
        _byModule = byModule;
    }

    public int Count => _byModule.Count;

    public IReadOnlyCollection<ModuleEntitlement> Entitlements => _byModule.Values;

    /// <summary>
    /// Returns the entitlement for the given module, or <c>null</c> when none
    /// has been granted. Does not consider whether it is in effect; see
    /// <see cref="IsEntitled"/> for the runtime check.
    /// </summary>
    public ModuleEntitlement? Get(ModuleId moduleId)
        => _byModule.TryGetValue(moduleId, out ModuleEntitlement? entitlement) ? entitlement : null;

    /// <summary>
    /// Counts granted entitlements regardless of IsInEffect, so Contains can be true while
    /// IsEntitled is false.
    /// </summary>
    public bool Contains(ModuleId moduleId) => _byModule.ContainsKey(moduleId);

    /// <summary>
    /// True when the snapshot contains an entitlement for the module AND that
    /// entitlement is currently in effect.
    /// </summary>
    public bool IsEntitled(ModuleId moduleId)
        => _byModule.TryGetValue(moduleId, out ModuleEntitlement? entitlement) && entitlement.IsInEffect;
}
