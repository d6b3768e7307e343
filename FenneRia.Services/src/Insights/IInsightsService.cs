using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Insights;
using FenneRia.Models;

namespace FenneRia.Services.Services.Insights;

/// <summary>
/// Read-only query layer over the analytics aggregates, plus saved reports.
/// </summary>
public interface IInsightsService
{
    /// <summary>
    /// Latest aggregate rows for a given drive, or across all drives if driveId is null.
    /// </summary>
    List<AnalyticsAggregateRow> GetLatestSnapshot(string? driveId = null);

    /// <summary>
    /// Top <paramref name="n"/> aggregate rows for a metric and group type.
    /// </summary>
    List<AnalyticsAggregateRow> GetTopN(AnalyticsMetric metric, AnalyticsGroupType groupType, int n = 5);

    /// <summary>
    /// Time series for a (metric, group type, group reference) triple.
    /// Optional time bounds; null bounds = no filter.
    /// </summary>
    List<AnalyticsAggregateRow> GetTrend(AnalyticsMetric metric, AnalyticsGroupType groupType, string? groupByReferenceId,
        DateTime? fromUtc = null, DateTime? toUtc = null);

    /// <summary>
    /// The aggregate value at or before <paramref name="asOfUtc"/>, or null when none exists.
    /// </summary>
    double? GetValueAsOf(AnalyticsMetric metric, AnalyticsGroupType groupType, DateTime asOfUtc, AnalyticsAggregateType aggregateType = AnalyticsAggregateType.Sum);

    /// <summary>
    /// Bulk variant of <see cref="GetTrend"/> for many group reference ids, grouped by id.
    /// </summary>
    Dictionary<string, List<AnalyticsAggregateRow>> GetTrendBulk(AnalyticsMetric metric, AnalyticsGroupType groupType,
        IReadOnlyList<string> refIds, DateTime? fromUtc = null);

    /// <summary>
    /// Values of the requested measures for a group type, one row per group.
    /// </summary>
    List<FacetedReportRow> QueryFaceted(AnalyticsGroupType groupType, IReadOnlyList<AnalyticsMetric> measures,
        DateTime? fromUtc = null);

    /// <summary>
    /// Sub-breakdown rows for a metric.
    /// </summary>
    List<AnalyticsAggregateRow> GetSubBreakdown(AnalyticsMetric metric, AnalyticsGroupType breakdownGroupType,
        string? driveIdFilter = null, string? groupByReferenceIdFilter = null, int limit = 10);

    /// <summary>
    /// Variant of <see cref="GetSubBreakdown"/> matching group reference ids by suffix.
    /// </summary>
    List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeySuffix(AnalyticsMetric metric, AnalyticsGroupType breakdownGroupType,
        string refIdSuffix, int limit = 10);

    /// <summary>
    /// Variant of <see cref="GetSubBreakdown"/> matching group reference ids by prefix.
    /// </summary>
    List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeyPrefix(AnalyticsMetric metric, AnalyticsGroupType breakdownGroupType,
        string refIdPrefix, int limit = 10);

    /// <summary>
    /// Composite trend per requested site id.
    /// </summary>
    Dictionary<string, IReadOnlyList<double>> GetSiteCompositeTrends(IReadOnlyList<string> siteIds);

    /// <summary>
    /// Single-site variant of <see cref="GetSiteCompositeTrends"/>.
    /// </summary>
    IReadOnlyList<double> GetSiteCompositeTrend(string siteId);

    // ---- Saved Reports ----

    /// <summary>All user-saved reports.</summary>
    List<SavedReport> GetSavedReports();

    /// <summary>A saved report by id, or null if not found.</summary>
    SavedReport? GetSavedReport(long id);

    /// <summary>Insert or update a saved report. Returns the row id.</summary>
    long UpsertSavedReport(SavedReport report);

    /// <summary>Delete a saved report by id.</summary>
    void DeleteSavedReport(long id);
}
