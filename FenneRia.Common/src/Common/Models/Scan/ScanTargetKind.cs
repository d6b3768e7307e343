namespace FenneRia.Common.Models.Scan;

/// <summary>
/// Kind of per-target scan row recorded for a finished crawl. Discriminated storage — new kinds
/// can land incrementally without a schema migration.
/// </summary>
public enum ScanTargetKind
{
    /// <summary>A drive the user has OneDrive access to, scanned end to end.</summary>
    Drive,

    /// <summary>A document library — SharePoint document library (#70 depth 3) or Personal OneDrive's default (#74).</summary>
    Library,

    /// <summary>A SharePoint team site, expanded into its libraries from the catalog (#69/#70). Sessions before #70 recorded the site here, unexpanded into its libraries; use <c>TitleSnapshot</c> over <c>ItemId</c> for display.</summary>
    Site,

    /// <summary>An in-scope folder path under a drive, recorded when category targeting scoped a drive to specific folders (#117).</summary>
    Folder
}
