using FenneRia.Common.Models.Analytics;

namespace FenneRia.Common.Models.Insights;

/// <summary>
/// A named, persisted Insights aggregate — one dimension breakdown of one or more measures, scoped to a
/// time range.
/// </summary>
public sealed class SavedReport
{
    public long Id { get; set; }

    public string Name { get; set; } = "";
    public AnalyticsGroupType Dimension { get; set; }
    /// <summary>
    /// Defaults to an empty array rather than null, so a report built without measures can be
    /// enumerated without a null check.
    /// </summary>
    public IReadOnlyList<AnalyticsMetric> Measures { get; set; } = Array.Empty<AnalyticsMetric>();
    public SavedReportFilter Filter { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime ModifiedAt { get; set; }
}

/// <summary>
/// The filter half of a <see cref="SavedReport"/>.
/// </summary>
public sealed class SavedReportFilter
{
    /// <summary>
    /// The lookback window for the report; this model puts no unit or range on the value.
    /// </summary>
    public int TimeRange { get; set; }
}
