using FenneRia.Components.Licensing;
using FenneRia.Licensing.Common;

namespace FenneRia.Services;

/// <summary>
/// The Explorer feature set as free-tier versus paid rows, shared by the Licensing page and the
/// upgrade dialog, so both agree about which feature a tier entitles. <c>FeatureKey</c> is the
/// licence's grant key for a paid row.
/// </summary>
public static class ExplorerCapabilities
{
    /// <summary>
    /// Free rows carry no tier or key; each paid row needs the Unlocked tier and names the grant
    /// key that enables it. Changing a FeatureKey changes which licence grant entitles the row, on
    /// both the Licensing page and the upgrade dialog.
    /// </summary>
    public static readonly IReadOnlyList<CapabilityMatrix.CapRow> Rows = new List<CapabilityMatrix.CapRow>
    {
        new("browse", "Browse, search and organise your libraries", Free: true),
        new("recycle", "Recycle bin and restore", Free: true),
        new("reports", "Storage and readiness insight", Free: true),
        new("sync-one", "Keep one folder in step, SharePoint to this computer", Free: true),
        new("assistant-read", "Let an assistant search your libraries and read what it finds", Free: true),
        new("sync-many", "Keep as many folders in step as you like", Free: false, Needs: LicenseTier.Unlocked, FeatureKey: "sync-multiple-folders"),
        new("sync-up", "Send local changes back up to SharePoint", Free: false, Needs: LicenseTier.Unlocked, FeatureKey: "sync-bidirectional"),
        new("assistant-write", "Let an assistant act on what it finds — download, change and drive a sync", Free: false, Needs: LicenseTier.Unlocked, FeatureKey: "connect-write-tools"),
    };
}
