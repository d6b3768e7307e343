using FenneRia.Components.Licensing;
using FenneRia.Licensing.Common;

namespace FenneRia.Services;

/// <summary>
/// The Explorer feature set as free-tier versus paid rows, shared by the Licensing page and the
/// upgrade dialog, so both agree about which feature a tier entitles. <c>Feature</c> is the
/// licence's grant key for a paid row.
/// </summary>
public static class ExplorerCapabilities
{
    /// <summary>
    /// Free rows carry the Free tier and no key; each paid row needs the Unlocked tier and names the grant
    /// key that enables it. Changing a Feature changes which licence grant entitles the row, on
    /// both the Licensing page and the upgrade dialog.
    /// </summary>
    public static readonly IReadOnlyList<CapabilityMatrix.CapRow> Rows = new List<CapabilityMatrix.CapRow>
    {
        new("browse", "Browse, search and organise your libraries", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("recycle", "Recycle bin and restore", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("reports", "Storage and readiness insight", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("sync-one", "Keep one folder in step, SharePoint to this computer", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("assistant-read", "Let an assistant search your libraries and read what it finds", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("sync-many", "Keep as many folders in step as you like", FreeIncluded: false, RequiredTier: LicenseTier.Unlocked, Feature: "sync-multiple-folders"),
        new("sync-up", "Send local changes back up to SharePoint", FreeIncluded: false, RequiredTier: LicenseTier.Unlocked, Feature: "sync-bidirectional"),
        new("assistant-write", "Let an assistant act on what it finds — download, change and drive a sync", FreeIncluded: false, RequiredTier: LicenseTier.Unlocked, Feature: "connect-write-tools"),
    };
}
