using FenneRia.Common.Models.Search;
using FenneRia.Services.Services.Search;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Accumulates one <see cref="SearchTelemetryEvent"/> per search lifecycle and flushes it when the
/// lifecycle ends (the next search starting, or the component disposing).
///
/// <para>Behaviour is folded across the lifecycle before the single event is recorded:
/// opening advanced search marks the result <c>AdvancedSearchOpened</c>, and any user action
/// (<c>MarkActionTaken</c>) marks it <c>ActionTaken</c>. The scope and duration are captured when
/// the search completes and described with coarsened buckets before they leave the
/// machine, so the event never carries a query, a filename, a path or a search id.</para>
///
/// <para>Extracted from <c>BlazorFileManager.razor</c> so the counting-sink invariants and the
/// search-run-id discipline can be pinned without standing up the renderer, the same way
/// <see cref="SearchScopeResolver"/> was.</para>
/// </summary>
internal sealed class SearchTelemetryTracker
{
    private readonly ISearchTelemetry _telemetry;

    private readonly SearchTelemetryFeature _feature;

    private SearchTelemetryEvent? _pending;

    public SearchTelemetryTracker(ISearchTelemetry telemetry, SearchTelemetryFeature feature)
    {
        _telemetry = telemetry;
        _feature = feature;
    }

    /// <summary>
    /// Captures the completed search as a pending event, flushing any previous search's event first.
    /// Call once per search that actually produced a result set.
    /// </summary>
    public void RecordCompleted(SearchScope scope, int resultCount, TimeSpan duration, SearchErrorCategory errorCategory)
    {
        // The earlier search's event is sent before it is replaced, so each completed search
        // yields exactly one event.
        FlushPending();

        // Only bucketed count and duration leave the machine. The raw values are never stored on
        // the event.
        _pending = new SearchTelemetryEvent
        {
            Feature = _feature,
            ScopeType = scope,
            ResultCountBucket = SearchTelemetryEvent.BucketResultCount(resultCount),
            DurationBucket = SearchTelemetryEvent.BucketDuration(duration),
            ErrorCategory = errorCategory,
            AdvancedSearchOpened = _feature == SearchTelemetryFeature.AdvancedSearch,
            ActionTaken = false
        };
    }

    /// <summary>Records a user action (open, navigate, copy, …) against the pending search, if any.</summary>
    public void MarkActionTaken()
    {
        // With nothing pending, such as before the first completion or after a flush, the action
        // is dropped.
        if (_pending is { } evt)
        {
            // A copy with the flag set replaces the pending event. These flags only ever go from
            // false to true.
            _pending = evt with { ActionTaken = true };
        }
    }

    /// <summary>Records that the user opened the advanced-search panel during the pending search.</summary>
    public void MarkAdvancedSearchOpened()
    {
        if (_pending is { } evt)
        {
            _pending = evt with { AdvancedSearchOpened = true };
        }
    }

    /// <summary>
    /// Sends the pending search's event to the telemetry sink. Called when the next search starts
    /// (ending the current lifecycle) and when the component disposes.
    ///
    /// <para>This is the only place a search-lifecycle event leaves this component, so the
    /// "exactly one per completed search" counting invariant lives here rather than being re-stated at
    /// each call-site. It must remain a no-op while <see cref="_pending"/> is null – a search that
    /// never completed records nothing, and flushing must never invent a <c>Started</c> event.</para>
    /// </summary>
    /// <remarks>
    /// The pending event is cleared after it is sent so a second flush on the same run (the next
    /// search and then <c>Dispose</c>) cannot record the same search twice.
    /// </remarks>
    public void FlushPending()
    {
        if (_pending is not { } evt)
            return;

        _telemetry.RecordSearchCompleted(evt);
        _pending = null;
    }
}
