using System.Collections.Generic;
using FenneRia.Common.Models.Search;
using FenneRia.Services.Services.Search;

namespace FenneRia.Diagnostics;

/// <summary>
/// Records search observability through the OpenTelemetry pipeline.
/// Only bounded buckets and enum values are emitted; query text, site URLs, and result content are not recorded.
/// </summary>
public sealed class OpenTelemetrySearchTelemetry : ISearchTelemetry
{
    /// <summary>
    /// One counter increment per completed search, tagged with enum names and the two flag values
    /// only. These tag keys are the metric's dimensions, so renaming one splits the existing
    /// series.
    /// </summary>
    public void RecordSearchCompleted(SearchTelemetryEvent searchEvent)
    {
        SpfmDiagnostics.SearchCompleted.Add(
            1,
            new KeyValuePair<string, object?>("feature", searchEvent.Feature.ToString()),
            new KeyValuePair<string, object?>("scope", searchEvent.ScopeType.ToString()),
            new KeyValuePair<string, object?>("result_count_bucket", searchEvent.ResultCountBucket.ToString()),
            new KeyValuePair<string, object?>("duration_bucket", searchEvent.DurationBucket.ToString()),
            new KeyValuePair<string, object?>("error_category", searchEvent.ErrorCategory.ToString()),
            new KeyValuePair<string, object?>("advanced_opened", searchEvent.AdvancedSearchOpened),
            new KeyValuePair<string, object?>("action_taken", searchEvent.ActionTaken));
    }
}
