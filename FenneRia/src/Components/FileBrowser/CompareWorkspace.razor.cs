/*
 * Shows two workspace locations side by side for the active tab, runs comparisons between them,
 * and turns their differences into a reconciliation plan that can be checked and queued. The
 * render tree reads the tab and comparison state from WorkspaceStore, and most handlers change
 * that state only by dispatching store commands. The store's OnChange event and run progress both
 * trigger rerenders through a RenderCoalescer. A run queues a job with IComparisonJobDispatcher
 * and then passes the results to the store, tagged with the tab, session and criteria revision it
 * started from. The plan flow goes in order: IReconciliationPlanner builds or stages entries,
 * IReconciliationValidator checks them, then IReconciliationExecutionService prepares a preflight
 * and queues it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Serilog;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Services;
using FenneRia.Services.Services.Comparison;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Side-by-side comparison screen for the active workspace tab. Reads all comparison state through
/// WorkspaceStore and changes it only by dispatching commands, except path mappings, which it
/// mutates in place and then marks stale. Local fields hold only view concerns: run progress, panel
/// visibility and the execution preflight.
/// </summary>
public class CompareWorkspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by the report export, to report a successful save or a failed one.
    /// </summary>
    [Inject] private ToastService Toasts { get; set; } = null!;
    /// <summary>
    /// Opens the save dialog and writes the exported Markdown report. It returns the chosen path,
    /// which may be blank.
    /// </summary>
    [Inject] private LocalFileService LocalFiles { get; set; } = null!;
    /// <summary>
    /// Does the two-step execution: PrepareAsync builds a preflight preview, and QueueAsync takes
    /// that preview and starts the work.
    /// </summary>
    [Inject] private IReconciliationExecutionService ReconciliationExecution { get; set; } = null!;
    /// <summary>
    /// Checks a draft against the current rows and returns a new plan whose entries carry
    /// ValidationState and ValidationMessage.
    /// </summary>
    [Inject] private IReconciliationValidator ReconciliationValidator { get; set; } = null!;
    /// <summary>
    /// Turns a set of comparison rows into plan entries for a given session, preset and revision
    /// number.
    /// </summary>
    [Inject] private IReconciliationPlanner Planner { get; set; } = null!;
    /// <summary>
    /// Queues comparison jobs. Each call returns a handle that exposes Completion and CancelAsync.
    /// </summary>
    [Inject] private IComparisonJobDispatcher Comparisons { get; set; } = null!;
    /// <summary>
    /// The only source of comparison state. The component subscribes to OnChange in OnInitialized
    /// and unsubscribes in Dispose, so the two must stay paired.
    /// </summary>
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;

    /// <summary>
    /// Evaluated again on each access, so the value can change or become null across an await.
    /// Handlers copy it into a local first and then work on that one snapshot.
    /// </summary>
    private WorkspaceCompareState? State => Workspace.ActiveComparison;

    /// <summary>
    /// Bound to the "Back to split" toolbar button. The store command decides what the tab shows
    /// next.
    /// </summary>
    private Task BackToSplitAsync() => Workspace.ExecuteAsync(new CloseWorkspaceComparison());

    /// <summary>
    /// Handle of the job the current run has queued. It is null until QueueAsync returns and is
    /// reset at the start of every run.
    /// </summary>
    private ComparisonJobHandle? _job;
    /// <summary>
    /// Text of the left input in the mappings panel. Its two-way binder writes here, and AddMapping
    /// trims it and then empties it.
    /// </summary>
    private string _newLeftMapping = "";
    /// <summary>
    /// Counterpart of _newLeftMapping for the right side. CanAddMapping needs both fields to be
    /// non-blank.
    /// </summary>
    private string _newRightMapping = "";
    /// <summary>
    /// Position within DifferenceRows used by Next and Previous. Starting at -1 makes the first
    /// Next land on index 0. With 3 differences the first Previous gives (-1 - 1 + 3) % 3 = 1.
    /// </summary>
    private int _differenceIndex = -1;
    /// <summary>
    /// Token source of the run in progress, or null when idle. Only RunAsync creates it, and either
    /// that run's finally block or Dispose cancels or disposes it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    /// <summary>
    /// Latest progress report. It is shown as the loading label only while a run is in progress and
    /// no rows exist yet.
    /// </summary>
    private ComparisonProgress? _progress;
    /// <summary>
    /// Message for the failed-run alert. It is set only for failures that are not cancellations and
    /// is cleared when the next run starts.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True from the start of RunAsync until its finally block. It blocks a second run, disables
    /// Run and the Profile select, and shows Cancel.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set first thing in Dispose. Progress callbacks, store notifications and RunAsync's finally
    /// block check it before asking for a render.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Whether the path-mapping side panel is open. This is view state only and is never stored.
    /// </summary>
    private bool _showMappings;
    /// <summary>
    /// Whether the plan panel has been opened. The panel also needs a draft to exist, so this flag
    /// alone never shows it.
    /// </summary>
    private bool _showPlanPanel;
    /// <summary>
    /// True while preflight or queuing is awaited. It disables the footer buttons and makes
    /// PrepareExecutionAsync and RunPlanAsync return at once if clicked again.
    /// </summary>
    private bool _executionBusy;
    /// <summary>
    /// Bound to the overwrite checkbox. Every preview reset and every new preflight sets it back to
    /// false, so a confirmation never carries over to a different preview.
    /// </summary>
    private bool _executionConfirmed;
    /// <summary>
    /// Message shown in the plan panel's alert. It is cleared by ResetExecutionPreview and at the
    /// start of each prepare or run.
    /// </summary>
    private string? _executionError;
    /// <summary>
    /// Result of the last preflight for the current draft. Null means the footer offers Continue.
    /// Any change to the draft sets it back to null through ResetExecutionPreview.
    /// </summary>
    private ReconciliationExecutionPreview? _executionPreview;
    /// <summary>
    /// Merges bursts of change notifications into fewer renders. It is created in the constructor
    /// and disposed in Dispose.
    /// </summary>
    private readonly RenderCoalescer _render;
    /// <summary>
    /// Every difference row in state order, whatever the filter, search or expansion. It is rebuilt
    /// on each access, and one render reads it several times.
    /// </summary>
    private IReadOnlyList<ComparisonRow> DifferenceRows =>
        State?.Rows.Where(row => ComparisonStatusFilters.IsDifference(row.Status)).ToArray()
        ?? Array.Empty<ComparisonRow>();
    /// <summary>
    /// Rows that are both selected and differences, in state.Rows order rather than the order they
    /// were selected in. Selected matching rows are dropped, so a selection of only matches counts
    /// as zero.
    /// </summary>
    private IReadOnlyList<ComparisonRow> SelectedDifferenceRows =>
        State is { } state
            ? state.Rows
                .Where(row => state.SelectedRowIds.Contains(row.RowId) && ComparisonStatusFilters.IsDifference(row.Status))
                .ToArray()
            : Array.Empty<ComparisonRow>();
    /// <summary>
    /// Plan preset chosen in the header. It lives only in this component, is used by BuildPlan and
    /// AddSelectedToPlan, and defaults to updating the right side from the left.
    /// </summary>
    private ReconciliationPreset _preset = ReconciliationPreset.UpdateRightFromLeft;
    /// <summary>
    /// Run is allowed either when the preflight says it can execute outright, or when it needs
    /// confirmation and the checkbox is ticked. RunPlanAsync re-prepares in the second case.
    /// </summary>
    private bool CanRunPreparedPlan =>
        _executionPreview is { } preview && (preview.CanExecute || (preview.RequiresConfirmation && _executionConfirmed));
    /// <summary>
    /// Virtualize needs an ICollection. The array returned by VisibleRows already qualifies, so
    /// normally no extra copy is made.
    /// </summary>
    private ICollection<ComparisonRow> VirtualRows =>
        VisibleRows as ICollection<ComparisonRow> ?? VisibleRows.ToArray();
    /// <summary>
    /// RowId that Shift-click ranges start from. Plain and Ctrl or Meta clicks set it. Keyboard
    /// navigation does not, so after arrowing, a Shift-click still measures from the last clicked
    /// row.
    /// </summary>
    private string? _selectionAnchor;
    /// <summary>
    /// Takes whichever id SelectedRowIds yields first and turns it into the element id used for
    /// aria-activedescendant. It is null when nothing is selected.
    /// </summary>
    private string? ActiveRowDomId => State?.SelectedRowIds.FirstOrDefault() is { } id ? RowDomId(id) : null;

    public CompareWorkspace()
    {
        // The coalescer receives InvokeAsync along with StateHasChanged, so a render it requests
        // can be moved onto the renderer's dispatcher from outside it.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    /// <summary>
    /// Rows shown in the grid. A row is included when it matches the filter and search, or when it
    /// is an ancestor of such a row, so that matches keep their folder context. It must also have
    /// every known ancestor expanded. The result keeps the original order of state.Rows.
    /// </summary>
    private IReadOnlyList<ComparisonRow> VisibleRows
    {
        get
        {
            // Read once so that filtering, the ancestor walk and the final pass all use the same
            // state object.
            var state = State;
            if (state == null)
            {
                return Array.Empty<ComparisonRow>();
            }

            // The filter and search apply to every row, whether or not it is expanded. Expansion
            // is applied only in the final pass below.
            var matching = state.Rows
                .Where(row => MatchesFilter(row, state.Filter) && MatchesSearch(row, state.SearchText))
                .ToArray();
            // Seeded with the matching rows' ids, compared by ordinal. The ancestor loop adds
            // folder rows to this set, so the final pass can keep a matching row's parents.
            var included = new HashSet<string>(matching.Select(row => row.RowId), StringComparer.Ordinal);
            // ToDictionary throws on duplicate paths. This relies on RelativePath being unique,
            // ignoring case, across all rows.
            var byPath = state.Rows.ToDictionary(row => row.RelativePath, StringComparer.OrdinalIgnoreCase);
            // The loop iterates a copy of the matching rows. Only the included set grows, and
            // ancestors are not re-filtered.
            foreach (var row in matching.ToArray())
            {
                var parent = ParentPath(row.RelativePath);
                // The walk stops at the first missing ancestor path, since gaps in the row set end
                // the chain. For example, with "a/b/c" and rows for "a/b" and "a", both ancestors
                // are included.
                while (!string.IsNullOrEmpty(parent) && byPath.TryGetValue(parent, out var ancestor))
                {
                    included.Add(ancestor.RowId);
                    parent = ParentPath(parent);
                }
            }

            // A matching row under a collapsed folder stays hidden even though the folder shows.
            // For example, with the Differences filter, a differing "a/b" and a matching,
            // collapsed "a", only "a" is listed until it is expanded.
            return state.Rows
                .Where(row => included.Contains(row.RowId) && AncestorsExpanded(row, state, byPath))
                .ToArray();
        }
    }

    /// <summary>
    /// Renders nothing unless the active tab is in Compare mode with comparison state. Sequence
    /// numbers are fixed per call site and must stay unique and stable across renders for diffing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Reads the tab and its Compare state directly rather than through State. Every part of
        // the render, including the row template closures, uses this one comparison value.
        var tab = Workspace.ActiveTab;
        if (tab is null || tab.ContentMode != WorkspaceTabContentMode.Compare || tab.Compare is not { } comparison)
        {
            return;
        }

        // Sequence numbers 3 to 48 belong to this fragment's own builder. The closure reads
        // _running and comparison whenever the section content renders.
        RenderFragment viewActions = actions =>
        {
            actions.OpenElement(3, "div");
            actions.AddAttribute(4, "class", "compare-workspace-actions");
            actions.OpenElement(5, "button");
            actions.AddAttribute(6, "type", "button");
            actions.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToSplitAsync));
            actions.AddContent(8, "Back to split");
            actions.CloseElement();
            actions.AddMarkupContent(9, "\r\n            ");
            actions.OpenElement(10, "button");
            actions.AddAttribute(11, "type", "button");
            actions.AddAttribute(12, "class", "primary");
            actions.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            actions.AddAttribute(14, "disabled", _running);
            // The label shows "Comparing…" while running, "Run comparison" when results are stale,
            // and "Refresh" when they are current.
            actions.AddContent(15, _running ? "Comparing…" : comparison.ResultsAreStale ? "Run comparison" : "Refresh");
            actions.CloseElement();
            // Cancel exists only during a run. Its handler works with or without a job handle yet.
            if (_running)
            {
                actions.OpenElement(16, "button");
                actions.AddAttribute(17, "type", "button");
                actions.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddContent(19, "Cancel");
                actions.CloseElement();
            }
            actions.OpenElement(20, "button");
            actions.AddAttribute(21, "type", "button");
            actions.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousDifference));
            // Previous and Next are disabled only when the comparison has no difference rows at
            // all. Differences hidden by the filter still count.
            actions.AddAttribute(23, "disabled", !DifferenceRows.Any());
            actions.AddContent(24, "Previous");
            actions.CloseElement();
            actions.AddMarkupContent(25, "\r\n            ");
            actions.OpenElement(26, "button");
            actions.AddAttribute(27, "type", "button");
            actions.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextDifference));
            actions.AddAttribute(29, "disabled", !DifferenceRows.Any());
            actions.AddContent(30, "Next");
            actions.CloseElement();
            actions.AddMarkupContent(31, "\r\n            ");
            actions.OpenElement(32, "button");
            actions.AddAttribute(33, "type", "button");
            actions.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandDifferences));
            // Expand differences, Collapse matches and Export report all need at least one row.
            // Their handlers check for null state themselves.
            actions.AddAttribute(35, "disabled", comparison.Rows.Count == 0);
            actions.AddContent(36, "Expand differences");
            actions.CloseElement();
            actions.AddMarkupContent(37, "\r\n            ");
            actions.OpenElement(38, "button");
            actions.AddAttribute(39, "type", "button");
            actions.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CollapseMatches));
            actions.AddAttribute(41, "disabled", comparison.Rows.Count == 0);
            actions.AddContent(42, "Collapse matches");
            actions.CloseElement();
            actions.AddMarkupContent(43, "\r\n            ");
            actions.OpenElement(44, "button");
            actions.AddAttribute(45, "type", "button");
            actions.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportReportAsync));
            actions.AddAttribute(47, "disabled", comparison.Rows.Count == 0);
            actions.AddContent(48, "Export report");
            actions.CloseElement();
            actions.CloseElement();
        };

        // The toolbar buttons are projected into the "view-actions" section defined elsewhere in
        // the layout, not rendered inline.
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "view-actions");
        builder.AddAttribute(2, "ChildContent", viewActions);
        builder.CloseComponent();

        // The outer section takes the tab title as its accessible name. Its sequence numbers carry
        // on from 49, after the toolbar fragment's range.
        builder.OpenElement(49, "section");
        builder.AddAttribute(50, "class", "compare-workspace");
        builder.AddAttribute(51, "aria-label", tab.Title);

        builder.OpenElement(52, "header");
        builder.AddAttribute(53, "class", "compare-session-header");
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "compare-session-controls");

        builder.OpenElement(56, "label");
        builder.AddMarkupContent(57, "<span>Profile</span>\r\n                    ");
        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "compare-control-select");
        // The enum value becomes its name as a string, which matches the option values written
        // below. ProfileChanged parses that name back.
        builder.AddAttribute(60, "value", comparison.ProfileKind);
        builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ProfileChanged));
        // The profile cannot be changed through this control while a run is going. The Show filter
        // and search stay active during a run.
        builder.AddAttribute(62, "disabled", _running);
        foreach (var kind in Enum.GetValues<ComparisonProfileKind>())
        {
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", kind);
            builder.AddContent(65, ProfileLabel(kind));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n                ");

        builder.OpenElement(67, "label");
        builder.AddMarkupContent(68, "<span>Show</span>\r\n                    ");
        builder.OpenElement(69, "select");
        builder.AddAttribute(70, "class", "compare-control-select");
        builder.AddAttribute(71, "value", comparison.Filter);
        builder.AddAttribute(72, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, FilterChanged));
        // Options list every ComparisonViewFilter value. FilterLabel provides friendly text for
        // some of them and the enum name for the rest.
        foreach (var filter in Enum.GetValues<ComparisonViewFilter>())
        {
            builder.OpenElement(73, "option");
            builder.AddAttribute(74, "value", filter);
            builder.AddContent(75, FilterLabel(filter));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(76, "\r\n                ");

        builder.OpenElement(77, "input");
        builder.AddAttribute(78, "class", "compare-search-input");
        builder.AddAttribute(79, "type", "search");
        builder.AddAttribute(80, "value", comparison.SearchText);
        // Search updates on each input event, not on change, so each keystroke dispatches a store
        // command.
        builder.AddAttribute(81, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.AddAttribute(82, "aria-label", "Search comparison results");
        builder.AddAttribute(83, "placeholder", "Search comparison…");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\r\n                ");

        builder.OpenElement(85, "button");
        builder.AddAttribute(86, "type", "button");
        // Opens or closes the mappings panel. That panel renders after the results area, whichever
        // results state is showing.
        builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMappingEditor));
        builder.AddContent(88, "Path mappings");
        builder.CloseElement();
        builder.AddMarkupContent(89, "\r\n                ");

        builder.OpenElement(90, "label");
        builder.AddMarkupContent(91, "<span>Plan</span>\r\n                    ");
        builder.OpenElement(92, "select");
        builder.AddAttribute(93, "class", "compare-control-select");
        // Bound one way to the local _preset. PresetChanged writes it back without touching any
        // existing draft or preview.
        builder.AddAttribute(94, "value", _preset);
        builder.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PresetChanged));
        foreach (var preset in Enum.GetValues<ReconciliationPreset>())
        {
            builder.OpenElement(96, "option");
            builder.AddAttribute(97, "value", preset);
            builder.AddContent(98, PresetLabel(preset));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // With a draft, the header offers to review it and to add the selection to it. Without
        // one, it offers to build a new plan.
        if (comparison.DraftPlan is { } reviewPlan)
        {
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "type", "button");
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowPlan));
            builder.AddMarkupContent(102, "\r\n                        Review draft (");
            // "N0" formats the count with the current culture's group separator and no decimals.
            builder.AddContent(103, reviewPlan.Entries.Count.ToString("N0"));
            builder.AddMarkupContent(104, ")\r\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n                    ");
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "type", "button");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddSelectedToPlan));
            builder.AddAttribute(109, "disabled", SelectedDifferenceRows.Count == 0);
            builder.AddMarkupContent(110, "\r\n                        Add selected (");
            builder.AddContent(111, SelectedDifferenceRows.Count.ToString("N0"));
            builder.AddMarkupContent(112, ")\r\n                    ");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(113, "button");
            builder.AddAttribute(114, "type", "button");
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuildPlan));
            builder.AddAttribute(116, "disabled", !DifferenceRows.Any());
            // The label follows the same choice BuildPlan makes: selected differences if there are
            // any, otherwise every difference.
            builder.AddContent(117, SelectedDifferenceRows.Count > 0 ? "Build plan from selected" : "Build reconciliation plan");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(118, "\r\n            ");

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "compare-root-summary");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "title", comparison.Left.DisplayName);
        builder.AddMarkupContent(123, "<span>Left</span>");
        builder.OpenElement(124, "strong");
        builder.AddContent(125, comparison.Left.DisplayName);
        builder.CloseElement();
        builder.OpenElement(126, "small");
        // RootPath shows "Library root" when the pane's current path is blank.
        builder.AddContent(127, RootPath(comparison.Left));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(128, "\r\n                ");
        builder.AddMarkupContent(129, "<span class=\"compare-root-arrow\" aria-hidden=\"true\">↔</span>\r\n                ");
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "title", comparison.Right.DisplayName);
        builder.AddMarkupContent(132, "<span>Right</span>");
        builder.OpenElement(133, "strong");
        builder.AddContent(134, comparison.Right.DisplayName);
        builder.CloseElement();
        builder.OpenElement(135, "small");
        builder.AddContent(136, RootPath(comparison.Right));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The results area shows one state in priority order. An error replaces everything,
        // including the grid when earlier rows exist, until a new run clears _error.
        if (_error != null)
        {
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "compare-session-error");
            builder.AddAttribute(139, "role", "alert");
            builder.AddMarkupContent(140, "<strong>Comparison could not complete.</strong>\r\n                ");
            builder.OpenElement(141, "span");
            builder.AddContent(142, _error);
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n                ");
            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            builder.AddContent(147, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_running && comparison.Rows.Count == 0)
        {
            builder.OpenComponent<LoadingPlaceholder>(148);
            builder.AddComponentParameter(149, "Label", _progress?.Message ?? "Preparing comparison…");
            builder.CloseComponent();
        }
        else if (comparison.Rows.Count == 0)
        {
            // The empty state appears when no run is active and there are no rows. Its button
            // starts the same RunAsync as the toolbar.
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "compare-empty-state");
            builder.AddMarkupContent(152, "<span class=\"compare-empty-icon\" aria-hidden=\"true\">⇄</span>\r\n                ");
            builder.AddMarkupContent(153, "<h2>Ready to compare these locations</h2>\r\n                ");
            builder.AddMarkupContent(154, "<p>Run a progressive structure and quick-attribute comparison. No files are changed.</p>\r\n                ");
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "type", "button");
            builder.AddAttribute(157, "class", "primary");
            builder.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAsync));
            builder.AddContent(159, "Run comparison");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Row template called by Virtualize for each materialized row. It reads selection from
            // the captured comparison and expansion through State.
            RenderFragment<ComparisonRow> rowContent = row => cells =>
            {
                var selected = comparison.SelectedRowIds.Contains(row.RowId);
                cells.OpenElement(190, "div");
                cells.AddAttribute(191, "id", RowDomId(row.RowId));
                // For example, a selected ContentDifferent row gets "compare-grid-row
                // status-contentdifferent selected". An unselected row ends with a trailing space.
                cells.AddAttribute(192, "class", "compare-grid-row status-" + StatusClass(row.Status) + " " + (selected ? "selected" : ""));
                cells.AddAttribute(193, "role", "row");
                cells.AddAttribute(194, "aria-selected", selected.ToString().ToLowerInvariant());
                // aria-level is 1-based, so a Depth of 0 becomes level 1.
                cells.AddAttribute(195, "aria-level", row.Depth + 1);
                // Each lambda captures its own row, and SelectRowAsync reads the Shift, Ctrl and
                // Meta state from the click.
                cells.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, pointer => SelectRowAsync(row, pointer)));

                cells.OpenElement(197, "div");
                cells.AddAttribute(198, "role", "gridcell");
                cells.AddAttribute(199, "class", "compare-side-cell left");
                // Depth is passed to CSS as a custom property for the left cell, and the right
                // cell does the same.
                cells.AddAttribute(200, "style", $"--compare-depth:{row.Depth}");
                // The left cell owns the expander whenever the row is a folder. The right cell
                // shows one only for right-only folders, so each row has exactly one toggle.
                if (row.Left is { } left)
                {
                    // The toggle depends on the row's IsFolder, while the icon below follows the
                    // left item's own IsFolder.
                    if (row.IsFolder)
                    {
                        cells.OpenElement(201, "button");
                        cells.AddAttribute(202, "type", "button");
                        cells.AddAttribute(203, "class", "compare-expander");
                        cells.AddAttribute(204, "aria-label", (IsExpanded(row) ? "Collapse" : "Expand") + " " + row.DisplayName);
                        cells.AddAttribute(205, "aria-expanded", IsExpanded(row).ToString().ToLowerInvariant());
                        cells.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpandedAsync(row)));
                        // Stops the click reaching the row, so expanding or staging does not also
                        // change the selection.
                        cells.AddEventStopPropagationAttribute(207, "onclick", true);
                        cells.AddContent(208, IsExpanded(row) ? "▾" : "▸");
                        cells.CloseElement();
                    }
                    else
                    {
                        cells.AddMarkupContent(209, "<span class=\"compare-expander-spacer\"></span>");
                    }
                    cells.OpenComponent<Icons>(210);
                    cells.AddComponentParameter(211, "Name", left.IsFolder ? "folder" : "document");
                    cells.CloseComponent();
                    cells.AddMarkupContent(212, "\r\n                                    ");
                    cells.OpenElement(213, "span");
                    cells.AddAttribute(214, "class", "compare-item-name");
                    cells.AddAttribute(215, "title", left.RelativePath);
                    cells.AddContent(216, left.Name);
                    cells.CloseElement();
                    cells.AddMarkupContent(217, "\r\n                                    ");
                    cells.OpenElement(218, "span");
                    cells.AddAttribute(219, "class", "compare-item-meta");
                    cells.AddContent(220, ItemMeta(left));
                    cells.CloseElement();
                }
                else
                {
                    // A missing left item shows a placeholder with no expander. A right-only
                    // folder gets its toggle in the right cell instead.
                    cells.AddMarkupContent(221, "<span class=\"compare-placeholder\">No corresponding item</span>");
                }
                cells.CloseElement();
                cells.AddMarkupContent(222, "\r\n                            ");

                cells.OpenElement(223, "div");
                cells.AddAttribute(224, "role", "gridcell");
                cells.AddAttribute(225, "class", "compare-status-gutter");
                cells.OpenElement(226, "span");
                cells.AddAttribute(227, "class", "compare-status-icon");
                cells.AddAttribute(228, "aria-hidden", "true");
                cells.AddContent(229, StatusGlyph(row.Status));
                cells.CloseElement();
                cells.AddMarkupContent(230, "\r\n                                ");
                cells.OpenElement(231, "span");
                cells.AddAttribute(232, "class", "sr-only");
                cells.AddContent(233, StatusLabel(row.Status));
                cells.CloseElement();
                // Stage buttons appear only on difference rows. Each stops propagation, so staging
                // does not also change the selection.
                if (ComparisonStatusFilters.IsDifference(row.Status))
                {
                    cells.OpenElement(234, "div");
                    cells.AddAttribute(235, "class", "compare-row-actions");
                    cells.OpenElement(236, "button");
                    cells.AddAttribute(237, "type", "button");
                    // A direction is disabled when its source side is missing.
                    cells.AddAttribute(238, "disabled", row.Left == null);
                    cells.AddAttribute(239, "aria-label", "Stage " + row.DisplayName + " from left to right");
                    cells.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StageRowAsync(row, ReconciliationDirection.LeftToRight)));
                    cells.AddEventStopPropagationAttribute(241, "onclick", true);
                    cells.AddMarkupContent(242, "→");
                    cells.CloseElement();
                    cells.AddMarkupContent(243, "\r\n                                        ");
                    cells.OpenElement(244, "button");
                    cells.AddAttribute(245, "type", "button");
                    // Right-to-left staging needs an item on the right, just as left-to-right
                    // needs one on the left.
                    cells.AddAttribute(246, "disabled", row.Right == null);
                    cells.AddAttribute(247, "aria-label", "Stage " + row.DisplayName + " from right to left");
                    cells.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StageRowAsync(row, ReconciliationDirection.RightToLeft)));
                    cells.AddEventStopPropagationAttribute(249, "onclick", true);
                    cells.AddMarkupContent(250, "←");
                    cells.CloseElement();
                    cells.CloseElement();
                }
                cells.OpenElement(251, "span");
                cells.AddAttribute(252, "class", "compare-status-tooltip");
                cells.OpenElement(253, "strong");
                cells.AddContent(254, StatusLabel(row.Status));
                cells.CloseElement();
                cells.AddMarkupContent(255, "\r\n                                    ");
                cells.OpenElement(256, "span");
                // The tooltip shows the summary of the first comparison basis, or a fixed fallback
                // when the row has no bases.
                cells.AddContent(257, row.Bases.FirstOrDefault()?.Summary ?? "No comparison basis available.");
                cells.CloseElement();
                cells.CloseElement();
                cells.CloseElement();
                cells.AddMarkupContent(258, "\r\n                            ");

                cells.OpenElement(259, "div");
                cells.AddAttribute(260, "role", "gridcell");
                cells.AddAttribute(261, "class", "compare-side-cell right");
                cells.AddAttribute(262, "style", $"--compare-depth:{row.Depth}");
                if (row.Right is { } right)
                {
                    // Same toggle as in the left cell. It renders here only when there is no left
                    // item, which keeps one expander per folder row.
                    if (row.IsFolder && row.Left == null)
                    {
                        cells.OpenElement(263, "button");
                        cells.AddAttribute(264, "type", "button");
                        cells.AddAttribute(265, "class", "compare-expander");
                        cells.AddAttribute(266, "aria-label", (IsExpanded(row) ? "Collapse" : "Expand") + " " + row.DisplayName);
                        cells.AddAttribute(267, "aria-expanded", IsExpanded(row).ToString().ToLowerInvariant());
                        cells.AddAttribute(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleExpandedAsync(row)));
                        cells.AddEventStopPropagationAttribute(269, "onclick", true);
                        cells.AddContent(270, IsExpanded(row) ? "▾" : "▸");
                        cells.CloseElement();
                    }
                    else
                    {
                        cells.AddMarkupContent(271, "<span class=\"compare-expander-spacer\"></span>");
                    }
                    cells.OpenComponent<Icons>(272);
                    cells.AddComponentParameter(273, "Name", right.IsFolder ? "folder" : "document");
                    cells.CloseComponent();
                    cells.AddMarkupContent(274, "\r\n                                    ");
                    cells.OpenElement(275, "span");
                    cells.AddAttribute(276, "class", "compare-item-name");
                    cells.AddAttribute(277, "title", right.RelativePath);
                    cells.AddContent(278, right.Name);
                    cells.CloseElement();
                    cells.AddMarkupContent(279, "\r\n                                    ");
                    cells.OpenElement(280, "span");
                    cells.AddAttribute(281, "class", "compare-item-meta");
                    cells.AddContent(282, ItemMeta(right));
                    cells.CloseElement();
                }
                else
                {
                    cells.AddMarkupContent(283, "<span class=\"compare-placeholder\">No corresponding item</span>");
                }
                cells.CloseElement();
                cells.CloseElement();
            };

            // Virtualize placeholders render as empty, aria-hidden rows that share the grid row
            // class.
            RenderFragment<PlaceholderContext> rowPlaceholder = _ => placeholder =>
                placeholder.AddMarkupContent(285, "<div class=\"compare-grid-row compare-grid-placeholder\" aria-hidden=\"true\"></div>");

            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "compare-treegrid");
            builder.AddAttribute(162, "role", "treegrid");
            builder.AddAttribute(163, "aria-label", "Hierarchical comparison results");
            builder.AddAttribute(164, "aria-multiselectable", "true");
            // Points assistive technology at the first selected row's element id. The attribute is
            // null when nothing is selected.
            builder.AddAttribute(165, "aria-activedescendant", ActiveRowDomId);
            // tabindex 0 makes the grid container focusable, so it receives the keydown events
            // handled below.
            builder.AddAttribute(166, "tabindex", "0");
            // The data-prevent-keys value that follows is built from the selected row, or the
            // first visible row if none is selected, which is the same fallback HandleKeyDownAsync
            // uses. A file row gives "ArrowDown|ArrowUp|Home|End", and a folder row adds
            // "|ArrowRight|ArrowLeft|Enter". With no visible rows the value is null, so the
            // attribute is left out.
            builder.AddAttribute(167, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
            // The keys HandleKeyDownAsync takes (Right, Left and Enter only on a folder row): app.js
            // prevents their browser default as each is pressed, while other keys pass through.
            builder.AddAttribute(168, "data-prevent-keys", VisibleRows is { Count: > 0 } keyRows
                ? "ArrowDown|ArrowUp|Home|End" + ((keyRows.FirstOrDefault(row => row.RowId == State?.SelectedRowIds.FirstOrDefault()) ?? keyRows[0]).IsFolder ? "|ArrowRight|ArrowLeft|Enter" : "")
                : null);
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "compare-grid-body explorer-scroll-surface");
            builder.OpenElement(171, "div");
            builder.AddAttribute(172, "class", "compare-grid-header");
            builder.AddAttribute(173, "role", "row");
            builder.OpenElement(174, "div");
            builder.AddAttribute(175, "role", "columnheader");
            builder.AddMarkupContent(176, "Left — ");
            builder.AddContent(177, comparison.Left.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n                        ");
            // Three column headers match the three cells each row renders: left side, status
            // gutter and right side.
            builder.AddMarkupContent(179, "<div role=\"columnheader\" class=\"compare-gutter-header\">Compare</div>\r\n                        ");
            builder.OpenElement(180, "div");
            builder.AddAttribute(181, "role", "columnheader");
            builder.AddMarkupContent(182, "Right — ");
            builder.AddContent(183, comparison.Right.DisplayName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, "\r\n                    ");
            builder.OpenComponent<Virtualize<ComparisonRow>>(185);
            // VirtualRows gives Virtualize the VisibleRows result, recomputed for this render.
            builder.AddComponentParameter(186, "Items", VirtualRows);
            // 34 must match the CSS row height. Otherwise virtualization spacing and scroll
            // position drift.
            builder.AddComponentParameter(187, "ItemSize", 34f);
            // Renders 8 rows beyond each edge of the viewport, so short scrolls do not show empty
            // gaps before rows render.
            builder.AddComponentParameter(188, "OverscanCount", 8);
            // Sequence 284 is used for Placeholder, outside the rowContent range of 190 to 283, so
            // sequence numbers stay unique.
            builder.AddAttribute(189, "ItemContent", rowContent);
            builder.AddAttribute(284, "Placeholder", rowPlaceholder);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The mappings panel renders after the results area, whether that area shows the error,
        // the loading placeholder, the empty state or the grid.
        if (_showMappings)
        {
            builder.OpenElement(286, "aside");
            builder.AddAttribute(287, "class", "compare-editor-panel");
            builder.AddAttribute(288, "aria-label", "Path mappings");
            builder.OpenElement(289, "header");
            builder.AddMarkupContent(290, "<h2>Path mappings</h2>");
            builder.OpenElement(291, "button");
            builder.AddAttribute(292, "type", "button");
            builder.AddAttribute(293, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMappingEditor));
            builder.AddAttribute(294, "aria-label", "Close");
            builder.AddMarkupContent(295, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(296, "\r\n                ");
            builder.AddMarkupContent(297, "<p>Align structurally equivalent folders whose root paths differ.</p>");
            // Mappings are removed by position, so each button captures the index at render time.
            foreach (var (mapping, index) in comparison.PathMappings.Select((item, index) => (item, index)))
            {
                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "class", "compare-mapping-row");
                builder.OpenElement(300, "code");
                builder.AddContent(301, mapping.LeftPrefix);
                builder.CloseElement();
                builder.AddMarkupContent(302, "<span>↔</span>");
                builder.OpenElement(303, "code");
                builder.AddContent(304, mapping.RightPrefix);
                builder.CloseElement();
                builder.AddMarkupContent(305, "\r\n                        ");
                builder.OpenElement(306, "button");
                builder.AddAttribute(307, "type", "button");
                // Each Remove button captures its own index from this enumeration. RemoveMapping
                // checks it again before removing.
                builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMapping(index)));
                builder.AddContent(309, "Remove");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "compare-mapping-new");
            builder.OpenElement(312, "input");
            builder.AddAttribute(313, "placeholder", "Left path");
            // These inputs bind on change, not on input, so CanAddMapping sees new text only after
            // the field fires change when it loses focus or Enter is pressed.
            builder.AddAttribute(314, "value", BindConverter.FormatValue(_newLeftMapping));
            builder.AddAttribute(315, "onchange", EventCallback.Factory.CreateBinder(this, value => _newLeftMapping = value, _newLeftMapping));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(316, "\r\n                    ");
            builder.OpenElement(317, "input");
            builder.AddAttribute(318, "placeholder", "Right path");
            builder.AddAttribute(319, "value", BindConverter.FormatValue(_newRightMapping));
            builder.AddAttribute(320, "onchange", EventCallback.Factory.CreateBinder(this, value => _newRightMapping = value, _newRightMapping));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(321, "\r\n                    ");
            builder.OpenElement(322, "button");
            builder.AddAttribute(323, "type", "button");
            builder.AddAttribute(324, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMapping));
            // Disabled until both fields hold non-blank text, which is the same check AddMapping
            // makes.
            builder.AddAttribute(325, "disabled", !CanAddMapping);
            builder.AddContent(326, "Add mapping");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(327, "\r\n                ");
            builder.AddMarkupContent(328, "<p class=\"workspace-panel-note\">Changing mappings marks results and any draft plan stale.</p>");
            builder.CloseElement();
        }

        // The panel shows only while a draft exists and it has been opened. Clearing the draft
        // hides it even if the flag were left set.
        if (comparison.DraftPlan is { } plan && _showPlanPanel)
        {
            // Sequence numbers 329 to 445 belong to the plan panel. The draft is bound as plan for
            // everything inside.
            builder.OpenElement(329, "aside");
            builder.AddAttribute(330, "class", "compare-plan-panel");
            builder.AddAttribute(331, "aria-label", "Reconciliation plan");
            builder.OpenElement(332, "header");
            builder.OpenElement(333, "div");
            builder.AddMarkupContent(334, "<span>Draft plan</span>");
            builder.OpenElement(335, "h2");
            builder.AddContent(336, plan.Entries.Count.ToString("N0"));
            builder.AddContent(337, " proposed actions");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(338, "\r\n                    ");
            builder.OpenElement(339, "button");
            builder.AddAttribute(340, "type", "button");
            builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HidePlan));
            builder.AddAttribute(342, "aria-label", "Close");
            builder.AddMarkupContent(343, "×");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(344, "\r\n                ");

            builder.OpenElement(345, "div");
            builder.AddAttribute(346, "class", "compare-plan-summary");
            builder.OpenElement(347, "span");
            builder.AddContent(348, FileSizeFormatter.FormatAllowZero(plan.EstimatedBytes));
            builder.AddContent(349, " estimated transfer");
            builder.CloseElement();
            builder.AddMarkupContent(350, "\r\n                    ");
            builder.OpenElement(351, "span");
            // Counts only entries with High risk. Other risk levels are not summarized here.
            builder.AddContent(352, plan.Entries.Count(entry => entry.Risk == ReconciliationRisk.High));
            builder.AddContent(353, " high risk");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(354, "\r\n                ");

            builder.OpenElement(355, "div");
            builder.AddAttribute(356, "class", "compare-plan-list");
            // When there are no entries, the message renders and the loop below adds nothing.
            if (plan.Entries.Count == 0)
            {
                builder.AddMarkupContent(357, "<div class=\"compare-plan-empty\">\r\n                            No actions are currently scoped. Close this panel, select differences, and add them to the draft.\r\n                        </div>");
            }
            foreach (var entry in plan.Entries)
            {
                builder.OpenElement(358, "div");
                // The risk name is lowercased into a class, so High becomes "risk-high".
                builder.AddAttribute(359, "class", "compare-plan-entry risk-" + entry.Risk.ToString().ToLowerInvariant());
                builder.OpenElement(360, "span");
                builder.AddAttribute(361, "class", "compare-plan-action");
                builder.AddContent(362, entry.Action);
                builder.CloseElement();
                builder.AddMarkupContent(363, "\r\n                            ");
                builder.OpenElement(364, "strong");
                // Shows the source item's relative path, or the target's path when there is no
                // source.
                builder.AddContent(365, entry.Source?.RelativePath ?? entry.Target?.RelativePath);
                builder.CloseElement();
                builder.AddMarkupContent(366, "\r\n                            ");
                builder.OpenElement(367, "span");
                builder.AddContent(368, entry.Direction);
                builder.CloseElement();
                builder.AddMarkupContent(369, "\r\n                            ");
                RenderFragment removeLabel = label => label.AddMarkupContent(377, "\r\n                                Remove\r\n                            ");
                builder.OpenComponent<Button>(370);
                builder.AddComponentParameter(371, "Variant", Button.ButtonVariant.Ghost);
                builder.AddComponentParameter(372, "Size", Button.ButtonSize.Tiny);
                builder.AddComponentParameter(373, "Class", "compare-plan-remove");
                builder.AddComponentParameter(374, "Title", "Remove this action from the draft");
                // Removal goes by EntryId, captured for each entry, not by position in the list.
                builder.AddComponentParameter(375, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePlanEntry(entry.EntryId)));
                builder.AddAttribute(376, "ChildContent", removeLabel);
                builder.CloseComponent();
                builder.AddMarkupContent(378, "\r\n                            ");
                builder.OpenElement(379, "small");
                builder.AddContent(380, entry.Reason);
                builder.CloseElement();
                // The validation line appears only when there is message text. Its class comes
                // from the state, so Stale gives "state-stale".
                if (!string.IsNullOrWhiteSpace(entry.ValidationMessage))
                {
                    builder.OpenElement(381, "small");
                    builder.AddAttribute(382, "class", "compare-plan-validation state-" + entry.ValidationState.ToString().ToLowerInvariant());
                    builder.AddContent(383, entry.ValidationMessage);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The preflight summary appears only after Continue has produced a preview for the
            // current draft.
            if (_executionPreview is { } preview)
            {
                builder.OpenElement(384, "div");
                builder.AddAttribute(385, "class", "compare-execution-preview");
                builder.AddMarkupContent(386, "<strong>Execution preflight</strong>\r\n                        ");
                builder.OpenElement(387, "span");
                builder.AddContent(388, preview.TopLevelTransferCount.ToString("N0"));
                builder.AddMarkupContent(389, " top-level transfer(s)\r\n                            across ");
                builder.AddContent(390, preview.TransferPlans.Count.ToString("N0"));
                builder.AddMarkupContent(391, " Jobs operation(s)\r\n                        ");
                builder.CloseElement();
                builder.AddMarkupContent(392, "\r\n                        ");
                builder.OpenElement(393, "span");
                builder.AddContent(394, FileSizeFormatter.FormatAllowZero(preview.EstimatedBytes));
                builder.AddContent(395, " estimated transfer");
                builder.CloseElement();
                foreach (var warning in preview.Warnings)
                {
                    builder.OpenElement(396, "small");
                    builder.AddContent(397, warning);
                    builder.CloseElement();
                }
                // The confirmation checkbox appears only when the preview asks for it. Ticking it
                // is what makes CanRunPreparedPlan true in that case.
                if (preview.RequiresConfirmation)
                {
                    builder.OpenElement(398, "label");
                    builder.OpenElement(399, "input");
                    builder.AddAttribute(400, "type", "checkbox");
                    builder.AddAttribute(401, "checked", BindConverter.FormatValue(_executionConfirmed));
                    // The binder writes _executionConfirmed, and the next render re-evaluates the
                    // Run button's disabled state.
                    builder.AddAttribute(402, "onchange", EventCallback.Factory.CreateBinder(this, value => _executionConfirmed = value, _executionConfirmed));
                    builder.SetUpdatesAttributeName("checked");
                    builder.CloseElement();
                    builder.AddMarkupContent(403, "\r\n                                ");
                    builder.AddMarkupContent(404, "<span>I understand that replacement actions can overwrite destination content.</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(_executionError))
            {
                builder.OpenElement(405, "div");
                builder.AddAttribute(406, "class", "compare-execution-error");
                builder.AddAttribute(407, "role", "alert");
                builder.AddContent(408, _executionError);
                builder.CloseElement();
            }

            builder.OpenElement(409, "footer");
            RenderFragment keepEditingLabel = label => label.AddMarkupContent(416, "\r\n                        Keep editing\r\n                    ");
            builder.OpenComponent<Button>(410);
            builder.AddComponentParameter(411, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(412, "Size", Button.ButtonSize.Large);
            // Keep editing and Clear draft are both disabled while preflight or queuing is
            // awaited.
            builder.AddComponentParameter(413, "Disabled", _executionBusy);
            builder.AddComponentParameter(414, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HidePlan));
            builder.AddAttribute(415, "ChildContent", keepEditingLabel);
            builder.CloseComponent();
            builder.AddMarkupContent(417, "\r\n                    ");
            RenderFragment clearLabel = label => label.AddMarkupContent(424, "\r\n                        Clear draft\r\n                    ");
            builder.OpenComponent<Button>(418);
            builder.AddComponentParameter(419, "Variant", Button.ButtonVariant.Danger);
            builder.AddComponentParameter(420, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(421, "Disabled", _executionBusy);
            builder.AddComponentParameter(422, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPlan));
            builder.AddAttribute(423, "ChildContent", clearLabel);
            builder.CloseComponent();
            // The footer is a three-stage flow: Validate while any entry needs it, then Continue
            // to run preflight, then Run plan once a preview exists.
            if (PlanNeedsValidation(plan))
            {
                RenderFragment validateLabel = label => label.AddMarkupContent(431, "\r\n                            Validate plan\r\n                        ");
                builder.OpenComponent<Button>(425);
                builder.AddComponentParameter(426, "Variant", Button.ButtonVariant.Primary);
                builder.AddComponentParameter(427, "Size", Button.ButtonSize.Large);
                // Disabled while busy or when the draft is empty. This is what keeps an empty
                // draft from moving on.
                builder.AddComponentParameter(428, "Disabled", _executionBusy || plan.Entries.Count == 0);
                builder.AddComponentParameter(429, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ValidatePlan));
                builder.AddAttribute(430, "ChildContent", validateLabel);
                builder.CloseComponent();
            }
            else if (_executionPreview == null)
            {
                // The label reads _executionBusy when the button's child content renders, so it
                // shows "Preparing…" during preflight.
                RenderFragment continueLabel = label => label.AddContent(438, _executionBusy ? "Preparing…" : "Continue");
                builder.OpenComponent<Button>(432);
                builder.AddComponentParameter(433, "Variant", Button.ButtonVariant.Primary);
                builder.AddComponentParameter(434, "Size", Button.ButtonSize.Large);
                builder.AddComponentParameter(435, "Disabled", _executionBusy);
                builder.AddComponentParameter(436, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrepareExecutionAsync));
                builder.AddAttribute(437, "ChildContent", continueLabel);
                builder.CloseComponent();
            }
            else
            {
                RenderFragment runLabel = label => label.AddContent(445, _executionBusy ? "Queuing…" : "Run plan");
                builder.OpenComponent<Button>(439);
                builder.AddComponentParameter(440, "Variant", Button.ButtonVariant.Primary);
                builder.AddComponentParameter(441, "Size", Button.ButtonSize.Large);
                // Run stays disabled while busy or when CanRunPreparedPlan is false, for example
                // before the checkbox is ticked.
                builder.AddComponentParameter(442, "Disabled", _executionBusy || !CanRunPreparedPlan);
                builder.AddComponentParameter(443, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunPlanAsync));
                builder.AddAttribute(444, "ChildContent", runLabel);
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Paired with the unsubscribe in Dispose. Without it, the store would keep calling into a
    /// disposed component.
    /// </summary>
    protected override void OnInitialized() => Workspace.OnChange += Changed;

    /// <summary>
    /// Store notifications go through the coalescer rather than calling StateHasChanged directly,
    /// and are dropped after disposal.
    /// </summary>
    private void Changed()
    {
        if (!_disposed) _render.Notify();
    }

    private async Task RunAsync()
    {
        // A run needs an active tab, comparison state and a location on both sides. Otherwise, or
        // if a run is already going, the click does nothing.
        var tab = Workspace.ActiveTab;
        var state = State;
        if (_running || tab is null || state is null || !state.Left.HasLocation || !state.Right.HasLocation)
        {
            return;
        }

        // Set before the first await, so a second click that arrives during this run returns at
        // the guard above.
        _running = true;
        // _job is cleared so Cancel cannot target a job from the previous run.
        _job = null;
        // Disposing the previous source is safe here because the _running guard means no earlier
        // run is still using it.
        _runCancellation?.Dispose();
        var runCancellation = new CancellationTokenSource();
        _runCancellation = runCancellation;
        _error = null;
        // A starting progress value, so the placeholder shows "Resolving roots…" before the
        // dispatcher reports anything.
        _progress = new ComparisonProgress(ComparisonRunStage.ResolvingRoots, 0, 0, 0, "Resolving roots…");
        // Renders now, before the awaits, so the Cancel button and the disabled controls appear
        // right away.
        StateHasChanged();

        try
        {
            // Resolved from the kind stored in state, so the profile shown in the select is the
            // one the request uses.
            var profile = ResolveProfile(state.ProfileKind);
            // Progress<T> posts to the context captured here, so updates arrive on the renderer's
            // context. They go through the coalescer so that bursts collapse into fewer renders.
            var progress = new Progress<ComparisonProgress>(update =>
            {
                _progress = update;
                if (!_disposed)
                {
                    _render.Notify();
                }
            });

            // Tab, session and criteria revision are captured before awaiting. This lets the store
            // reject or place results from a run that finished after the user switched tabs,
            // sessions or criteria.
            var originatingTabId = tab.TabId;
            var originatingSessionId = state.SessionId;
            var originatingCriteriaRevision = state.CriteriaRevision;
            // Unchanged-window reuse is requested only when the current results are fresh and a
            // run has completed before. Stale or first runs always enumerate fully.
            var allowUnchanged = !state.ResultsAreStale && state.LastCompletedUtc is not null;
            var job = await Comparisons.QueueAsync(
                new ComparisonRequest(ToRoot(state.Left), ToRoot(state.Right), profile, state.PathMappings, state.Exclusions,
                    AllowUnchangedWindowReuse: allowUnchanged),
                progress,
                runCancellation.Token);
            // _job is set only once queuing returns. Until then Cancel falls back to the token
            // source, and afterwards it cancels through the job handle.
            _job = job;
            // Cancelling through the job handle or the token is expected to end here with
            // OperationCanceledException, which the catch below treats as a silent stop.
            var result = await job.Completion;
            // The store gets the captured tab, session and revision along with the result, not the
            // current ones.
            await Workspace.ExecuteAsync(new SetWorkspaceComparisonResults(
                originatingTabId, originatingSessionId, result, originatingCriteriaRevision));
            // A draft validated against the previous results is validated again against these.
            if (Workspace.ActiveTab?.TabId == originatingTabId && State?.DraftPlan is { } draft)
            {
                ResetExecutionPreview();
                await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(
                    draft with { Entries = draft.Entries.Select(ResetValidation).ToArray() }));
            }
        }
        catch (OperationCanceledException)
        {
            // Existing results intentionally remain visible.
        }
        catch (Exception ex)
        {
            // The failure is logged with the session id, and the user sees a fixed message in
            // place of the exception text.
            Log.Warning(ex, "Comparison session {SessionId} failed", state.SessionId);
            _error = "One or both locations could not be fully enumerated. Existing results were retained.";
        }
        finally
        {
            // Only the run that still owns _runCancellation may clear and dispose it. If a newer
            // run has replaced the source, disposing here would break that newer run's
            // cancellation.
            if (ReferenceEquals(_runCancellation, runCancellation))
            {
                _runCancellation = null;
                runCancellation.Dispose();
            }
            // Cleared on every path, including cancellation and failure, so the Run button becomes
            // available again.
            _running = false;
            // A final render shows the cleared progress and any error, unless the component has
            // been disposed.
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// A queued job is cancelled through its handle. Before the job exists, cancelling the
    /// CancellationTokenSource aborts QueueAsync itself.
    /// </summary>
    private async Task Cancel()
    {
        // When a handle exists, only the job is cancelled and the token source is left alone,
        // since QueueAsync has already returned.
        if (_job is not null)
        {
            await _job.CancelAsync();
            return;
        }
        // Before a handle exists, cancelling the token is the only way to stop the queuing call.
        _runCancellation?.Cancel();
    }

    private async Task ProfileChanged(ChangeEventArgs args)
    {
        // A value that does not parse leaves the profile unchanged. Parsing is by enum name,
        // matching the option values.
        if (!Enum.TryParse(args.Value?.ToString(), out ComparisonProfileKind kind))
        {
            return;
        }

        // The profile is changed in the store. Any later effect on results comes from there.
        await Workspace.ExecuteAsync(new SetWorkspaceComparisonProfile(kind));
    }

    /// <summary>
    /// Like ProfileChanged, a value that does not parse results in no command.
    /// </summary>
    private Task FilterChanged(ChangeEventArgs args) =>
        Enum.TryParse(args.Value?.ToString(), out ComparisonViewFilter filter)
            ? Workspace.ExecuteAsync(new SetWorkspaceComparisonFilter(filter))
            : Task.CompletedTask;

    private void PresetChanged(ChangeEventArgs args)
    {
        // Only the local preset changes. An existing draft and its preview are not rebuilt until
        // the next build or add.
        if (Enum.TryParse(args.Value?.ToString(), out ReconciliationPreset preset))
        {
            _preset = preset;
        }
    }

    /// <summary>
    /// A null event value is passed on as a null search, which MatchesSearch treats as no search.
    /// </summary>
    private Task SearchChanged(ChangeEventArgs args) =>
        Workspace.ExecuteAsync(new SetWorkspaceComparisonSearch(args.Value?.ToString()));

    /// <summary>
    /// Shift-click selects the visible range between the anchor and this row and leaves the anchor
    /// unchanged. Ctrl or Meta toggles one row. A plain click selects just the row. Both Ctrl and
    /// plain clicks move the anchor here.
    /// </summary>
    private Task SelectRowAsync(ComparisonRow row, MouseEventArgs pointer)
    {
        var state = State;
        if (state == null)
        {
            return Task.CompletedTask;
        }

        // A new ordinal set is built from the current selection and then edited. The store
        // receives this set, not the original collection.
        var selected = new HashSet<string>(state.SelectedRowIds, StringComparer.Ordinal);
        if (pointer.ShiftKey && _selectionAnchor is not null)
        {
            // Ranges are measured in the visible list, so rows hidden by collapse or the filter
            // between the two ends are not selected.
            var visibleRows = VisibleRows;
            var rows = visibleRows.ToList();
            var start = rows.FindIndex(candidate => candidate.RowId == _selectionAnchor);
            var end = rows.FindIndex(candidate => candidate.RowId == row.RowId);
            // If the anchor has been filtered or collapsed out of view, Shift-click leaves the
            // selection unchanged.
            if (start >= 0 && end >= 0)
            {
                selected.Clear();
                // For example, anchor at index 5 and click at index 2 gives Skip(2).Take(4), which
                // selects indices 2 through 5 inclusive.
                foreach (var included in visibleRows.Skip(Math.Min(start, end)).Take(Math.Abs(end - start) + 1))
                {
                    selected.Add(included.RowId);
                }
            }
        }
        else if (pointer.CtrlKey || pointer.MetaKey)
        {
            // Remove returns false when the row was not selected, and in that case it is added,
            // which toggles the row.
            if (!selected.Remove(row.RowId))
            {
                selected.Add(row.RowId);
            }
            _selectionAnchor = row.RowId;
        }
        else
        {
            // A plain click replaces the whole selection with this single row.
            selected.Clear();
            selected.Add(row.RowId);
            _selectionAnchor = row.RowId;
        }

        // Every branch dispatches the set, including a Shift-click with no usable anchor, which
        // sends the selection unchanged.
        return Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection(selected));
    }

    /// <summary>
    /// Keyboard navigation works from the first selected id in the visible list. When nothing is
    /// selected, or the selected row is hidden, the index falls back to 0. Multi-selection
    /// collapses to one row on Up, Down, Home or End.
    /// </summary>
    private async Task HandleKeyDownAsync(KeyboardEventArgs args)
    {
        var visible = VisibleRows;
        if (visible.Count == 0)
        {
            return;
        }

        var selectedId = State?.SelectedRowIds.FirstOrDefault();
        // A hidden or missing selection gives FindIndex -1, which is raised to 0. ArrowDown then
        // selects index 1, not 0.
        var index = Math.Max(0, visible.ToList().FindIndex(row => row.RowId == selectedId));
        switch (args.Key)
        {
            case "ArrowDown":
                // Clamped at the last row, so ArrowDown on the final row selects it again.
                index = Math.Min(visible.Count - 1, index + 1);
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection([visible[index].RowId]));
                break;
            case "ArrowUp":
                // Clamped at 0, so ArrowUp on the first row selects it again.
                index = Math.Max(0, index - 1);
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection([visible[index].RowId]));
                break;
            case "Home":
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection([visible[0].RowId]));
                break;
            case "End":
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection([visible[^1].RowId]));
                break;
            // Right and Left expand or collapse folders only. For files these keys match no case
            // and are not intercepted.
            case "ArrowRight" when visible[index].IsFolder:
                // ArrowRight only expands and ArrowLeft only collapses, so pressing either again
                // does nothing further.
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonExpansion(visible[index].RowId, true));
                break;
            case "ArrowLeft" when visible[index].IsFolder:
                await Workspace.ExecuteAsync(new SetWorkspaceComparisonExpansion(visible[index].RowId, false));
                break;
            case "Enter" when visible[index].IsFolder:
                // Enter toggles the folder, using the same path as a click on its expander.
                await ToggleExpandedAsync(visible[index]);
                break;
        }
    }

    /// <summary>
    /// Element ids keep only letters and digits, and every other character becomes '-'. For
    /// example, "a/b c" becomes "comparison-row-a-b-c". Different row ids can therefore map to the
    /// same DOM id.
    /// </summary>
    private static string RowDomId(string rowId)
    {
        // char.IsLetterOrDigit follows Unicode, so non-Latin letters and digits are kept as they
        // are.
        var safe = new string(rowId.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        return $"comparison-row-{safe}";
    }

    /// <summary>
    /// The new state is the opposite of the current one as read from State when the handler runs.
    /// </summary>
    private Task ToggleExpandedAsync(ComparisonRow row) =>
        Workspace.ExecuteAsync(new SetWorkspaceComparisonExpansion(row.RowId, !IsExpanded(row)));

    /// <summary>
    /// Comparing to true makes a null State count as collapsed.
    /// </summary>
    private bool IsExpanded(ComparisonRow row) => State?.ExpandedRowIds.Contains(row.RowId) == true;

    private Task ExpandDifferences()
    {
        var state = State;
        if (state == null)
        {
            return Task.CompletedTask;
        }

        // Adds every differing folder to the existing expansions. Matching folders that were
        // already expanded stay expanded.
        var expanded = state.ExpandedRowIds.Concat(
            state.Rows.Where(row => row.IsFolder && ComparisonStatusFilters.IsDifference(row.Status)).Select(row => row.RowId))
            .ToHashSet(StringComparer.Ordinal);
        // The command replaces the whole expansion set, so the union is computed here first.
        return Workspace.ExecuteAsync(new SetWorkspaceComparisonExpansions(expanded));
    }

    private Task CollapseMatches()
    {
        var state = State;
        if (state == null)
        {
            return Task.CompletedTask;
        }

        // Removes expansion only from non-difference rows. Expanded differing folders remain open.
        var matching = state.Rows.Where(row => !ComparisonStatusFilters.IsDifference(row.Status)).Select(row => row.RowId).ToHashSet(StringComparer.Ordinal);
        // Ids of expanded difference rows, and ids that belong to no current row, are kept.
        var expanded = state.ExpandedRowIds.Where(id => !matching.Contains(id)).ToArray();
        return Workspace.ExecuteAsync(new SetWorkspaceComparisonExpansions(expanded));
    }

    /// <summary>
    /// Next and Previous share MoveDifference, which wraps around at both ends.
    /// </summary>
    private void NextDifference() => MoveDifference(1);
    private void PreviousDifference() => MoveDifference(-1);

    private void MoveDifference(int delta)
    {
        var differences = DifferenceRows;
        if (differences.Count == 0)
        {
            return;
        }

        // The index wraps both ways. With 3 differences, starting at -1, Next gives 0, and
        // Previous from 0 gives (0 - 1 + 3) % 3 = 2. The index is not reset when the rows change,
        // so it can refer to a different row after a rerun.
        _differenceIndex = (_differenceIndex + delta + differences.Count) % differences.Count;
        // The result is discarded because the handler is synchronous. Store changes rerender
        // through OnChange.
        _ = Workspace.ExecuteAsync(new SetWorkspaceComparisonSelection([differences[_differenceIndex].RowId]));
    }

    private void ToggleMappingEditor()
    {
        // Only toggles the panel. Typed mapping text is kept while the panel is closed.
        _showMappings = !_showMappings;
    }

    /// <summary>
    /// Shared by the Add button's disabled state and the guard in AddMapping.
    /// </summary>
    private bool CanAddMapping =>
        !string.IsNullOrWhiteSpace(_newLeftMapping) && !string.IsNullOrWhiteSpace(_newRightMapping);

    private async Task AddMapping()
    {
        var state = State;
        // The guard is checked again here because the Add button's disabled state reflects the
        // last render.
        if (state == null || !CanAddMapping)
        {
            return;
        }

        // Path mappings are mutated directly on the state list, so the change is visible at once.
        // Marking stale through the store is what notifies listeners and invalidates results and
        // the draft.
        state.PathMappings.Add(new ComparisonPathMapping(_newLeftMapping.Trim(), _newRightMapping.Trim()));
        // The inputs are cleared after the trimmed values have been added, so the next mapping
        // starts from empty fields.
        _newLeftMapping = "";
        _newRightMapping = "";
        await Workspace.ExecuteAsync(new MarkWorkspaceComparisonStale());
    }

    /// <summary>
    /// The index comes from the rendered list. The bounds check guards against the list having
    /// shrunk since it was rendered.
    /// </summary>
    private async Task RemoveMapping(int index)
    {
        var state = State;
        if (state == null || index < 0 || index >= state.PathMappings.Count)
        {
            return;
        }

        // RemoveAt shifts later mappings down, and the next render captures fresh indexes for the
        // buttons.
        state.PathMappings.RemoveAt(index);
        // Like adding, removing marks results stale through the store, which is what notifies
        // listeners.
        await Workspace.ExecuteAsync(new MarkWorkspaceComparisonStale());
    }

    private async Task BuildPlan()
    {
        var state = State;
        if (state == null)
        {
            return;
        }

        // When the selection includes differences, only those selected difference rows are used.
        // Otherwise every difference row is used, matching the button label.
        var selectedDifferences = SelectedDifferenceRows;
        // Even one selected difference limits the plan to the selection. Unselected differences
        // are left out.
        var source = selectedDifferences.Count > 0 ? selectedDifferences : DifferenceRows;
        // The revision is computed as PlanRevision + 1 so the new plan always supersedes whatever
        // revision the store holds. This applies even when no draft exists.
        var plan = Planner.Build(state.SessionId, source, _preset, state.PlanRevision + 1);
        // A plan built under a different direction and/or action set
        // describes a different operation; showing a stale preview would
        // let the operator run the wrong thing.
        ResetExecutionPreview();
        // The panel opens automatically, so a newly built plan is shown for review right away.
        _showPlanPanel = true;
        // The new plan replaces any existing draft completely rather than merging with it.
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(plan));
    }

    private async Task AddSelectedToPlan()
    {
        var state = State;
        var existing = state?.DraftPlan;
        // Adding needs an existing draft and at least one selected difference. BuildPlan covers
        // the case with no draft.
        if (existing is null || SelectedDifferenceRows.Count == 0)
        {
            return;
        }

        // The additions are built with the header preset, like BuildPlan. Only their entries are
        // used, and the revision comes from the merge below.
        var additions = Planner.Build(
            state!.SessionId,
            SelectedDifferenceRows,
            _preset,
            existing.Revision + 1);
        // Entries are keyed by RowId, so re-adding a row replaces its earlier action rather than
        // duplicating it. For example, a draft with rows A and B plus additions for B and C gives
        // A, B from the new build, and C.
        var replacedRowIds = additions.Entries.Select(entry => entry.RowId).ToHashSet(StringComparer.Ordinal);
        // Every entry is reset to NotValidated, including ones that were not replaced, so the
        // whole draft must be validated again.
        var entries = existing.Entries
            .Where(entry => !replacedRowIds.Contains(entry.RowId))
            .Concat(additions.Entries)
            .Select(entry => entry with
            {
                ValidationState = ReconciliationValidationState.NotValidated,
                ValidationMessage = null
            })
            .ToArray();
        // A merged draft bumps Revision and CreatedAtUtc so the store and any consumer can tell it
        // apart from the prior draft.
        var merged = existing with
        {
            Revision = existing.Revision + 1,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Entries = entries
        };
        // The preview belonged to the previous draft, so it and its confirmation are dropped
        // before the merged draft is stored.
        ResetExecutionPreview();
        _showPlanPanel = true;
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(merged));
    }

    private async Task StageRowAsync(ComparisonRow row, ReconciliationDirection direction)
    {
        var state = State;
        if (state == null)
        {
            return;
        }

        // Per-row arrows ignore the Plan dropdown and always use the one-way preset matching the
        // clicked direction.
        var preset = direction == ReconciliationDirection.LeftToRight
            ? ReconciliationPreset.UpdateRightFromLeft
            : ReconciliationPreset.UpdateLeftFromRight;
        // Revision is derived from PlanRevision, while a merge bumps existing.Revision. When a
        // draft exists, the additions only supply entries.
        var additions = Planner.Build(
            state.SessionId,
            [row],
            preset,
            state.PlanRevision + 1);
        var existing = state.DraftPlan;
        // With no draft, the single-row plan becomes the draft as it is. Otherwise any earlier
        // entry for this row is replaced and all validation is reset, as in AddSelectedToPlan.
        var plan = existing is null
            ? additions
            : existing with
            {
                Revision = existing.Revision + 1,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                Entries = existing.Entries
                    .Where(entry => entry.RowId != row.RowId)
                    .Concat(additions.Entries)
                    .Select(entry => entry with
                    {
                        ValidationState = ReconciliationValidationState.NotValidated,
                        ValidationMessage = null
                    })
                    .ToArray()
            };
        // As with the other plan edits, the old preview is cleared and the panel is opened.
        ResetExecutionPreview();
        _showPlanPanel = true;
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(plan));
    }

    private void ShowPlan()
    {
        // Reopens the panel over the existing draft. The preview and validation results are kept.
        _showPlanPanel = true;
    }

    private void HidePlan()
    {
        // Hiding keeps the draft, its validation and any preview, so reopening shows them
        // unchanged.
        _showPlanPanel = false;
    }

    private async Task ClearPlan()
    {
        // Clearing drops the preview, closes the panel and stores a null draft.
        ResetExecutionPreview();
        _showPlanPanel = false;
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(null));
    }

    private async Task RemovePlanEntry(Guid entryId)
    {
        var state = State;
        var plan = state?.DraftPlan;
        if (plan is null)
        {
            // A click that arrives after the draft has been cleared does nothing.
            return;
        }

        // Removing an entry keeps CreatedAtUtc but still bumps Revision and invalidates all
        // validation.
        var updated = plan with
        {
            Revision = plan.Revision + 1,
            Entries = plan.Entries.Where(entry => entry.EntryId != entryId)
                .Select(entry => entry with
                {
                    ValidationState = ReconciliationValidationState.NotValidated,
                    ValidationMessage = null
                })
                .ToArray()
        };
        // A smaller plan is a different operation, so any earlier preflight is discarded.
        ResetExecutionPreview();
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(updated));
    }

    private async Task ValidatePlan()
    {
        var state = State;
        var draft = state?.DraftPlan;
        if (draft is null)
        {
            return;
        }

        // The preview is cleared before validating, because a preflight made for the earlier
        // validation no longer applies.
        ResetExecutionPreview();
        // The current staleness is passed in so the validator can mark entries Stale. That state
        // keeps PlanNeedsValidation true.
        var validated = ReconciliationValidator.Validate(draft, state!.Rows, state.ResultsAreStale);
        // The validated plan replaces the draft, and PlanNeedsValidation then decides whether the
        // footer moves on to Continue.
        await Workspace.ExecuteAsync(new SetWorkspaceReconciliationPlan(validated));
    }

    private async Task PrepareExecutionAsync()
    {
        var state = State;
        var draft = state?.DraftPlan;
        if (draft is null || _executionBusy)
        {
            return;
        }

        // Set before the await, so the Continue button's disabled state and the guard above both
        // block a second preflight.
        _executionBusy = true;
        _executionError = null;
        // Any earlier confirmation belongs to a previous preview. It must be given again for the
        // new one.
        _executionConfirmed = false;
        try
        {
            // This first pass uses confirm: false. It reports whether confirmation is needed
            // without committing to overwrites.
            var preview = await ReconciliationExecution.PrepareAsync(
                draft,
                ToRoot(state!.Left),
                ToRoot(state.Right),
                state.Rows,
                confirm: false);
            // Stored even when it cannot run, so its warnings show in the preflight block.
            _executionPreview = preview;
            // A preview that can neither execute nor be confirmed is a dead end, so its first
            // warning is surfaced as the error. The Run button stays disabled because
            // CanRunPreparedPlan is false.
            if (!_executionPreview.CanExecute && !_executionPreview.RequiresConfirmation)
            {
                _executionError = _executionPreview.Warnings.FirstOrDefault()
                    ?? "Execution preflight could not prepare this draft.";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reconciliation execution preflight failed");
            // The fixed message says nothing was changed, and the exception text goes only to the
            // log.
            _executionError = "Execution preflight failed. No content was changed.";
        }
        finally
        {
            // No explicit render is needed, because the event callback rerenders after the
            // handler's task completes.
            _executionBusy = false;
        }
    }

    private async Task RunPlanAsync()
    {
        var state = State;
        var draft = state?.DraftPlan;
        // Taken into a local so the confirmed preflight below can replace it without touching the
        // field until it succeeds.
        var preview = _executionPreview;
        if (draft is null || preview is null || _executionBusy)
        {
            return;
        }

        // Busy is set before the confirmed preflight and the queuing call, so the footer buttons
        // stay disabled throughout.
        _executionBusy = true;
        _executionError = null;
        try
        {
            if (preview.RequiresConfirmation)
            {
                if (!_executionConfirmed)
                {
                    // This return still passes through finally, so _executionBusy is cleared. The
                    // Run button is normally disabled in this state by CanRunPreparedPlan.
                    return;
                }

                // After the operator confirms, preflight runs again with confirm: true. The
                // earlier preview came from confirm: false, and only the confirmed result decides
                // CanExecute before queuing.
                preview = await ReconciliationExecution.PrepareAsync(
                    draft,
                    ToRoot(state!.Left),
                    ToRoot(state.Right),
                    state.Rows,
                    confirm: true);
                // The stored preview becomes the confirmed one, so the preflight block shows what
                // was actually checked before queuing.
                _executionPreview = preview;
            }

            // The confirmed preflight can still block the plan. The first warning is shown, and
            // nothing is queued.
            if (!preview.CanExecute)
            {
                // The first warning is shown when there is one. Otherwise a generic message about
                // the remote preflight is shown.
                _executionError = preview.Warnings.FirstOrDefault() ?? "The remote preflight blocked this plan.";
                return;
            }

            // Queuing works from the preview, not from the draft directly.
            await ReconciliationExecution.QueueAsync(preview);
            // The panel closes only after QueueAsync succeeds. On failure it stays open with the
            // error message.
            _showPlanPanel = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Reconciliation execution could not be queued");
            // The failure is logged, and a fixed message shows in the panel, which stays open.
            _executionError = "The plan could not be queued. No additional actions were started.";
        }
        finally
        {
            // Cleared on every path, including the early returns above, so the footer becomes
            // usable again.
            _executionBusy = false;
        }
    }

    /// <summary>
    /// An empty plan also counts as needing validation. This keeps the Validate button, which is
    /// disabled at zero entries, in place of Continue, so an empty draft can never reach preflight.
    /// </summary>
    private static bool PlanNeedsValidation(ReconciliationPlan plan) =>
        plan.Entries.Count == 0 || plan.Entries.Any(entry =>
            entry.ValidationState is ReconciliationValidationState.NotValidated
                or ReconciliationValidationState.NeedsClaim
                or ReconciliationValidationState.Stale);

    /// <summary>
    /// Clears the preflight, the confirmation and any execution error together. Every change to the
    /// draft calls this before storing it.
    /// </summary>
    private void ResetExecutionPreview()
    {
        _executionPreview = null;
        _executionConfirmed = false;
        _executionError = null;
    }

    /// <summary>
    /// Used when a rerun revalidates a draft. The edit handlers write the same reset inline.
    /// </summary>
    private static ReconciliationPlanEntry ResetValidation(ReconciliationPlanEntry entry) =>
        entry with
        {
            ValidationState = ReconciliationValidationState.NotValidated,
            ValidationMessage = null
        };

    private async Task ExportReportAsync()
    {
        var state = State;
        // Export needs rows. The button is disabled at zero rows, and this check covers a click
        // that raced a change.
        if (state == null || state.Rows.Count == 0)
        {
            return;
        }

        // The report rebuilds the request from current criteria, without the reuse flag. It also
        // reports results as partial when any rows are pending or in error.
        var request = new ComparisonRequest(ToRoot(state.Left), ToRoot(state.Right), ResolveProfile(state.ProfileKind), state.PathMappings, state.Exclusions);
        // The completion time falls back to the current time when no run has finished, and the
        // flag is set from Pending or Errors.
        var result = new ComparisonResult(
            state.Rows,
            state.Summary,
            state.LastCompletedUtc ?? DateTimeOffset.UtcNow,
            state.Summary.Pending > 0 || state.Summary.Errors > 0);
        // The name uses a UTC timestamp so repeated exports don't collide. For example,
        // "fenneria-comparison-20240102-030405.md".
        var fileName = $"fenneria-comparison-{DateTime.UtcNow:yyyyMMdd-HHmmss}.md";
        try
        {
            // The Markdown is fully built before the dialog opens, and the report formatter
            // receives both the request and the result.
            var path = await LocalFiles.SaveTextFileAsync(
                fileName,
                ComparisonReportFormatter.ToMarkdown(request, result),
                "md",
                "Save Comparison Report");
            // An empty path is treated as a cancelled save dialog, and no toast is shown.
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Only the file name is shown in the toast, not the full path returned by the
                // dialog.
                Toasts.Success($"Saved comparison report to {System.IO.Path.GetFileName(path)}");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Comparison report export failed");
            Toasts.Error("Comparison report could not be saved");
        }
    }

    /// <summary>
    /// Builds a comparison root from the pane's drive, display name, current navigation path and
    /// item, and the site and list ids.
    /// </summary>
    private static ComparisonRoot ToRoot(WorkspacePaneState pane) =>
        new(pane.DriveId, pane.DisplayName, pane.Navigation.CurrentPath, pane.Navigation.CurrentItemId,
            pane.SiteId, pane.ListId);

    /// <summary>
    /// Custom currently reuses the Quick settings under a different kind and name. Unlisted kinds
    /// fall back to Quick.
    /// </summary>
    private static ComparisonProfile ResolveProfile(ComparisonProfileKind kind) => kind switch
    {
        ComparisonProfileKind.StructureOnly => ComparisonProfile.StructureOnly,
        ComparisonProfileKind.Content => ComparisonProfile.Content,
        ComparisonProfileKind.Metadata => ComparisonProfile.Metadata,
        ComparisonProfileKind.Permissions => ComparisonProfile.Permissions,
        ComparisonProfileKind.Custom => ComparisonProfile.Quick with
        {
            Kind = ComparisonProfileKind.Custom,
            Name = "Custom comparison"
        },
        _ => ComparisonProfile.Quick
    };

    /// <summary>
    /// Unlisted filters, such as an all-items value, let every row through. For example, Pending
    /// matches both Pending and NotExpanded rows.
    /// </summary>
    private bool MatchesFilter(ComparisonRow row, ComparisonViewFilter filter) => filter switch
    {
        ComparisonViewFilter.Differences => ComparisonStatusFilters.IsDifference(row.Status),
        ComparisonViewFilter.Matches => !ComparisonStatusFilters.IsDifference(row.Status),
        ComparisonViewFilter.LeftOnly => row.Status == ComparisonOverallStatus.OnlyLeft,
        ComparisonViewFilter.RightOnly => row.Status == ComparisonOverallStatus.OnlyRight,
        ComparisonViewFilter.ContentDifferences => row.Status == ComparisonOverallStatus.ContentDifferent,
        ComparisonViewFilter.MetadataDifferences => row.Status == ComparisonOverallStatus.MetadataDifferent,
        ComparisonViewFilter.PermissionDifferences => row.Status == ComparisonOverallStatus.PermissionDifferent,
        ComparisonViewFilter.NewerOnLeft => row.Status == ComparisonOverallStatus.NewerOnLeft,
        ComparisonViewFilter.NewerOnRight => row.Status == ComparisonOverallStatus.NewerOnRight,
        ComparisonViewFilter.Conflicts => ComparisonStatusFilters.IsConflict(row.Status),
        ComparisonViewFilter.Pending => row.Status is ComparisonOverallStatus.Pending or ComparisonOverallStatus.NotExpanded,
        ComparisonViewFilter.Errors => row.Status is ComparisonOverallStatus.Error or ComparisonOverallStatus.ItemsBlocked,
        ComparisonViewFilter.PlannedActions => StateRowHasPlan(row),
        _ => true
    };

    /// <summary>
    /// This is evaluated per row while filtering, scanning the draft's entries each time.
    /// </summary>
    private bool StateRowHasPlan(ComparisonRow row) =>
        State?.DraftPlan?.Entries.Any(entry => entry.RowId == row.RowId) == true;

    /// <summary>
    /// Matching is a case-insensitive substring test on the relative path and on LastModifiedBy on
    /// either side. For example, "report" matches "Docs/Q1 Report.xlsx".
    /// </summary>
    private static bool MatchesSearch(ComparisonRow row, string? search) =>
        string.IsNullOrWhiteSpace(search)
        || row.RelativePath.Contains(search, StringComparison.OrdinalIgnoreCase)
        || row.Left?.LastModifiedBy?.Contains(search, StringComparison.OrdinalIgnoreCase) == true
        || row.Right?.LastModifiedBy?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// An ancestor path with no row does not hide the row. Only a present but collapsed ancestor
    /// does.
    /// </summary>
    private static bool AncestorsExpanded(
        ComparisonRow row,
        WorkspaceCompareState state,
        IReadOnlyDictionary<string, ComparisonRow> byPath)
    {
        // Walks upward one '/' segment at a time until ParentPath returns "", checking every level
        // rather than only the direct parent.
        var parent = ParentPath(row.RelativePath);
        while (!string.IsNullOrEmpty(parent))
        {
            // For example, with "a/b/c", an expanded "a/b" and a collapsed "a", the walk reaches
            // "a" and returns false.
            if (byPath.TryGetValue(parent, out var ancestor) && !state.ExpandedRowIds.Contains(ancestor.RowId))
            {
                return false;
            }
            parent = ParentPath(parent);
        }

        return true;
    }

    /// <summary>
    /// Uses '/' only. For example, "a/b/c" gives "a/b", and "a" gives "", which ends every ancestor
    /// walk.
    /// </summary>
    private static string ParentPath(string path)
    {
        // LastIndexOf looks only for '/', so a path using '\' separators is treated as a single
        // segment with no parent.
        var separator = path.LastIndexOf('/');
        return separator < 0 ? "" : path[..separator];
    }

    /// <summary>
    /// A blank path means the pane is at its root, which is labelled "Library root".
    /// </summary>
    private static string RootPath(WorkspacePaneState pane) =>
        string.IsNullOrWhiteSpace(pane.Navigation.CurrentPath) ? "Library root" : pane.Navigation.CurrentPath;

    /// <summary>
    /// Folders show their aggregate label, and files show their size, formatted even when it is
    /// zero.
    /// </summary>
    private static string ItemMeta(ComparisonItem item)
    {
        return item.IsFolder
            ? item.AggregateLabel()
            : FileSizeFormatter.FormatAllowZero(item.Size);
    }

    /// <summary>
    /// The fallback covers Custom and any kind not listed here.
    /// </summary>
    private static string ProfileLabel(ComparisonProfileKind profile) => profile switch
    {
        ComparisonProfileKind.StructureOnly => "Structure only",
        ComparisonProfileKind.Quick => "Quick comparison",
        ComparisonProfileKind.Content => "Content comparison",
        ComparisonProfileKind.Metadata => "SharePoint metadata",
        ComparisonProfileKind.Permissions => "Permissions",
        _ => "Custom"
    };

    /// <summary>
    /// Unlisted filters show their enum name, so Differences displays as "Differences".
    /// </summary>
    private static string FilterLabel(ComparisonViewFilter filter) => filter switch
    {
        ComparisonViewFilter.LeftOnly => "Left only",
        ComparisonViewFilter.RightOnly => "Right only",
        ComparisonViewFilter.ContentDifferences => "Content differences",
        ComparisonViewFilter.MetadataDifferences => "Metadata differences",
        ComparisonViewFilter.PermissionDifferences => "Permission differences",
        ComparisonViewFilter.NewerOnLeft => "Newer on left",
        ComparisonViewFilter.NewerOnRight => "Newer on right",
        ComparisonViewFilter.PlannedActions => "Planned actions",
        _ => filter.ToString()
    };

    /// <summary>
    /// The fallback label covers any preset not listed, including a report-only value.
    /// </summary>
    private static string PresetLabel(ReconciliationPreset preset) => preset switch
    {
        ReconciliationPreset.UpdateRightFromLeft => "Update right from left",
        ReconciliationPreset.UpdateLeftFromRight => "Update left from right",
        ReconciliationPreset.MergeBothDirections => "Merge both directions",
        ReconciliationPreset.StructureOnly => "Structure only",
        _ => "Report only"
    };

    /// <summary>
    /// For example, "EqualByContent" becomes "equal-by-content" for the CSS status class.
    /// </summary>
    private static string StatusClass(ComparisonOverallStatus status) =>
        status.ToString().Replace("By", "-by-", StringComparison.Ordinal).ToLowerInvariant();

    /// <summary>
    /// Any status not listed, such as ContentDifferent, MetadataDifferent or PermissionDifferent,
    /// shows "≠".
    /// </summary>
    private static string StatusGlyph(ComparisonOverallStatus status) => status switch
    {
        ComparisonOverallStatus.EqualByContent or ComparisonOverallStatus.EqualByQuickTest => "=",
        ComparisonOverallStatus.ProbablyEqual => "≈",
        ComparisonOverallStatus.OnlyLeft => "←",
        ComparisonOverallStatus.OnlyRight => "→",
        ComparisonOverallStatus.NewerOnLeft => "←",
        ComparisonOverallStatus.NewerOnRight => "→",
        ComparisonOverallStatus.Renamed => "R",
        ComparisonOverallStatus.Moved => "M",
        ComparisonOverallStatus.MovedAndRenamed => "↝",
        ComparisonOverallStatus.Incomplete => "!",
        ComparisonOverallStatus.Pending => "…",
        ComparisonOverallStatus.Error or ComparisonOverallStatus.ItemsBlocked => "×",
        _ => "≠"
    };

    /// <summary>
    /// Unlisted statuses show their enum name, for example "Renamed" or "Pending".
    /// </summary>
    private static string StatusLabel(ComparisonOverallStatus status) => status switch
    {
        ComparisonOverallStatus.EqualByContent => "Equal by content",
        ComparisonOverallStatus.EqualByQuickTest => "Equal by quick test",
        ComparisonOverallStatus.ProbablyEqual => "Probably equal",
        ComparisonOverallStatus.OnlyLeft => "Left only",
        ComparisonOverallStatus.OnlyRight => "Right only",
        ComparisonOverallStatus.NewerOnLeft => "Newer on left",
        ComparisonOverallStatus.NewerOnRight => "Newer on right",
        ComparisonOverallStatus.ContentDifferent => "Content differs",
        ComparisonOverallStatus.MetadataDifferent => "Metadata differs",
        ComparisonOverallStatus.PermissionDifferent => "Permissions differ",
        ComparisonOverallStatus.MovedAndRenamed => "Moved and renamed",
        _ => status.ToString()
    };

    /// <summary>
    /// Setting _disposed first stops progress callbacks and store notifications from rendering. Any
    /// running comparison is then cancelled, and the subscription and coalescer are released.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        // Cancelling first lets a queuing call that is still in progress stop before its token
        // source is disposed.
        _runCancellation?.Cancel();
        _runCancellation?.Dispose();
        // With the field null, a run that is still finishing fails the ReferenceEquals check in
        // its finally block and does not dispose the source again.
        _runCancellation = null;
        Workspace.OnChange -= Changed;
        // The coalescer is disposed last, after the subscription is removed, so no new
        // notifications reach it.
        _render.Dispose();
    }
}
