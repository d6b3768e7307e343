using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Async;
using FenneRia.Common.Models.Scan;
using FenneRia.Common.Models.Search;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Search;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.FileManager.Search;

// Search results grid implementation.
// Owns the search execution lifecycle: it listens for SearchRequested broadcasts
// from SearchState, resolves scope defaults, builds criteria/context, dispatches the
// search through ISearchDispatcher, and holds the result set for the grid to display.
//
// For broad scopes the dispatcher returns IsBroadJob=true; the result watcher then
// waits for that job and surfaces the persisted result set once it is ready.
public class SearchResultsGrid : ComponentBase, IDisposable
{
    [Inject] private ISearchTelemetry Telemetry { get; set; } = null!;
    [Inject] private IJobService JobSvc { get; set; } = null!;
    [Inject] private JobsState Jobs { get; set; } = null!;
    [Inject] private ISearchResultsStore ResultsStore { get; set; } = null!;
    [Inject] private ISearchDispatcher SearchDispatcher { get; set; } = null!;
    [Inject] private IFileManagerSearchService SearchService { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private SearchState SearchState { get; set; } = null!;

    private SearchResultSet? _result;
    private SearchFacets _facets = SearchFacets.None;
    private bool _loading;
    private bool _failed;
    private int _runId;
    private bool _disposed;
    private SearchJobResultWatcher _resultWatcher = null!;
    private CancellationTokenSource? _searchCts;
    private SearchTelemetryTracker _telemetryTracker = null!;
    private bool _skipNextLiveEvent;

    /// <summary>
    /// The grid body: results when we have a result set, otherwise the state-appropriate
    /// empty state (loading / searching-in-background / failed / no-results).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-1 flex-col overflow-hidden min-h-0");
        __builder.OpenComponent<FenneRia.Components.FileManager.Search.SearchResultTable>(2);
        __builder.AddComponentParameter(3, "Items", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<FenneRia.Common.Models.Search.SearchResultItem>>(FilteredRows));
        __builder.AddComponentParameter(4, "Loading", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
        __builder.AddComponentParameter(5, "IsPartial", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_result?.IsPartial ?? false));
        __builder.AddComponentParameter(6, "PartialReason", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_result?.PartialReason));
        __builder.AddComponentParameter(7, "ResultCapReached", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_result?.ResultCapReached ?? false));
        __builder.AddComponentParameter(8, "CoverageWarnings", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IReadOnlyList<FenneRia.Common.Models.Scan.ScanTargetError>?>(_result?.CoverageWarnings));
        __builder.AddComponentParameter(9, "OnRetry", (object?) Microsoft.AspNetCore.Components.EventCallback.Factory.Create(
            this, new global::System.Func<global::System.Threading.Tasks.Task>(RunSearchAsync)));
        __builder.AddComponentParameter(10, "Generation", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_runId));
        __builder.AddComponentParameter(11, "BodyOverride", ShowRichEmptyState ? RichEmptyStateBody : null);
        __builder.AddComponentParameter(12, "HeaderContent", ResultsHeader);
        __builder.AddComponentParameter(13, "EmptyTitle", "No results");
        __builder.AddComponentParameter(14, "EmptyBody", (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(EmptyBody));
        RenderTreeBuilder renderTreeBuilder = __builder;
        int seq = 15;
        string name = "TooManyResults";
        SearchResultSet? result = _result;
        // TooManyResults is true when the result cap was hit or the total exceeds 200, so 201
        // results counts as too many even below the cap; with no result set it is false.
        bool? flag = result == null ? new bool?() : result.ResultCapReached || result.TotalCount > 200;
        bool valueOrDefault = flag.GetValueOrDefault();
        renderTreeBuilder.AddComponentParameter(seq, name, (object?) Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(valueOrDefault));
        __builder.AddComponentParameter(16, "OnNarrow", (object?) Microsoft.AspNetCore.Components.EventCallback.Factory.Create(
            this, new global::System.Action(HandleNarrowRequested)));
        __builder.AddComponentParameter(17, "OnResultAction", (object?) Microsoft.AspNetCore.Components.EventCallback.Factory.Create(
            this, new global::System.Action(() => _telemetryTracker.MarkActionTaken())));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    private IReadOnlyList<SearchResultItem> Rows =>
        _result?.Items ?? (IReadOnlyList<SearchResultItem>)Array.Empty<SearchResultItem>();

    private IReadOnlyList<SearchResultItem> FilteredRows =>
        SearchFacetFilter.Apply(Rows, _facets, DateTimeOffset.Now);

    private void HandleFacetsChanged(SearchFacets facets) => _facets = facets;

    private string EmptyBody =>
        _failed
            ? "Search failed. Please try again."
            : _resultWatcher.IsPending
                ? "Searching in the background — see the Jobs drawer for progress."
                : _resultWatcher.ResultUnavailable
                    ? "These results are no longer available. Run the search again."
                    : _result is null
                        ? "Press Enter in the search box to run a search."
                        : "Try a different query or scope.";

    /// <summary>
    /// True when we have a completed result set with no items for a non-empty query,
    /// so the rich empty state (header plus the narrow CTA) is rendered as the grid body.
    /// </summary>
    private bool ShowRichEmptyState =>
        !_loading &&
        !_failed &&
        _result is
        {
            // Only a completed, empty result set qualifies; null results, failures and loading
            // show the table's own empty text.
            Items.Count: 0
        } &&
        !string.IsNullOrWhiteSpace(SearchState.Query);

    private RenderFragment ResultsHeader => builder =>
    {
        builder.OpenComponent<SearchResultsHeader>(0);
        builder.AddComponentParameter(1, nameof(SearchResultsHeader.TotalCount),
            _result?.TotalCount ?? 0);
        builder.AddComponentParameter(2, nameof(SearchResultsHeader.Query),
            _result?.Criteria.QueryText ?? SearchState.Query);
        builder.AddComponentParameter(3, nameof(SearchResultsHeader.ScopeLabel),
            _result is null ? null : SearchResultTable.DescribeScope(_result.Criteria.Scope));
    // The header gets the unfiltered rows so filter chips are offered for every result, while
    // FilteredCount carries the narrowed count.
    builder.AddComponentParameter(4, nameof(SearchResultsHeader.Items), Rows);
    builder.AddComponentParameter(5, nameof(SearchResultsHeader.Facets), _facets);
    builder.AddComponentParameter(6, nameof(SearchResultsHeader.FacetsChanged), Microsoft.AspNetCore.Components.EventCallback.Factory.Create<SearchFacets>(
        this, HandleFacetsChanged));
    builder.AddComponentParameter(7, nameof(SearchResultsHeader.FilteredCount), FilteredRows.Count);
        builder.CloseComponent();
    };

    /// <summary>
    /// The grid-body override for the rich empty state — header + filters
    /// above the narrow CTA.
    /// </summary>
    private RenderFragment RichEmptyStateBody => builder =>
    {
        builder.AddContent(0, ResultsHeader);
        // Sequence numbers continue from 4 because this fragment adds content at 0 and each
        // sequence must be unique within the fragment.
        builder.OpenComponent<SearchEmptyState>(4);
        builder.AddComponentParameter(5, nameof(SearchEmptyState.Query), SearchState.Query);
        builder.AddComponentParameter(6, nameof(SearchEmptyState.OnAdvancedSearch),
                Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this,
                    (global::System.Action)(() => HandleNarrowRequested())));
        builder.CloseComponent();
    };

    private void HandleNarrowRequested()
    {
        _telemetryTracker.MarkAdvancedSearchOpened();
        SearchState.RequestAdvancedSearch();
    }

    protected override void OnInitialized()
    {
        _telemetryTracker = new SearchTelemetryTracker(Telemetry, SearchTelemetryFeature.FileManagerResultsGrid);
        SearchState.OnSearchRequested += HandleSearchRequested;
        // The watcher reads run id and disposal through delegates so it always sees current
        // values, and marshals its updates through InvokeAsync onto the render context.
        _resultWatcher = new SearchJobResultWatcher(
            Jobs,
            ResultsStore,
            _telemetryTracker,
            () => _runId,
            () => _disposed,
            InvokeAsync,
            StateHasChanged,
            r => _result = r);
        _resultWatcher.Subscribe();

        // Results are already active when this grid is created: run the search now and
        // ignore the search request that was announced before this instance subscribed.
        if (SearchState.IsResultsActive && !string.IsNullOrWhiteSpace(SearchState.Query) && _runId == 0)
        {
            // Setting the flag before starting the run makes HandleSearchRequested drop exactly
            // one event raised while this grid initializes.
            _skipNextLiveEvent = true;
            _ = RunSearchAsync();
            // Started without awaiting, so OnInitialized stays synchronous; the flag is cleared
            // after one yield even when no event arrives.
            _ = ClearSkipNextLiveEventAsync();
        }
    }

    /// <summary>
    /// Clears the skip flag after yielding, so only a search request raised while this
    /// grid is initializing is ignored.
    /// </summary>
    private async Task ClearSkipNextLiveEventAsync()
    {
        await Task.Yield();
        _skipNextLiveEvent = false;
    }

    private void HandleSearchRequested()
    {
        if (_skipNextLiveEvent)
        {
            // The flag is reset on first use, so later requests run normally even before
            // ClearSkipNextLiveEventAsync resumes.
            _skipNextLiveEvent = false;
            return;
        }

        _ = RunSearchAsync();
    }

    /// <summary>
    /// Dispatches the active criteria and renders its result set. A broad scope hands its
    /// background job to the result watcher, which surfaces the result set once it is ready.
    /// </summary>
    private async Task RunSearchAsync()
    {
        // The run id is taken before any await, so a later call bumps _runId and this run can tell
        // on return that it was superseded.
        int runId = ++_runId;

        // Every run starts with an empty facet filter, so facet state
        // can never outlive the result set it was defined against.
        _facets = SearchFacets.None;

        SearchCriteria criteria = BuildCriteria();
        SearchContext context = BuildContext();

        // The previous run's token is cancelled before the new source replaces it; its dispatch
        // then lands in the cancelled branch and returns without touching the shown state.
        CancellationTokenSourceExtensions.CancelAndDispose(_searchCts);
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var token = cts.Token;

        // A newer search must stop the broad job it supersedes, not merely stop
        // listening to it.
        string? supersededJobId = _resultWatcher.TakePendingJobId();
        if (supersededJobId is not null)
        {
            // A failed cancel is only logged; the new search still runs, because the watcher is
            // cleared below and never surfaces the old job's results.
            try { await JobSvc.CancelJobAsync(supersededJobId); }
            catch (Exception ex) { Log.Warning(ex, "SearchResultsGrid: failed to cancel superseded broad job {JobId}", supersededJobId); }
            if (_disposed || runId != _runId) return;
        }

        _loading = true;
        _failed = false;
        // Clearing the watcher before the first render keeps EmptyBody from showing the background
        // or unavailable text of the previous run while this one loads.
        _resultWatcher.Clear();
        await InvokeAsync(StateHasChanged);

        SearchDispatchResult? dispatch = null;
        bool failed = false;
        bool cancelled = false;
        DateTimeOffset startedAt = DateTimeOffset.UtcNow;
        try
        {
            dispatch = await SearchDispatcher.DispatchAsync(criteria, context, token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            cancelled = true;
        }
        catch (Exception ex)
        {
            failed = true;
            Log.Warning(
                ex,
                "SearchResultsGrid: search failed for surface {Surface}, scope {Scope}",
                criteria.Surface,
                criteria.Scope);
        }

        // A disposed, superseded or cancelled run leaves _loading and _result untouched, because
        // the newer run or disposal owns them now.
        if (_disposed || runId != _runId || cancelled)
        {
            return;
        }

        // On failure dispatch stays null, so the previous result set is dropped and the failed
        // empty state shows instead of stale rows.
        _result = dispatch?.Result;
        _failed = failed;

        if (dispatch is not null && dispatch.IsBroadJob)
        {
            // The watcher is armed with this run's id and compares it against _runId, so a job
            // finishing after a newer search does not overwrite its results.
            _resultWatcher.Arm(dispatch.JobId, dispatch.SearchId, runId, criteria.Scope, startedAt);
        }
        else
        {
            // Inline runs record their outcome here; a broad job's outcome is recorded by
            // the result watcher once the job finishes. Zero results is a completed search.
            SearchErrorCategory outcome = failed
                ? SearchErrorCategory.Failure
                : _result?.IsPartial == true
                    ? SearchErrorCategory.Partial
                    : SearchErrorCategory.None;
            _telemetryTracker.RecordCompleted(
                criteria.Scope,
                _result?.TotalCount ?? 0,
                DateTimeOffset.UtcNow - startedAt,
                outcome);
        }

        // _loading is cleared for broad jobs too; the pending state then comes from the watcher,
        // not from the loading flag.
        _loading = false;
        await InvokeAsync(StateHasChanged);

        // Record the criteria as a recent search once its results are shown — not for a
        // cancelled or superseded run.
        //
        // An empty query is a chip browse, not a search — recording it would store a
        // blank "recent search".
        if (!failed && !string.IsNullOrWhiteSpace(criteria.QueryText))
        {
            try
            {
                // CancellationToken.None lets the save finish even if a newer search cancels this
                // run's token after the results were shown.
                await SearchService.SaveRecentSearchAsync(criteria, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "SearchResultsGrid: failed to save recent search for surface {Surface}", criteria.Surface);
            }
        }
    }

    private SearchCriteria BuildCriteria() => new()
    {
        Surface = SearchState.Surface,
        Scope = SearchState.ScopeOverride ?? SearchScopeResolver.ResolveDefaultScope(AppState),
        QueryText = SearchState.Query
    };

    private SearchContext BuildContext() => new()
    {
        CurrentSiteId = AppState.CurrentSite?.SiteId,
        CurrentDriveId = AppState.CurrentLibrary?.DriveId,
        CurrentLibraryId = AppState.CurrentLibrary?.ListId,
        CurrentScopePath = AppState.CurrentPath
    };

    public void Dispose()
    {
        // _disposed is set first so in-flight runs and watcher callbacks that resume after this
        // point return without rendering.
        _disposed = true;
        SearchState.OnSearchRequested -= HandleSearchRequested;
        _resultWatcher.Unsubscribe();

        // Pending telemetry is flushed before cancellation so an unfinished search still records
        // its session.
        _telemetryTracker.FlushPending();

        CancellationTokenSourceExtensions.CancelAndDispose(_searchCts);
        _searchCts = null;
    }
}
