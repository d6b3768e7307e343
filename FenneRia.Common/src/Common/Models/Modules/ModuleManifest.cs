using System;
using System.Collections.Generic;

namespace FenneRia.Common.Models.Modules;

/// <summary>
/// Public metadata that describes a module: identity, version, requirements,
/// entitlements, permissions, capabilities, and distribution kind.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="ModuleManifest"/> is intentionally a <em>value object</em>. It has no
/// behavior and no I/O. Discovery, registration, and serialization are the responsibility
/// of the components that consume the manifest.
/// </para>
/// </remarks>
public sealed record ModuleManifest
{
    /// <summary>
    /// Unique, durable identifier. Once shipped, the value should never change for the
    /// module type.
    /// </summary>
    public required ModuleId ModuleId { get; init; }

    /// <summary>
    /// Short, user-facing name (e.g. <c>"Web Assessment"</c>).
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// One- or two-sentence description shown in module discovery surfaces. Must not be
    /// empty.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Display name of the publisher of this module.
    /// </summary>
    public required string Publisher { get; init; }

    /// <summary>
    /// Semantic version of this module. Used for compatibility checking against
    /// <see cref="MinPlatformVersion"/> and the persisted <see cref="ModuleDependency"/>'s
    /// <see cref="ModuleDependency.MinimumVersion"/>.
    /// </summary>
    public required Version Version { get; init; }

    /// <summary>
    /// Minimum FenneRia platform version this module is compatible with. The application
    /// host's loader rejects modules whose <see cref="MinPlatformVersion"/> is greater than
    /// the host's <see cref="FenneRia.Common.Models.ApplicationCapabilities.AppVersion"/>.
    /// </summary>
    public required Version MinPlatformVersion { get; init; }

    /// <summary>
    /// Logical category used by discovery surfaces for filtering and grouping. See
    /// <see cref="ModuleCategory"/>.
    /// </summary>
    public ModuleCategory Category { get; init; } = ModuleCategory.Default;

    /// <summary>
    /// Trust posture of this module — determines extra approval gates and provenance
    /// display. See <see cref="ModuleTrustLevel"/>.
    /// </summary>
    public ModuleTrustLevel TrustLevel { get; init; } = ModuleTrustLevel.Unspecified;

    /// <summary>
    /// How this module is packaged and delivered. See <see cref="ModuleDistributionKind"/>.
    /// </summary>
    public ModuleDistributionKind Distribution { get; init; } =
        ModuleDistributionKind.Bundled;

    /// <summary>
    /// Other modules this one depends on. May be empty. No runtime ordering or activation
    /// behavior is required by this type alone.
    /// </summary>
    public IReadOnlyList<ModuleDependency> Dependencies { get; init; } = Array.Empty<ModuleDependency>();

    /// <summary>
    /// Logical entitlements this module expects (e.g. <c>"web_assessment"</c>). The
    /// module-access entitlement middleware (#453) and the server provisioning service
    /// (#458) reconcile these against the licensing-shaped entitlement map at install and
    /// activation time.
    /// </summary>
    public IReadOnlyList<ModuleEntitlementDescriptor> Entitlements { get; init; } =
        Array.Empty<ModuleEntitlementDescriptor>();

    /// <summary>
    /// OS- or integration-level permissions the module needs (network access, registry
    /// key, log file path, etc.). The permission registrar (#454) maps these onto
    /// <see cref="FenneRia.Common.Services.Scanners.IPermissions"/>.
    /// </summary>
    public IReadOnlyList<ModulePermissionDescriptor> RequiredPermissions { get; init; } =
        Array.Empty<ModulePermissionDescriptor>();

    /// <summary>
    /// Free-form, module-defined capability identifiers (e.g.
    /// <c>"webassessment.can-check-separate-updates"</c>). The action surface (#455) keys
    /// off these to decide whether an optional control should be available; absence is the
    /// signal to render Pro-tagged or "feature not available in this build" affordances.
    /// </summary>
    public IReadOnlyList<string> DeclaredCapabilities { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional technology / capability tags surfaced by the S-2 catalog surface (e.g.
    /// <c>"Browser Extension"</c>, <c>"AI"</c>). Open-ended vocabulary.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Optional icon asset key referenced by the module catalog UI.
    /// </summary>
    public string? IconKey { get; init; }

    /// <summary>
    /// Optional documentation URL referenced by the module catalog UI.
    /// </summary>
    public string? DocumentationUrl { get; init; }

    /// <summary>
    /// Optional light-theme placeholder or hero thumbnail asset key.
    /// </summary>
    public string? ThumbnailLightKey { get; init; }

    /// <summary>
    /// Optional dark-theme placeholder or hero thumbnail asset key.
    /// </summary>
    public string? ThumbnailDarkKey { get; init; }

    /// <summary>
    /// Optional date the module capability was released.
    /// </summary>
    public DateOnly? ReleaseDate { get; init; }

    /// <summary>
    /// Optional last updated date for the module catalog entry.
    /// </summary>
    public DateOnly? UpdatedDate { get; init; }

    /// <summary>
    /// Optional "Learn more" URL for catalog/detail surfaces. Kept separate from
    /// <see cref="DocumentationUrl"/> so a module can ship both a marketing landing page
    /// and a documentation site without conflating them.
    /// </summary>
    public string? LearnMoreUrl { get; init; }

    /// <summary>
    /// <c>true</c> when this module is part of the FenneRia platform itself (e.g.
    /// Applications, Startups). Core modules are hidden from the catalog and install /
    /// uninstall buttons by default — the platform host activates them at app startup
    /// rather than treating them as opt-in installable modules. Per #464 only
    /// CommonPoint-core modules set this to <c>true</c>; all WebsitePoint-shaped modules
    /// must leave it <c>false</c> so they appear in the catalog and remain user-installable.
    /// </summary>
    public bool IsCore { get; init; }
}
