using System;

namespace FenneRia.Common.Models.Modules;

/// <summary>
/// A dependency of one module on another module. No runtime ordering or activation
/// behavior is required by this metadata type alone.
/// </summary>
/// <remarks>
/// <para>
/// A module's dependencies are read by discovery surfaces (#457 server provisioning
/// service, S-2 catalog) to present "this module also requires X" affordances and to
/// reject incompatible installs. They are <em>not</em> read by the
/// <c>IModuleRegistrationService</c> for runtime decisions — that behavior is introduced
/// by S-4 components.
/// </para>
/// </remarks>
public sealed record ModuleDependency
{
    /// <summary>
    /// The module the consuming module depends on.
    /// </summary>
    public required ModuleId ModuleId { get; init; }

    /// <summary>
    /// Minimum version of the dependency that satisfies this requirement, or
    /// <c>null</c> to mean "any version". When non-null, the loader rejects a
    /// dependent module installed against an older version of the dependency.
    /// </summary>
    public Version? MinimumVersion { get; init; }

    /// <summary>
    /// <c>true</c> for hard dependencies (the dependent module cannot register without the
    /// dependency); <c>false</c> for soft / optional ones (the dependent module can degrade
    /// gracefully when the dependency is absent). Defaults to <c>true</c>.
    /// </summary>
    public bool Required { get; init; } = true;
}
