using FenneRia.Persistence.Data;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Cost;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Repository for AnalyticsAggregates table - cross-drive analytics aggregations
    /// for the Report & Analytics Dashboard.
    /// </summary>
    public interface IAnalyticsAggregatesRepository
    {
        /// <summary>
        /// Upsert, so re-sending a row for the same key replaces rather than duplicates it.
        /// </summary>
        void UpsertBatch(IReadOnlyList<AnalyticsAggregateRow> rows);
        List<AnalyticsAggregateRow> GetLatestSnapshot(string? driveId = null);
        /// <summary>
        /// n defaults to five rows, ordered by the metric's value.
        /// </summary>
        List<AnalyticsAggregateRow> GetTopN(AnalyticsMetric metric, AnalyticsGroupType groupType, int n = 5);
        /// <summary>
        /// Null bounds leave that end of the date range open.
        /// </summary>
        List<AnalyticsAggregateRow> GetTrend(
            AnalyticsMetric metric,
            AnalyticsGroupType groupType,
            string? groupByReferenceId,
            DateTime? fromUtc = null,
            DateTime? toUtc = null);
        /// <summary>
        /// The most recent value strictly before beforeUtc, used for period-over-period deltas;
        /// null when no earlier row exists.
        /// </summary>
        double? GetPriorValue(
            AnalyticsMetric metric,
            AnalyticsGroupType groupType,
            string? groupByReferenceId,
            DateTime beforeUtc);
        /// <summary>
        /// Matches compound group reference ids by their trailing part; the prefix variant below
        /// matches by the leading part.
        /// </summary>
        List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeySuffix(
            AnalyticsMetric metric,
            AnalyticsGroupType breakdownGroupType,
            string refIdSuffix,
            int limit = 10);
        List<AnalyticsAggregateRow> GetSubBreakdownByCompoundKeyPrefix(
            AnalyticsMetric metric,
            AnalyticsGroupType breakdownGroupType,
            string refIdPrefix,
            int limit = 10);
        /// <summary>
        /// Null filters mean no filtering on that field; limit caps rows returned.
        /// </summary>
        List<AnalyticsAggregateRow> GetSubBreakdown(
            AnalyticsMetric metric,
            AnalyticsGroupType breakdownGroupType,
            string? driveIdFilter = null,
            string? groupByReferenceIdFilter = null,
            int limit = 10);

        /// <summary>
        /// Returns the value of <paramref name="metric"/> for <paramref name="groupType"/>
        /// at or before <paramref name="asOfUtc"/>. Returns null if no row exists.
        /// </summary>
        double? GetValueAsOf(
            AnalyticsMetric metric,
            AnalyticsGroupType groupType,
            DateTime asOfUtc,
            AnalyticsAggregateType aggregateType = AnalyticsAggregateType.Sum);

        /// <summary>
        /// Trend rows for multiple drives in one roundtrip, keyed by drive ID.
        /// Drives with no rows are absent from the result dictionary.
        /// </summary>
        Dictionary<string, List<AnalyticsAggregateRow>> GetTrendBulk(
            AnalyticsMetric metric,
            AnalyticsGroupType groupType,
            IReadOnlyList<string> refIds,
            DateTime? fromUtc = null);

        /// <summary>
        /// Returns one row per distinct dim value of <paramref name="groupType"/>, with
        /// every metric in <paramref name="measures"/> pivoted into its own column.
        /// </summary>
        List<FacetedReportRow> QueryFaceted(
            AnalyticsGroupType groupType,
            IReadOnlyList<AnalyticsMetric> measures,
            DateTime? fromUtc = null);

        /// <summary>
        /// Tenant-wide time-series for a metric.
        /// </summary>
        List<(DateTime Date, string RefId, double Value)> GetTenantMetricSeries(AnalyticsMetric metric);
    }
}
