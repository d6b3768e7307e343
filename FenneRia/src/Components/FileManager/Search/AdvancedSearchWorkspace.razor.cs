/*
 * Shows a full-screen modal advanced search overlay that opens when SearchState raises an
 * advanced-search request, either directly or through the files-search keyboard shortcut. Opening
 * seeds the criteria panel from SearchState's prefill and a default scope from AppState. A search
 * builds criteria from the panel and dispatches them under a cancellation token and a generation
 * counter (_runId). The result either comes back directly or, for a broad job, arrives later
 * through SearchJobResultWatcher, which reads _runId and _disposed through closures and writes
 * _result through a setter. Closing hands focus back to a recorded element or to the search box.
 * Dispose detaches every subscription and cancels the running search.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Async;
using FenneRia.Common.Models.Search;
using FenneRia.Components.Common;
using FenneRia.Services;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Search;
using FenneRia.State;
using Serilog;
using System.Linq;
using System.Threading;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Modal workspace whose state is reset on every open request; the search flow depends on the
/// generation counter and cancellation source below to discard stale runs.
/// </summary>
public class AdvancedSearchWorkspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Gates the entire render tree: when false nothing is emitted, so the criteria panel and
    /// result table are removed from the page.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// Prefill taken from SearchState on open; it is passed to the criteria panel as
    /// InitialCriteria and may be null.
    /// </summary>
    private SearchCriteria? _openCriteria;
    /// <summary>
    /// Surface passed to BuildCriteria; it comes from the prefill when one exists, otherwise from
    /// SearchState.Surface.
    /// </summary>
    private SearchSurface _surface;
    private SearchScope _defaultScope;
    /// <summary>
    /// Captured reference to the rendered criteria panel; RunSearchAsync returns without doing
    /// anything while it is null.
    /// </summary>
    private AdvancedSearchCriteriaPanel? _criteriaPanel;
    /// <summary>
    /// Element to refocus after Close; it is consumed in OnAfterRenderAsync only once the overlay
    /// has been removed.
    /// </summary>
    private ElementReference? _pendingRestoreFocus;
    private ElementReference _dialog;
    /// <summary>
    /// Open state as of the last OnAfterRenderAsync, used to detect the closed-to-open edge so the
    /// dialog is focused once per opening.
    /// </summary>
    private bool _wasOpen;

    /// <summary>
    /// Current result set; it is written here and also by the watcher's setter callback when a
    /// broad job's result arrives.
    /// </summary>
    private SearchResultSet? _result;
    /// <summary>
    /// True while a dispatch is outstanding; it disables the Search, Reset and Clear buttons.
    /// </summary>
    private bool _loading;
    private bool _failed;
    /// <summary>
    /// Generation counter bumped by each new search and each open request; runs and watcher
    /// callbacks that captured an older value do not write their results.
    /// </summary>
    private int _runId;
    /// <summary>
    /// Set first in Dispose; the watcher reads it through a closure so late job results are
    /// ignored.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Created in OnInitialized, so render code and EmptyBody may only touch it after
    /// initialization.
    /// </summary>
    private SearchJobResultWatcher _resultWatcher = null!;
    /// <summary>
    /// Cancels the in-flight dispatch; it is replaced on each run and cancelled on open and on
    /// Dispose.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    private SearchTelemetryTracker _telemetryTracker = null!;

    [Inject] private ISearchTelemetry Telemetry { get; set; } = null!;
    [Inject] private Services.Services.KeyboardShortcutsService Shortcuts { get; set; } = null!;
    [Inject] private Services.LocalFileService LocalFiles { get; set; } = null!;
    [Inject] private State.ToastService Toasts { get; set; } = null!;
    [Inject] private IJobService JobSvc { get; set; } = null!;
    [Inject] private JobsState Jobs { get; set; } = null!;
    [Inject] private ISearchResultsStore ResultsStore { get; set; } = null!;
    [Inject] private ISearchDispatcher SearchDispatcher { get; set; } = null!;
    [Inject] private IFileManagerSearchService SearchService { get; set; } = null!;
    [Inject] private FenneRia.State.AppState AppState { get; set; } = null!;
    [Inject] private FenneRia.State.SearchState SearchState { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When closed the component renders nothing at all, so reopening creates a fresh criteria
        // panel that receives the new InitialCriteria.
        if (_isOpen)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "advanced-search-overlay");
            __builder.AddAttribute(2, "role", "dialog");
            __builder.AddAttribute(3, "aria-modal", "true");
            __builder.AddAttribute(4, "aria-label", "Advanced Search");
            // A tabindex of -1 lets the overlay itself take focus from code without joining the
            // tab order, so it can receive Escape keydowns.
            __builder.AddAttribute(5, "tabindex", "-1");
            __builder.AddAttribute(6, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, HandleOverlayKeyDownAsync));
            __builder.AddAttribute(7, "style", "position:fixed;inset:0;z-index:var(--z-modal);background:var(--bg-app);display:flex;flex-direction:column;");
            // The captured overlay element is the target of FocusDialogAsync and of the initial
            // focus in OnAfterRenderAsync.
            __builder.AddElementReferenceCapture(8, (__value) => {
                _dialog = __value;
            }
            );
            // Hidden focus sentinel before the content: tabbing backwards onto it sends focus back
            // to the overlay, keeping keyboard focus inside the modal.
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "tabindex", "0");
            __builder.AddAttribute(11, "aria-hidden", "true");
            __builder.AddAttribute(12, "onfocus", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, FocusDialogAsync));
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n\r\n        ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "style", "display:flex;align-items:center;justify-content:space-between;padding:10px 16px;border-bottom:1px solid var(--border-strong);flex-shrink:0;background:var(--bg-surface);");
            __builder.AddMarkupContent(16, "<h2 style=\"margin:0;font-size:14px;font-weight:600;color:var(--text-primary);\">Advanced Search</h2>\r\n            ");
            __builder.OpenComponent<FenneRia.Components.Common.Button>(17);
            __builder.AddComponentParameter(18, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonVariant>(FenneRia.Components.Common.Button.ButtonVariant.Secondary));
            __builder.AddComponentParameter(19, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonSize>(FenneRia.Components.Common.Button.ButtonSize.Default));
            __builder.AddComponentParameter(20, "Title", "Close");
            __builder.AddComponentParameter(21, "AriaLabel", "Close Advanced Search");
            __builder.AddComponentParameter(22, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close)));
            __builder.AddAttribute(23, "Icon", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(24, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n\r\n        ");
            __builder.OpenElement(26, "div");
            __builder.AddAttribute(27, "style", "display:flex;flex:1;min-height:0;overflow:hidden;");
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "style", "width:300px;flex-shrink:0;border-right:1px solid var(--border-strong);overflow-y:auto;background:var(--bg-surface);display:flex;flex-direction:column;");
            __builder.OpenComponent<FenneRia.Components.FileManager.Search.AdvancedSearchCriteriaPanel>(30);
            // InitialCriteria may be null, in which case the panel starts from DefaultScope.
            __builder.AddComponentParameter(31, "InitialCriteria", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Common.Models.Search.SearchCriteria?>(_openCriteria));
            __builder.AddComponentParameter(32, "DefaultScope", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Common.Models.Search.SearchScope>(_defaultScope));
            __builder.AddComponentReferenceCapture(33, (__value) => {
                _criteriaPanel = (AdvancedSearchCriteriaPanel)__value;
            }
            );
            __builder.CloseComponent();
            __builder.AddMarkupContent(34, "\r\n                ");
            __builder.OpenElement(35, "div");
            __builder.AddAttribute(36, "style", "display:flex;gap:8px;padding:12px 16px;border-top:1px solid var(--border-primary);margin-top:auto;");
            __builder.OpenComponent<FenneRia.Components.Common.Button>(37);
            __builder.AddComponentParameter(38, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonVariant>(FenneRia.Components.Common.Button.ButtonVariant.Primary));
            __builder.AddComponentParameter(39, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonSize>(FenneRia.Components.Common.Button.ButtonSize.Default));
            // Disabled while loading so a second click cannot start an overlapping run from this
            // button.
            __builder.AddComponentParameter(40, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.AddComponentParameter(41, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RunSearchAsync)));
            __builder.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(43, "Search");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(44, "\r\n                    ");
            __builder.OpenComponent<FenneRia.Components.Common.Button>(45);
            __builder.AddComponentParameter(46, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonVariant>(FenneRia.Components.Common.Button.ButtonVariant.Secondary));
            __builder.AddComponentParameter(47, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonSize>(FenneRia.Components.Common.Button.ButtonSize.Default));
            __builder.AddComponentParameter(48, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.AddComponentParameter(49, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ResetCriteria)));
            __builder.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(51, "Reset");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(52, "\r\n                    ");
            __builder.OpenComponent<FenneRia.Components.Common.Button>(53);
            __builder.AddComponentParameter(54, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonVariant>(FenneRia.Components.Common.Button.ButtonVariant.Secondary));
            __builder.AddComponentParameter(55, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Components.Common.Button.ButtonSize>(FenneRia.Components.Common.Button.ButtonSize.Default));
            // Always disabled and has no OnClick, so this button never triggers an action.
            __builder.AddComponentParameter(56, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(57, "Title", "Saved searches aren't available yet");
            __builder.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(59, "Save Search");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(60, "\r\n\r\n            ");
            __builder.OpenElement(61, "div");
            __builder.AddAttribute(62, "style", "flex:1;display:flex;flex-direction:column;min-width:0;overflow:hidden;background:var(--bg-content);");
            // The upsell receives the same generation as the table, so it can tell results from
            // one run apart from the next.
            __builder.OpenComponent<FenneRia.Components.FileManager.Search.DuplicateCandidateUpsell>(63);
            __builder.AddComponentParameter(64, "Result", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<FenneRia.Common.Models.Search.SearchResultSet?>(_result));
            __builder.AddComponentParameter(65, "Generation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_runId));
            __builder.AddComponentParameter(66, "Loading", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.CloseComponent();
            // Read once into a local because the property re-runs its LINQ grouping on every
            // access.
            var dupGroups = DuplicateGroups;
            if (dupGroups.Count > 0)
            {
                __builder.OpenElement(67, "div");
                __builder.AddAttribute(68, "class", "dup-candidate-groups");
                __builder.AddAttribute(69, "style", "padding:8px var(--sp-3);border-bottom:1px solid var(--border-primary);font-size:12px;flex-shrink:0;max-height:160px;overflow-y:auto;");
                __builder.AddMarkupContent(70, "<div style=\"font-weight:600;color:var(--text-primary);margin-bottom:4px;\">Possible duplicate candidates</div>");
                for (var g = 0; g < dupGroups.Count; g++)
                {
                    var group = dupGroups[g];
                    __builder.OpenElement(71, "div");
                    __builder.AddAttribute(72, "style", "margin-bottom:6px;");
                    __builder.OpenElement(73, "div");
                    __builder.AddAttribute(74, "style", "color:var(--text-secondary);");
                    __builder.AddContent(75, "Set ");
                    // Group labels are one-based; with three groups the first is labelled "Set 1
                    // of 3".
                    __builder.AddContent(76, g + 1);
                    __builder.AddContent(77, " of ");
                    __builder.AddContent(78, dupGroups.Count);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(79, "\r\n                                ");
                    __builder.OpenElement(80, "ul");
                    __builder.AddAttribute(81, "style", "margin:2px 0 0 16px;padding:0;");
                    foreach (var item in group)
                    {
                        __builder.OpenElement(82, "li");
                        __builder.AddAttribute(83, "style", "color:var(--text-primary);");
                        __builder.AddContent(84, item.Name);
                        __builder.AddContent(85, " ");
                        __builder.OpenElement(86, "span");
                        __builder.AddAttribute(87, "style", "color:var(--text-muted);");
                        __builder.AddMarkupContent(88, "· ");
                        __builder.AddContent(89, item.Location);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenComponent<FenneRia.Components.FileManager.Search.SearchResultTable>(90);
            // Rows is never null; it is an empty list before any result exists.
            __builder.AddComponentParameter(91, "Items", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<FenneRia.Common.Models.Search.SearchResultItem>>(Rows));
            __builder.AddComponentParameter(92, "Loading", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.AddComponentParameter(93, "IsPartial", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_result?.IsPartial ?? false));
            __builder.AddComponentParameter(94, "PartialReason", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(_result?.PartialReason));
            __builder.AddComponentParameter(95, "ResultCapReached", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_result?.ResultCapReached ?? false));
            __builder.AddComponentParameter(96, "CoverageWarnings", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<FenneRia.Common.Models.Scan.ScanTargetError>?>(_result?.CoverageWarnings));
            __builder.AddComponentParameter(97, "OnRetry", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RunSearchAsync)));
            __builder.AddComponentParameter(98, "Generation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(_runId));
            // The pre-search placeholder replaces the table body only when nothing has happened
            // yet: no result, no failure, no pending or expired broad job and no load in progress.
            // In every other case the table shows rows or EmptyBody.
            __builder.AddComponentParameter(99, "BodyOverride",
                (_result == null && !_failed && !_resultWatcher.IsPending && !_resultWatcher.ResultUnavailable && !_loading)
                    ? PreSearchBody : null
            );
            __builder.AddComponentParameter(100, "HeaderContent", ResultsHeader);
            __builder.AddComponentParameter(101, "CanExport", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(102, "OnExport", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, ExportCsvAsync)));
            __builder.AddComponentParameter(103, "EmptyTitle", "No results");
            __builder.AddComponentParameter(104, "EmptyBody", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(EmptyBody));
            // Flags too many results when the result cap was hit or the total exceeds 200; for
            // example a total of 201 sets it even without the cap.
            __builder.AddComponentParameter(105, "TooManyResults", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_result != null && (_result.ResultCapReached || _result.TotalCount > 200)));
            __builder.AddComponentParameter(106, "SuppressContextMenu", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            // Any action taken on a result row is reported to the telemetry tracker as engagement
            // for the current search.
            __builder.AddComponentParameter(107, "OnResultAction", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, (Action)(() => _telemetryTracker.MarkActionTaken()))));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\r\n\r\n        ");
            __builder.OpenElement(109, "div");
            // Trailing focus sentinel that mirrors the leading one: tabbing forward past the last
            // control lands here and focus returns to the overlay.
            __builder.AddAttribute(110, "tabindex", "0");
            __builder.AddAttribute(111, "aria-hidden", "true");
            __builder.AddAttribute(112, "onfocus", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, FocusDialogAsync));
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Falls back to an empty array so the table and the duplicate grouping never see a null list.
    /// </summary>
    private IReadOnlyList<SearchResultItem> Rows => _result?.Items ?? Array.Empty<SearchResultItem>();

    /// <summary>
    /// Keeps only flagged items that have a group id, groups them by id and sorts the groups
    /// ascending. For ids 7, 3, 7 the output is group 3 (one item) then group 7 (two items), shown
    /// as Set 1 and Set 2. Flagged items without an id are dropped.
    /// </summary>
    private IReadOnlyList<IGrouping<int, SearchResultItem>> DuplicateGroups =>
        Rows.Where(i => i.IsDuplicateCandidate && i.DuplicateCandidateGroupId.HasValue)
            .GroupBy(i => i.DuplicateCandidateGroupId!.Value)
            .OrderBy(g => g.Key)
            .ToList();

    /// <summary>
    /// Message for an empty table, chosen in priority order: failure, then pending broad job, then
    /// expired broad result, then the generic hint.
    /// </summary>
    private string EmptyBody
    {
        get
        {
            if (_failed)
            {
                return "Search failed. Please try again.";
            }
            if (_resultWatcher.IsPending)
            {
                return "Searching in the background — see the Jobs drawer for progress.";
            }
            if (_resultWatcher.ResultUnavailable)
            {
                return "These results are no longer available. Run the search again.";
            }
            return "Try different criteria or a broader scope.";
        }
    }

    /// <summary>
    /// Placeholder shown through BodyOverride before the first search of an opening.
    /// </summary>
    private RenderFragment PreSearchBody => __builder =>
    {
        __builder.OpenComponent<EmptyState>(113);
        __builder.AddComponentParameter(114, "Title", "Set your criteria and search");
        __builder.AddComponentParameter(115, "Body", "Results appear here once you run a search.");
        __builder.CloseComponent();
    };

    /// <summary>
    /// Table header with the count and correct plural ("1 result", "0 results"), the quoted query
    /// only when it is non-empty, the scope description, and a Clear button only when a result
    /// exists.
    /// </summary>
    private RenderFragment ResultsHeader => __builder =>
    {
        __builder.OpenElement(116, "div");
        __builder.AddAttribute(117, "style", "display:flex;align-items:center;justify-content:space-between;gap:8px;width:100%;");
        __builder.OpenElement(118, "div");
        __builder.AddAttribute(119, "style", "display:flex;align-items:baseline;gap:6px;font-size:12px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
        __builder.OpenElement(120, "span");
        __builder.AddAttribute(121, "style", "font-weight:600;color:var(--text-primary);");
        __builder.AddContent(122, _result?.TotalCount ?? 0);
        __builder.AddContent(123, " result");
        __builder.AddContent(124, (_result?.TotalCount ?? 0) == 1 ? "" : "s");
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(_result?.Criteria.QueryText))
        {
            __builder.OpenElement(125, "span");
            __builder.AddAttribute(126, "style", "color:var(--text-secondary);");
            __builder.AddContent(127, "for \"");
            __builder.AddContent(128, _result!.Criteria.QueryText);
            __builder.AddContent(129, "\"");
            __builder.CloseElement();
        }
        if (_result != null)
        {
            __builder.OpenElement(130, "span");
            __builder.AddAttribute(131, "style", "color:var(--text-muted);");
            __builder.AddMarkupContent(132, "· ");
            __builder.AddContent(133, SearchResultTable.DescribeScope(_result.Criteria.Scope, false));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (_result != null)
        {
            __builder.OpenComponent<Button>(134);
            __builder.AddComponentParameter(135, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Button.ButtonVariant>(Button.ButtonVariant.Secondary));
            __builder.AddComponentParameter(136, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Button.ButtonSize>(Button.ButtonSize.Default));
            __builder.AddComponentParameter(137, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_loading));
            __builder.AddComponentParameter(138, "Title", "Clear results");
            __builder.AddComponentParameter(139, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, ClearResults)));
            __builder.AddAttribute(140, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(141, "Clear");
            }
            ));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    };

    /// <summary>
    /// The watcher is given closures rather than values, so it reads _runId and _disposed as they
    /// stand when a job result arrives, and it writes _result through the setter lambda. Subscribe
    /// starts its listening, and Dispose undoes it together with both event hookups.
    /// </summary>
    protected override void OnInitialized()
    {
        _telemetryTracker = new SearchTelemetryTracker(Telemetry, SearchTelemetryFeature.Bar);
        SearchState.OnAdvancedSearchRequested += HandleOpenRequested;
        Shortcuts.OnFilesFocusSearch += HandleShortcutRequested;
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
    }

    /// <summary>
    /// The shortcut is routed back through SearchState, so both entry points open the workspace
    /// through HandleOpenRequested.
    /// </summary>
    private void HandleShortcutRequested()
    {
        if (_disposed)
        {
            return;
        }
        SearchState.RequestAdvancedSearch();
    }

    /// <summary>
    /// Handles an open request by abandoning any previous run and resetting all per-session state
    /// before showing the overlay.
    /// </summary>
    private void HandleOpenRequested()
    {
        if (_disposed)
        {
            return;
        }
        // Flushes telemetry held for the previous search before its state is wiped.
        _telemetryTracker.FlushPending();
        // Supersede whichever run may still be in flight: bumping the generation mutes a
        // still-running RunSearchAsync continuation AND any in-flight broad-job poll armed
        // by Arm() — both capture the old _runId, so neither will write into the reset
        // criteria panel once the user opens this surface fresh.
        _runId++;
        _searchCts.CancelAndDispose();
        _searchCts = null;
        // Gets the id of an armed broad job, or null when none is pending, so that job can be
        // cancelled on the server.
        var superseded = _resultWatcher.TakePendingJobId();
        // Fire-and-forget: this is an event handler and can't await; a failure to cancel is
        // non-fatal (worst case the worker finishes writing an orphaned result file).
        if (superseded != null)
        {
            _ = CancelSupersededJobAsync(superseded);
        }

        // Surface comes from the prefill when present, otherwise from the current SearchState
        // surface.
        var prefill = SearchState.AdvancedSearchPrefill;
        _openCriteria = prefill;
        _surface = prefill?.Surface ?? SearchState.Surface;
        // The default scope is recomputed from AppState on every open, so it follows the user's
        // current location.
        _defaultScope = SearchScopeResolver.ResolveDefaultScope(AppState);
        _result = null;
        _failed = false;
        // Clearing the watcher resets its pending and unavailable flags, which would otherwise
        // change EmptyBody and block the pre-search placeholder.
        _resultWatcher.Clear();
        _loading = false;
        _isOpen = true;
        // Marshals the rerender through InvokeAsync because this handler runs from a SearchState
        // event rather than a UI callback; the task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Catches and logs every cancellation error, so the discarded task started by callers never
    /// ends in an unobserved fault.
    /// </summary>
    private async Task CancelSupersededJobAsync(string jobId)
    {
        try
        {
            await JobSvc.CancelJobAsync(jobId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdvancedSearchWorkspace: failed to cancel superseded broad job {JobId}", jobId);
        }
    }

    /// <summary>
    /// Runs one search: builds criteria and context, supersedes the previous run, shows the loading
    /// state, dispatches, then either hands a broad job to the watcher or records telemetry
    /// directly, and finally saves a recent search on success.
    /// </summary>
    private async Task RunSearchAsync()
    {
        // The panel reference exists only after the overlay has rendered.
        if (_criteriaPanel == null) return;
        var criteria = _criteriaPanel.BuildCriteria(_surface);
        var context = BuildContext();
        // Pre-increment and capture this run's generation. If run A takes 4 and the user then
        // starts run B, which takes 5, A's late continuation sees 4 != 5 and returns before
        // writing.
        var runId = ++_runId;

        // A fresh search supersedes whichever one is still in flight — both the server-side
        // result-set read AND any armed broad-job result-file wait.
        _searchCts.CancelAndDispose();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var token = cts.Token;

        // Unlike the open handler, this path awaits the cancellation of the superseded broad job
        // before dispatching, and only logs if it fails.
        var superseded = _resultWatcher.TakePendingJobId();
        if (superseded != null)
        {
            try { await JobSvc.CancelJobAsync(superseded); }
            catch (Exception ex)
            {
                Log.Warning(ex, "AdvancedSearchWorkspace: failed to cancel superseded broad job {JobId}", superseded);
            }
        }

        // The loading state is rendered before the dispatch starts, so the buttons are disabled
        // and the table shows its loading view.
        _loading = true;
        _failed = false;
        _resultWatcher.Clear();
        await InvokeAsync(StateHasChanged);

        SearchDispatchResult? dispatch = null;
        var failed = false;
        var cancelled = false;
        // Start time used for the duration recorded by telemetry on both branches.
        var startedAt = DateTimeOffset.UtcNow;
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
            Log.Warning(ex, "AdvancedSearchWorkspace: search failed for surface {Surface}, scope {Scope}", criteria.Surface, criteria.Scope);
        }

        // Stops without touching state when disposed, superseded by a newer generation or
        // cancelled; _loading is left to the open handler or the newer run that superseded this
        // one.
        if (_disposed || runId != _runId || cancelled) return;

        // On failure dispatch stays null, so _result becomes null and the table shows the failure
        // text.
        _result = dispatch?.Result;
        _failed = failed;

        // A broad job returns job and search ids instead of a final result. The watcher is armed
        // with this run's generation, so it drops the file result if a later run or open has
        // bumped _runId.
        if (dispatch != null && dispatch.IsBroadJob)
        {
            // Broad scope: the dispatch handed off a background worker, and the result
            // watcher takes over from here, so the default telemetry branch is skipped.
            _resultWatcher.Arm(dispatch.JobId!, dispatch.SearchId!, runId, criteria.Scope, startedAt);
        }
        else
        {
            // Telemetry category: failure maps to SqlUnavailable, a partial result to
            // GraphThrottled, and anything else to None. A missing result is recorded as a count
            // of 0.
            var telCategory = failed
                ? SearchErrorCategory.SqlUnavailable
                : (_result?.IsPartial ?? false) ? SearchErrorCategory.GraphThrottled : SearchErrorCategory.None;
            _telemetryTracker.RecordCompleted(criteria.Scope, _result?.TotalCount ?? 0, DateTimeOffset.UtcNow - startedAt, telCategory);
        }

        // Loading ends in both branches; for a broad job the watcher's pending flag then drives
        // EmptyBody until its result arrives.
        _loading = false;
        await InvokeAsync(StateHasChanged);

        if (failed)
        {
            Toasts.Error("Search failed. Please try again.");
        }

        // The recent search is saved after any non-failed dispatch, broad jobs included; a save
        // error is only logged and does not alter the shown result.
        if (!failed)
        {
            try
            {
                await SearchService.SaveRecentSearchAsync(criteria);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "AdvancedSearchWorkspace: failed to save recent search for surface {Surface}", criteria.Surface);
            }
        }
    }

    /// <summary>
    /// Snapshot of the user's current site, library and path from AppState; each member is null
    /// when the corresponding selection is absent.
    /// </summary>
    private SearchContext BuildContext() => new()
    {
        CurrentSiteId = AppState.CurrentSite?.SiteId,
        CurrentDriveId = AppState.CurrentLibrary?.DriveId,
        CurrentLibraryId = AppState.CurrentLibrary?.ListId,
        CurrentScopePath = AppState.CurrentPath
    };

    /// <summary>
    /// Resets the panel and drops the shown result, and also cancels any armed broad job
    /// (fire-and-forget) so its result cannot land on the cleared view. Reset is disabled while
    /// loading, so it does not run during a dispatch.
    /// </summary>
    private void ResetCriteria()
    {
        _criteriaPanel?.Reset();
        _result = null;
        _failed = false;
        var superseded = _resultWatcher.TakePendingJobId();
        if (superseded != null)
        {
            _ = CancelSupersededJobAsync(superseded);
        }
        _resultWatcher.Clear();
    }

    /// <summary>
    /// Drops only the shown result; the criteria and the watcher's state stay as they are.
    /// </summary>
    private void ClearResults()
    {
        _result = null;
        _failed = false;
    }

    /// <summary>
    /// Writes table-supplied CSV text to a user-chosen file; empty text does nothing.
    /// </summary>
    private async Task ExportCsvAsync(string csv)
    {
        if (string.IsNullOrEmpty(csv))
        {
            return;
        }

        // Suggested name carries a UTC timestamp in yyyyMMdd-HHmmss form, so repeated exports get
        // distinct default names.
        var suggested = $"advanced-search-{DateTime.UtcNow:yyyyMMdd-HHmmss}.csv";
        string? destPath;
        try
        {
            destPath = await LocalFiles.ShowSaveFileDialogAsync(suggested, "csv", "Save Export");
            // A null or empty path means the dialog was dismissed, and the export ends quietly.
            if (string.IsNullOrEmpty(destPath)) return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdvancedSearchWorkspace: save dialog failed for export");
            Toasts.Error("Couldn't open the save dialog.");
            return;
        }

        try
        {
            // The file write is started on the thread pool and awaited; success reports only the
            // file name, not the full path.
            await Task.Run(() => File.WriteAllTextAsync(destPath, csv));
            Toasts.Success($"Exported to {Path.GetFileName(destPath)}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AdvancedSearchWorkspace: CSV export failed");
            Toasts.Error("Export failed.");
        }
    }

    /// <summary>
    /// Hides the overlay and arranges focus: a recorded return target is stashed and focused after
    /// the next render, when the overlay is gone; otherwise SearchState is asked to focus search.
    /// </summary>
    private Task Close()
    {
        if (SearchState.AdvancedSearchReturnFocus is { } returnFocus)
        {
            _pendingRestoreFocus = returnFocus;
        }
        else
        {
            SearchState.RequestFocus();
        }
        // Cleared so a later opening that records no target does not reuse this one.
        SearchState.ClearAdvancedSearchReturnFocus();
        _isOpen = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only Escape closes the overlay; all other keys pass through unhandled.
    /// </summary>
    private async Task HandleOverlayKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            await Close();
        }
    }

    private Task FocusDialogAsync() => FocusSafeAsync(_dialog);

    /// <summary>
    /// Swallows every focus error, for example when the element is not currently in the DOM, so a
    /// failed focus never breaks rendering.
    /// </summary>
    private static async Task FocusSafeAsync(ElementReference element)
    {
        try
        {
            await element.FocusAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Focuses the dialog once on the render where it first appears, not on every rerender, and
    /// resets the edge flag when it closes.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isOpen && !_wasOpen)
        {
            _wasOpen = true;
            await FocusSafeAsync(_dialog);
        }
        else if (!_isOpen && _wasOpen)
        {
            _wasOpen = false;
        }

        // Return focus is applied only after a render with the overlay closed, so focus is not
        // taken back by the modal.
        if (_pendingRestoreFocus is { } restoreTarget && !_isOpen)
        {
            _pendingRestoreFocus = null;
            try
            {
                await restoreTarget.FocusAsync();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Sets _disposed first so in-flight continuations and watcher callbacks stop. It then detaches
    /// both events, unsubscribes the watcher, flushes held telemetry and cancels the running
    /// dispatch.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        SearchState.OnAdvancedSearchRequested -= HandleOpenRequested;
        Shortcuts.OnFilesFocusSearch -= HandleShortcutRequested;
        _resultWatcher.Unsubscribe();
        _telemetryTracker.FlushPending();
        _searchCts.CancelAndDispose();
        _searchCts = null;
    }
}
