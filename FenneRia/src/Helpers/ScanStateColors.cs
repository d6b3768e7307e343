using FenneRia.Models;

namespace FenneRia.Helpers;

/// <summary>
/// The scope rail's index state for a library or site: which state it is in, the ring around its
/// icon and the icon's colour.
/// </summary>
public static class ScanStateColors
{
    /// <summary>Age at which a library's icon has turned fully to the failure colour.</summary>
    private static readonly TimeSpan FullAging = TimeSpan.FromDays(30);

    /// <summary>
    /// A library's state: its active scan first (queued or scanning), then a failed last scan that
    /// is newer than the stored scan time, then never scanned, stale or fresh.
    /// </summary>
    public static IndexStateLabel ResolveLibrary(
        DateTime? lastScanned,
        bool isStale,
        string? activeStatus,
        string? lastStatus,
        DateTime? lastFinishedAt)
    {
        if (activeStatus is not null)
            return activeStatus == "Queued" ? IndexStateLabel.Queued : IndexStateLabel.Scanning;
        if (lastStatus == "Failed" && (lastScanned is null || lastFinishedAt > lastScanned))
            return IndexStateLabel.Failed;
        if (lastScanned is null)
            return IndexStateLabel.Never;
        return isStale ? IndexStateLabel.Aging : IndexStateLabel.Fresh;
    }

    /// <summary>
    /// A site's state: scanning or queued while one of its scans runs; otherwise the worst of its
    /// libraries (failed, then never scanned, then stale), and fresh when all are fresh.
    /// </summary>
    public static IndexStateLabel AggregateForSite(IReadOnlyList<IndexStateLabel> libraries, bool scanning, bool queued)
    {
        if (scanning) return IndexStateLabel.Scanning;
        if (queued) return IndexStateLabel.Queued;
        if (libraries.Contains(IndexStateLabel.Failed)) return IndexStateLabel.Failed;
        if (libraries.Count == 0 || libraries.Contains(IndexStateLabel.Never)) return IndexStateLabel.Never;
        return libraries.Any(l => l is IndexStateLabel.Aging or IndexStateLabel.Stale) ? IndexStateLabel.Stale : IndexStateLabel.Fresh;
    }

    /// <summary>The ring class (<c>scan-queued</c>, <c>scan-scanning</c>); none for a settled state.</summary>
    public static string RingClassFor(IndexStateLabel state) => state switch
    {
        IndexStateLabel.Queued => "scan-queued",
        IndexStateLabel.Scanning => "scan-scanning",
        _ => ""
    };

    /// <summary>How far an index of this age has aged, 0 to 100.</summary>
    public static double AgingPercent(TimeSpan age) =>
        Math.Clamp(age.TotalMinutes / FullAging.TotalMinutes * 100, 0, 100);

    /// <summary>The icon colour for a state; an aging percent mixes it toward the failure colour.</summary>
    public static string IconColorFor(IndexStateLabel state, double agingPercent)
    {
        var baseColor = state switch
        {
            IndexStateLabel.Fresh or IndexStateLabel.Indexed => "var(--success)",
            IndexStateLabel.Queued or IndexStateLabel.Scanning => "var(--accent)",
            IndexStateLabel.Aging or IndexStateLabel.Stale => "var(--warning)",
            IndexStateLabel.Failed => "var(--danger)",
            _ => "var(--text-muted)"
        };
        return agingPercent > 0
            ? $"color-mix(in srgb, var(--danger) {Math.Round(agingPercent)}%, {baseColor})"
            : baseColor;
    }
}
