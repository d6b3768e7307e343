namespace FenneRia.Common.Models.Modules;

/// <summary>
/// A single entitlement that a module expects to be available before its feature surfaces
/// are shown. Used by the module-access entitlement middleware and server
/// provisioning service.
/// </summary>
public sealed record ModuleEntitlementDescriptor
{
    /// <summary>
    /// The logical feature identifier (e.g. <c>"web_assessment"</c>) that this entitlement
    /// gates.
    /// </summary>
    public required ModuleFeatureId FeatureId { get; init; }

    /// <summary>
    /// Display name of the entitlement, suitable for the catalog / detail surfaces.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Entitlement level (e.g. <c>"check"</c> or <c>"fix"</c>). The provisioning service
    /// copies the highest level present in the review's persisted
    /// <c>ModuleLicense.EntitlementMapJson</c> onto each review's persisted
    /// <c>Entitlement</c> via its <c>SetEntitlement</c> switch (#458).
    /// </summary>
    public required ModuleEntitlementLevel Level { get; init; }

    /// <summary>
    /// Optional human-readable description. Surfaces in the catalog and detail blades.
    /// </summary>
    public string? Description { get; init; }
}
