/*
 * Defines the compiled-in manifests for the seven bundled modules and exposes them as one ordered
 * list, which the bundled catalog provider filters by platform version. Each manifest is a static
 * property built once by its initializer. All seven share the baseline platform version, the
 * bundled trust level and the bundled distribution kind. The four marked core also use the shared
 * surface date as both release and updated date; the other three leave those dates unset. Static
 * initializers run in textual order, so any field a manifest reads must be declared above it.
 */
using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// Static catalog of the modules that ship bundled with FenneRia. These back the
/// LocalBundledModuleCatalogProvider: the bundled definitions are compiled in so the
/// shell can render them strongly typed.
/// </summary>
public static class BundledModuleManifests
{
    /// <summary>
    /// Minimum platform version shared by every manifest here. The provider keeps a manifest only
    /// when this is less than or equal to the caller's platform version, so raising it hides all
    /// seven modules on an older platform. For example, with this at 1.0.0, a context version of
    /// 1.0.0 returns all seven and 0.9.0 returns none.
    /// </summary>
    public static readonly Version BaselinePlatformVersion = new(1, 0, 0);

    // Bundled core modules ship with the app, so "last updated" tracks the app release
    // rather than drifting on every initialize. Bump this when the bundled surface changes.
    private static readonly DateOnly CoreSurfaceDate = new(2026, 6, 20);

    /// <summary>
    /// Finance module with one standard entitlement. Both of its Graph permissions are flagged as
    /// needed for the free assessment, and it has no remediation permission. It is not marked core,
    /// so it carries no release or updated date.
    /// </summary>
    public static ModuleManifest Cost { get; } = new()
    {
        ModuleId = ModuleIds.Cost,
        Name = "Cost",
        Description = "Surface license waste and storage cost-reduction opportunities.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Finance,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                // Feature ids take the module's lowercase name as a dotted prefix, the same prefix
                // its declared capabilities use.
                FeatureId = new ModuleFeatureId("cost.opportunities"),
                Name = "Cost opportunities",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Identify license and storage savings."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                // Provider names the API the permission belongs to. Every descriptor in this
                // catalog sets exactly one of the two flags, free assessment or remediation, never
                // both.
                Provider = "MicrosoftGraph",
                Permission = "Reports.Read.All",
                Reason = "Read license assignment and usage to find waste.",
                RequiredForFreeAssessment = true
            },
            new ModulePermissionDescriptor
            {
                Provider = "MicrosoftGraph",
                Permission = "Sites.Read.All",
                Reason = "Read storage consumption for cost breakdown.",
                RequiredForFreeAssessment = true
            }
        ],
        DeclaredCapabilities = ["cost.licenses", "cost.storage"],
        IconKey = "coins",
        ThumbnailLightKey = "cost-light",
        ThumbnailDarkKey = "cost-dark",
        LearnMoreUrl = "https://www.fenneria.example/features/cost"
    };

    /// <summary>
    /// The only manifest with entitlements at two levels. The standard assessment needs only read
    /// access, while the advanced remediation entitlement pairs with the full-control permission
    /// flagged for remediation.
    /// </summary>
    public static ModuleManifest Protect { get; } = new()
    {
        ModuleId = ModuleIds.Protect,
        Name = "Protect",
        Description = "Detect oversharing and remediate risky sharing links.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Security,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                // Standard-level entitlement; link deletion is gated separately by the advanced
                // entitlement below.
                FeatureId = new ModuleFeatureId("protect.assessment"),
                Name = "Exposure assessment",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Surface oversharing findings."
            },
            new ModuleEntitlementDescriptor
            {
                FeatureId = new ModuleFeatureId("protect.remediation"),
                Name = "Safe link remediation",
                Level = ModuleEntitlementLevel.Advanced,
                Description = "Delete risky sharing links with verification + audit."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                // The same read permission as Assess, Insights and Explore, used here for the free
                // oversharing scan. The full-control permission below is flagged only for
                // remediation.
                Provider = "MicrosoftGraph",
                Permission = "Sites.Read.All",
                Reason = "Read sharing permissions to detect oversharing.",
                RequiredForFreeAssessment = true
            },
            new ModulePermissionDescriptor
            {
                Provider = "MicrosoftGraph",
                Permission = "Sites.FullControl.All",
                Reason = "Remove risky sharing links during remediation.",
                RequiredForRemediation = true
            }
        ],
        DeclaredCapabilities = ["protect.findings", "protect.remediation"],
        IconKey = "shield",
        ThumbnailLightKey = "protect-light",
        ThumbnailDarkKey = "protect-dark",
        LearnMoreUrl = "https://www.fenneria.example/features/protect"
    };

    /// <summary>
    /// The least complete manifest: it sets no thumbnail keys, no learn-more link and no dates, so
    /// consumers see those properties at whatever defaults ModuleManifest gives them.
    /// </summary>
    public static ModuleManifest Prepare { get; } = new()
    {
        ModuleId = ModuleIds.Prepare,
        Name = "Prepare",
        Description = "Assess how ready your content estate is for AI and Copilot.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.AI,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                // Its single feature id matches its single declared capability string.
                FeatureId = new ModuleFeatureId("prepare.readiness"),
                Name = "AI readiness assessment",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Score content readiness for AI."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                // The only bundled permission on files rather than sites; it is flagged for the
                // free assessment.
                Provider = "MicrosoftGraph",
                Permission = "Files.Read.All",
                Reason = "Read file metadata to score AI readiness.",
                RequiredForFreeAssessment = true
            }
        ],
        DeclaredCapabilities = ["prepare.readiness"],
        IconKey = "sparkles"
    };

    /// <summary>
    /// First of the four core modules and first in the All list. IsCore and the shared surface date
    /// set it apart from the non-core Cost, Protect and Prepare.
    /// </summary>
    public static ModuleManifest Assess { get; } = new()
    {
        ModuleId = ModuleIds.Assess,
        Name = "Assess",
        Description = "Discover and assess risk across your SharePoint environment with deep analytics and scoring.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Assessment,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        IsCore = true,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                // Standard level, like the single entitlement of every core module.
                FeatureId = new ModuleFeatureId("assess.assessment"),
                Name = "Risk assessment & scoring",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Discover and score risk across the environment."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                // Read-only site access is enough to assess, so this module flags its one
                // permission for the free assessment and none for remediation.
                Provider = "MicrosoftGraph",
                Permission = "Sites.Read.All",
                Reason = "Read site content to assess and score risk.",
                RequiredForFreeAssessment = true
            }
        ],
        DeclaredCapabilities = ["assess.scoring"],
        IconKey = "search-check",
        ThumbnailLightKey = "assess-light",
        ThumbnailDarkKey = "assess-dark",
        ReleaseDate = CoreSurfaceDate,
        UpdatedDate = CoreSurfaceDate,
        LearnMoreUrl = "https://www.fenneria.example/features/assess"
    };

    /// <summary>
    /// Core governance module whose only permission is write access. Unlike the other core modules,
    /// it needs nothing for the free assessment, only for remediation.
    /// </summary>
    public static ModuleManifest Remediate { get; } = new()
    {
        ModuleId = ModuleIds.Remediate,
        Name = "Remediate",
        Description = "Automate cleanup, fixes, and governance actions to improve data quality and compliance.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Governance,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        IsCore = true,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                FeatureId = new ModuleFeatureId("remediate.actions"),
                Name = "Cleanup & governance actions",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Run cleanup and governance remediations."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                // Write access on sites rather than full control, unlike the remediation
                // permission Protect asks for.
                Provider = "MicrosoftGraph",
                Permission = "Sites.ReadWrite.All",
                Reason = "Apply cleanup and governance remediations to content.",
                RequiredForRemediation = true
            }
        ],
        DeclaredCapabilities = ["remediate.actions"],
        IconKey = "stethoscope",
        ThumbnailLightKey = "remediate-light",
        ThumbnailDarkKey = "remediate-dark",
        ReleaseDate = CoreSurfaceDate,
        UpdatedDate = CoreSurfaceDate,
        LearnMoreUrl = "https://www.fenneria.example/features/remediate"
    };

    /// <summary>
    /// Core reporting module with read-only site access flagged for the free assessment. It follows
    /// the same dates and thumbnail pattern as the other core modules.
    /// </summary>
    public static ModuleManifest Insights { get; } = new()
    {
        ModuleId = ModuleIds.Insights,
        Name = "Insights",
        Description = "Visualize trends, patterns, and KPIs to drive smarter decisions with actionable insights.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Reporting,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        IsCore = true,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                FeatureId = new ModuleFeatureId("insights.analytics"),
                Name = "Trends & KPIs",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Visualize trends, patterns, and KPIs."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                Provider = "MicrosoftGraph",
                Permission = "Sites.Read.All",
                Reason = "Read analytics data to visualize trends and KPIs.",
                RequiredForFreeAssessment = true
            }
        ],
        DeclaredCapabilities = ["insights.analytics"],
        IconKey = "trending-up",
        ThumbnailLightKey = "insights-light",
        ThumbnailDarkKey = "insights-dark",
        ReleaseDate = CoreSurfaceDate,
        UpdatedDate = CoreSurfaceDate,
        LearnMoreUrl = "https://www.fenneria.example/features/insights"
    };

    /// <summary>
    /// A core module even though All places it after the non-core Cost and Protect, so list
    /// position does not follow IsCore.
    /// </summary>
    public static ModuleManifest Explore { get; } = new()
    {
        ModuleId = ModuleIds.Explore,
        Name = "Explore",
        Description = "Explore content across sites and libraries with powerful search and discovery tools.",
        Publisher = "FenneRia",
        Version = new Version(1, 0, 0),
        MinPlatformVersion = BaselinePlatformVersion,
        Category = ModuleCategory.Explorer,
        TrustLevel = ModuleTrustLevel.BundledSigned,
        Distribution = ModuleDistributionKind.BundledWithApp,
        IsCore = true,
        Entitlements =
        [
            new ModuleEntitlementDescriptor
            {
                FeatureId = new ModuleFeatureId("explore.discovery"),
                Name = "Content search & discovery",
                Level = ModuleEntitlementLevel.Standard,
                Description = "Search and browse content across sites and libraries."
            }
        ],
        RequiredPermissions =
        [
            new ModulePermissionDescriptor
            {
                Provider = "MicrosoftGraph",
                Permission = "Sites.Read.All",
                Reason = "Read content across sites and libraries for search and discovery.",
                RequiredForFreeAssessment = true
            }
        ],
        DeclaredCapabilities = ["explore.discovery"],
        IconKey = "folder",
        ThumbnailLightKey = "explore-light",
        ThumbnailDarkKey = "explore-dark",
        ReleaseDate = CoreSurfaceDate,
        UpdatedDate = CoreSurfaceDate,
        LearnMoreUrl = "https://www.fenneria.example/features/explore"
    };

    /// <summary>
    /// Sets the order consumers receive, since the provider keeps this order through Where and
    /// Select. It must stay below the properties it lists: static initializers run top to bottom,
    /// and reading a property whose initializer has not run yet would put a null into the list.
    /// </summary>
    public static IReadOnlyList<ModuleManifest> All { get; } = [Assess, Remediate, Insights, Cost, Protect, Explore, Prepare];
}
