using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// The licence-gated feature names and the tier each needs, as the capability rows state them:
/// applying a cleanup or remediation plan, syncing more than one folder, syncing both ways and
/// the Connect write tools and fetching a scan's deltas in parallel need the paid (Pro) tier;
/// the printable report is free.
/// </summary>
public static class FeatureGate
{
    public const string DeepCleanup = "deep-cleanup";
    public const string SyncMultipleFolders = "sync-multiple-folders";
    public const string SyncBidirectional = "sync-bidirectional";
    public const string ConnectWriteTools = "connect-write-tools";
    public const string ParallelSiteIndex = "parallel-site-index";
    public const string Pdf = "pdf";

    private static readonly Dictionary<string, LicenseTier> Tiers = new(StringComparer.Ordinal)
    {
        [DeepCleanup] = LicenseTier.Pro,
        [SyncMultipleFolders] = LicenseTier.Pro,
        [SyncBidirectional] = LicenseTier.Pro,
        [ConnectWriteTools] = LicenseTier.Pro,
        [ParallelSiteIndex] = LicenseTier.Pro,
        [Pdf] = LicenseTier.Free,
    };

    /// <summary>Every feature name the service knows.</summary>
    public static IReadOnlyCollection<string> AllFeatures { get; } = Tiers.Keys.ToArray();

    /// <summary>The lowest tier that unlocks <paramref name="feature"/>; Free for a name not listed.</summary>
    public static LicenseTier RequiredTier(string feature) =>
        Tiers.TryGetValue(feature, out var tier) ? tier : LicenseTier.Free;
}
