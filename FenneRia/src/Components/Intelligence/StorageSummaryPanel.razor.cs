/*
 * Renders the Storage side panel of the workspace as a Blazor component with a hand-built render
 * tree. When the workspace holds a comparison with rows, it shows byte totals for that comparison.
 * Otherwise it shows a donut chart by file category, a quota meter, the largest folders and
 * file-type groups for the current drive and scope path. Change events from AppState and
 * WorkspaceStore pass through a RenderCoalescer into RefreshAsync. RefreshAsync re-runs LoadAsync
 * only when the owning tab, drive or scope differs from the last load, and otherwise just
 * re-renders. LoadAsync runs four IAnalysisService queries off the render thread under a
 * cancellable request from WorkspaceRequestCoordinator, and Dispose cancels that request kind.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Common.Models.Search;
using FenneRia.Components.Common;
using FenneRia.Components.FileBrowser;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services.Services.Comparison;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using System.Linq;
using Serilog;

namespace FenneRia.Components.Intelligence;

public class StorageSummaryPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Lookups go through NormalizeExtension, which strips the dot and lowercases, so these sets
    /// hold bare lowercase extensions. Extensions found in no set count as Documents on the chart
    /// and as Others in the file-type list.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "bmp", "gif", "heic", "heif", "ico", "jpeg", "jpg", "png", "svg", "tif", "tiff", "webp" };
    private static readonly HashSet<string> SpreadsheetExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "csv", "ods", "xls", "xlsb", "xlsm", "xlsx" };
    private static readonly HashSet<string> PresentationExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "odp", "pps", "ppsx", "ppt", "pptm", "pptx" };
    private static readonly HashSet<string> WordDocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "doc", "docm", "docx", "dot", "dotx", "odt", "one", "pages" };
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    { "epub", "htm", "html", "log", "md", "mht", "pdf", "rtf", "tex", "txt", "xml" };
    /// <summary>
    /// Only the chart uses this set, for its System Files slice; in the file-type list these
    /// extensions land in Others.
    /// </summary>
    private static readonly HashSet<string> SystemExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "app", "bak", "bin", "cab", "cmd", "com", "dat", "dll", "dmg", "exe", "ini",
        "iso", "msi", "pkg", "ps1", "sys", "tmp", "vbs"
    };

    /// <summary>
    /// AppState and WorkspaceStore raise the OnChange events subscribed in OnInitializedAsync and
    /// removed in Dispose.
    /// </summary>
    [Inject] private SearchState Search { get; set; } = default!;
    [Inject] private IAnalysisService Analysis { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;
    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;

    /// <summary>
    /// Drive-level analytics that supply the quota figures, ComputedAt and the deleted-bytes value;
    /// null before a successful load or when no drive is in context.
    /// </summary>
    private DriveAnalyticsRow? _analytics;
    /// <summary>
    /// Folders for the scope after ExcludeCurrentScope, so at most eight entries.
    /// </summary>
    private List<LargestFolder> _largestFolders = new();
    private List<ExtensionBreakdown> _extensions = new();
    /// <summary>
    /// First value of QuerySummary for the scope; it pads the Documents slice and is the fallback
    /// for the Used figure when the chart total is zero.
    /// </summary>
    private long _scopeTotalSize;
    /// <summary>
    /// True after a successful load, false when no drive is in context; together with _analytics it
    /// decides whether the empty state shows.
    /// </summary>
    private bool _hasScopedSummary;
    /// <summary>
    /// Owner key for the current request, taken from the active tab or from _componentRequestId.
    /// Guid.Empty means LoadAsync has not run yet, and Dispose then skips cancellation.
    /// </summary>
    private Guid _requestOwnerTabId;
    private readonly Guid _componentRequestId = Guid.NewGuid();
    private bool _loading;
    private bool _showAllFolders;
    private string? _error;
    /// <summary>
    /// Drive and scope of the last load, compared ordinally in StateChanged and RefreshAsync to
    /// decide whether a reload is needed.
    /// </summary>
    private string? _lastDriveId;
    private string? _lastScopePath;
    private readonly Common.RenderCoalescer _render;

    public StorageSummaryPanel()
    {
        // Built in the constructor because a field initializer cannot refer to instance members
        // such as InvokeAsync. Passing InvokeAsync lets coalesced refreshes run on the renderer's
        // dispatcher.
        _render = new Common.RenderCoalescer(InvokeAsync, RefreshAsync);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "workspace-panel-content storage-summary-panel");
        builder.AddAttribute(2, "aria-label", "Storage panel");

        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "workspace-panel-header");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "workspace-panel-heading");
        builder.AddMarkupContent(7, "<span class=\"workspace-panel-eyebrow\">Storage</span>");
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "title", ScopeLabel);
        builder.AddContent(10, ScopeLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenComponent<PanelModeButtons>(11);
        builder.AddComponentParameter(12, "Panel", "storage");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "workspace-panel-body explorer-scroll-surface");
        builder.AddAttribute(15, "aria-live", "polite");

        // An active comparison with rows takes precedence over every other state, including
        // loading and error.
        var comparison = Workspace.ActiveComparison;
        if (comparison?.Rows is { Count: > 0 })
        {
            // A region gives the helper its own sequence-number space, so its numbers can restart
            // at 0 without clashing with this method.
            builder.OpenRegion(16);
            BuildComparisonSummary(builder, comparison);
            builder.CloseRegion();
        }
        else if (_loading)
        {
            builder.OpenComponent<LoadingPlaceholder>(17);
            builder.AddComponentParameter(18, "Label", "Loading storage summary…");
            builder.CloseComponent();
        }
        else if (_error is not null)
        {
            // An error outranks stale data: a failed load keeps the earlier fields, yet only the
            // message and Retry button show.
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "workspace-panel-error");
            builder.AddAttribute(21, "role", "alert");
            builder.OpenElement(22, "p");
            builder.AddContent(23, _error);
            builder.CloseElement();
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            // Retry calls LoadAsync directly, so it reloads the same tab, drive and scope whether
            // or not they changed.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddContent(27, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_analytics is null && !_hasScopedSummary || State.CurrentLibrary is null)
        {
            // Because && binds tighter than ||, a missing current library shows this state even
            // when data was loaded.
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "workspace-panel-empty-state");
            builder.OpenComponent<Icons>(30);
            builder.AddComponentParameter(31, "Name", "chart");
            builder.CloseComponent();
            builder.AddMarkupContent(32, "<h3>No storage snapshot</h3>");
            builder.AddMarkupContent(33, "<p>Select and scan a library to populate this summary.</p>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenRegion(34);
            BuildStorageSummary(builder);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildComparisonSummary(RenderTreeBuilder builder, WorkspaceCompareState comparison)
    {
        // All byte figures come from ComparisonFileRows, so folder rows never count.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "storage-overview-section");
        builder.AddAttribute(2, "aria-labelledby", "compare-storage-title");
        builder.AddMarkupContent(3, "<h3 id=\"compare-storage-title\">Comparison Impact</h3>");
        builder.OpenElement(4, "dl");
        builder.AddAttribute(5, "class", "storage-overview-facts");
        AddFact(builder, 6, "Left total", FileSizeFormatter.FormatAllowZero(ComparisonLeftBytes));
        AddFact(builder, 7, "Right total", FileSizeFormatter.FormatAllowZero(ComparisonRightBytes));
        AddFact(builder, 8, "Unique on left", FileSizeFormatter.FormatAllowZero(ComparisonLeftOnlyBytes));
        AddFact(builder, 9, "Unique on right", FileSizeFormatter.FormatAllowZero(ComparisonRightOnlyBytes));
        AddFact(builder, 10, "Changed content", FileSizeFormatter.FormatAllowZero(ComparisonChangedBytes));
        // Shows the draft plan's estimate when one exists; otherwise it prompts the user to build
        // a plan.
        AddFact(builder, 11, "Estimated transfer", comparison.DraftPlan is { } plan
            ? FileSizeFormatter.FormatAllowZero(plan.EstimatedBytes)
            : "Build a plan");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "section");
        builder.AddAttribute(13, "class", "storage-overview-section");
        builder.AddMarkupContent(14, "<h3>Analysis Freshness</h3>");
        builder.OpenElement(15, "dl");
        builder.AddAttribute(16, "class", "storage-overview-facts");
        // The completion time is shown in local time in the short "g" date-time format.
        AddFact(builder, 17, "Compared", comparison.LastCompletedUtc?.ToLocalTime().ToString("g") ?? "Not completed");
        AddFact(builder, 18, "Status", comparison.ResultsAreStale ? "Refresh required" : "Current");
        AddFact(builder, 19, "Pending checks", comparison.Summary.Pending.ToString("N0"));
        AddFact(builder, 20, "Errors", comparison.Summary.Errors.ToString("N0"));
        builder.CloseElement();
        builder.AddMarkupContent(21, "<p class=\"workspace-panel-note\">Values summarize the aligned comparison rows. Folder rollups are excluded to avoid double counting.</p>");
        builder.CloseElement();
    }

    private void BuildStorageSummary(RenderTreeBuilder builder)
    {
        // The staleness check uses drive-level analytics, so the warning appears only at the drive
        // root, where the view matches that snapshot.
        if (IsRootScope && IsStale)
        {
            builder.AddMarkupContent(0, "<div class=\"workspace-panel-warning\" role=\"status\">Snapshot may be stale. Open Storage for the full analysis.</div>");
        }

        builder.OpenElement(1, "section");
        builder.AddAttribute(2, "class", "storage-overview-section");
        builder.AddAttribute(3, "aria-labelledby", "storage-overview-title");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "storage-overview-section-heading");
        builder.AddMarkupContent(6, "<h3 id=\"storage-overview-title\">Storage Overview</h3>");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "storage-open-tab-button");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFullStorage));
        // Disabled without a site; OpenFullStorage checks the same condition and does nothing.
        builder.AddAttribute(11, "disabled", State.CurrentSite is null);
        builder.OpenComponent<Icons>(12);
        builder.AddComponentParameter(13, "Name", "external-link");
        builder.CloseComponent();
        builder.AddContent(14, Workspace.LayoutMode == default ? "Open as Tab" : "Open Full View");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "storage-overview-chart-row");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "storage-overview-donut");
        // DonutStyle and ChartTotal both rebuild OverviewItems on each read, so the ring, centre
        // and legend all come from the same _extensions data.
        builder.AddAttribute(19, "style", DonutStyle);
        builder.AddAttribute(20, "role", "img");
        builder.AddAttribute(21, "aria-label", DonutAriaLabel);
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "storage-overview-donut-center");
        builder.OpenElement(24, "strong");
        builder.AddContent(25, FormatPanelSize(ChartTotal));
        builder.CloseElement();
        builder.AddMarkupContent(26, "<span>used</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "ul");
        builder.AddAttribute(28, "class", "storage-overview-legend");
        // All five categories are listed, including zero-size ones, each as a percentage of
        // ChartTotal.
        foreach (var item in OverviewItems)
        {
            builder.OpenElement(29, "li");
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "storage-overview-dot");
            builder.AddAttribute(32, "style", "background:" + item.Color);
            builder.CloseElement();
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "storage-overview-legend-label");
            builder.AddContent(35, item.Label);
            builder.CloseElement();
            builder.OpenElement(36, "strong");
            builder.AddContent(37, FormatPanelSize(item.Size));
            builder.AddContent(38, " (");
            builder.AddContent(39, PercentOf(item.Size, ChartTotal).ToString("0.##"));
            builder.AddContent(40, "%)");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(41, "section");
        builder.AddAttribute(42, "class", "storage-overview-section storage-quota-section");
        builder.AddAttribute(43, "aria-labelledby", "storage-quota-title");
        builder.AddMarkupContent(44, "<h3 id=\"storage-quota-title\">Quota</h3>");
        builder.OpenElement(45, "dl");
        builder.AddAttribute(46, "class", "storage-overview-facts");
        // QuotaValue shows "Unavailable" when the quota is zero or negative, as it is when no
        // analytics are loaded.
        AddFact(builder, 47, "Total Quota", QuotaValue(_analytics?.QuotaTotalBytes ?? 0L));
        builder.OpenElement(48, "div");
        builder.AddMarkupContent(49, "<dt>Used</dt>");
        builder.OpenElement(50, "dd");
        // Used shows the chart total, or the scope total when the chart sums to zero, not the
        // analytics' own used-bytes value.
        builder.AddContent(51, FormatPanelSize(QuotaUsedDisplayBytes));
        if (HasQuota)
        {
            builder.OpenElement(52, "span");
            builder.AddContent(53, "(");
            builder.AddContent(54, QuotaPercent.ToString("0.##"));
            builder.AddContent(55, "%)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        AddFact(builder, 56, "Available", QuotaValue(AvailableBytes));
        builder.CloseElement();
        builder.OpenElement(57, "div");
        // Without a quota the meter gets the "unavailable" class and QuotaPercent is 0, so the bar
        // is empty.
        builder.AddAttribute(58, "class", "storage-overview-meter " + (HasQuota ? "" : "unavailable"));
        builder.AddAttribute(59, "role", "progressbar");
        builder.AddAttribute(60, "aria-label", "Storage quota used");
        builder.AddAttribute(61, "aria-valuemin", "0");
        builder.AddAttribute(62, "aria-valuemax", "100");
        // Invariant culture keeps a dot decimal separator; a comma culture would emit values such
        // as "12,5", which ARIA values and CSS widths do not accept.
        builder.AddAttribute(63, "aria-valuenow", QuotaPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "style", "width:" + QuotaPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_largestFolders.Count > 0)
        {
            builder.OpenElement(66, "section");
            builder.AddAttribute(67, "class", "storage-overview-section storage-folder-section");
            builder.AddAttribute(68, "aria-labelledby", "storage-largest-title");
            builder.AddMarkupContent(69, "<h3 id=\"storage-largest-title\">Folder Size</h3>");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "storage-overview-list");
            // VisibleFolders shows the first five unless the user has expanded the list.
            foreach (var folder in VisibleFolders)
            {
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "type", "button");
                builder.AddAttribute(74, "class", "storage-overview-row storage-folder-row");
                builder.AddAttribute(75, "title", "Open " + folder.Path);
                // Each foreach iteration has its own variable, so every button's lambda opens its
                // own folder.
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenFolder(folder)));
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "storage-overview-row-icon folder");
                builder.OpenComponent<Icons>(79);
                builder.AddComponentParameter(80, "Name", "folder");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(81, "span");
                builder.AddAttribute(82, "class", "storage-overview-row-label");
                builder.AddContent(83, folder.Name);
                builder.CloseElement();
                builder.OpenElement(84, "strong");
                builder.AddContent(85, FileSizeFormatter.FormatAllowZero(folder.TotalSize));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The toggle appears only when more than five folders exist. An EventCallback created
            // with this as receiver re-renders the component after the lambda flips the flag.
            if (_largestFolders.Count > 5)
            {
                builder.OpenElement(86, "button");
                builder.AddAttribute(87, "type", "button");
                builder.AddAttribute(88, "class", "storage-show-more");
                builder.AddAttribute(89, "aria-expanded", _showAllFolders);
                builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showAllFolders = !_showAllFolders; }));
                builder.AddContent(91, _showAllFolders ? "Show Less" : "Show More");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // FileTypeItems rebuilds on each read; groups with no files are already dropped.
        if (FileTypeItems.Count > 0)
        {
            builder.OpenElement(92, "section");
            builder.AddAttribute(93, "class", "storage-overview-section storage-types-section");
            builder.AddAttribute(94, "aria-labelledby", "storage-types-title");
            builder.AddMarkupContent(95, "<h3 id=\"storage-types-title\">File Types</h3>");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "storage-overview-list");
            foreach (var type in FileTypeItems)
            {
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "type", "button");
                builder.AddAttribute(100, "class", "storage-overview-row storage-type-row " + type.CssClass);
                // The button is disabled when the group's top extension is blank or is the "(no
                // extension)" label; FilterByFileType checks the same rule.
                builder.AddAttribute(101, "disabled", !CanFilterByExtension(type.FilterExtension));
                builder.AddAttribute(102, "title", "Filter this folder by " + DisplayExtension(type.FilterExtension));
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilterByFileType(type.FilterExtension)));
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "storage-overview-row-icon");
                builder.OpenComponent<Icons>(106);
                builder.AddComponentParameter(107, "Name", "document");
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(108, "span");
                builder.AddAttribute(109, "class", "storage-overview-row-label");
                builder.AddContent(110, type.Label);
                builder.CloseElement();
                builder.OpenElement(111, "strong");
                builder.AddContent(112, type.Count.ToString("N0"));
                builder.AddContent(113, " files");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Each fact sits in a region at the caller's sequence number, so the fixed inner numbers 0–4
    /// can repeat across facts without colliding.
    /// </summary>
    internal static void AddFact(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "dt");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "dd");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Subscribing before the first load means changes raised while it runs still reach the
    /// coalescer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.OnChange += StateChanged;
        Workspace.OnChange += WorkspaceChanged;
        await LoadAsync();
    }

    /// <summary>
    /// Drops AppState changes that leave drive and scope unchanged from the last load. A path
    /// change such as "Docs" to "Docs/Q1" passes through.
    /// </summary>
    private void StateChanged()
    {
        var driveId = ContextDriveId;
        var scopePath = ContextScopePath;
        if (string.Equals(driveId, _lastDriveId, StringComparison.Ordinal) &&
            string.Equals(scopePath, _lastScopePath, StringComparison.Ordinal))
        {
            return;
        }

        _render.Notify();
    }

    /// <summary>
    /// Workspace changes always pass through, because tab switches, comparisons and layout changes
    /// affect the rendered output even when the scope stays the same.
    /// </summary>
    private void WorkspaceChanged()
        => _render.Notify();

    /// <summary>
    /// Reloads when the owner, drive or scope differs from the last load; otherwise it only
    /// re-renders. Switching to another tab with the same drive and path still reloads, because the
    /// owner id changes.
    /// </summary>
    private Task RefreshAsync()
    {
        var ownerTabId = Workspace.ActiveTab?.TabId ?? _componentRequestId;
        var driveId = ContextDriveId;
        var scopePath = ContextScopePath;
        if (ownerTabId != _requestOwnerTabId ||
            !string.Equals(driveId, _lastDriveId, StringComparison.Ordinal) ||
            !string.Equals(scopePath, _lastScopePath, StringComparison.Ordinal))
        {
            return LoadAsync();
        }

        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        // The owner is recorded before Begin so RefreshAsync and Dispose compare against and
        // cancel the request this call starts.
        _requestOwnerTabId = Workspace.ActiveTab?.TabId ?? _componentRequestId;
        // The using declaration disposes the request when LoadAsync ends, after its awaits, on
        // success, failure or cancellation.
        using var request = Requests.Begin(_requestOwnerTabId, "storage-summary");
        var ct = request.Token;
        var driveId = ContextDriveId;
        var scopePath = ContextScopePath;
        // These are stored before loading starts, so a notification for the same drive and scope
        // during the load is dropped by StateChanged rather than starting another load.
        _lastDriveId = driveId;
        _lastScopePath = scopePath;
        _error = null;

        // With no drive in context, every result is cleared and the empty state renders without
        // querying the service.
        if (string.IsNullOrWhiteSpace(driveId))
        {
            _analytics = null;
            _largestFolders = [];
            _extensions = [];
            _hasScopedSummary = false;
            _loading = false;
            StateHasChanged();
            return;
        }

        // The render here puts the loading placeholder on screen before the awaited query begins.
        _loading = true;
        StateHasChanged();
        try
        {
            // The four synchronous queries run one after another on the thread pool. The token
            // passed to Task.Run prevents a cancelled request from starting, and the check inside
            // covers cancellation between scheduling and start.
            var snapshot = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return (
                    Analysis.GetLatestAnalytics(driveId),
                    Analysis.QuerySummary(driveId, scopePath),
                    Analysis.QueryLargestFolders(driveId, 8, scopePath),
                    Analysis.QueryExtensionBreakdown(driveId, scopePath));
            }, ct);
            // Results that arrive after cancellation are discarded without touching any field.
            if (ct.IsCancellationRequested) return;
            _analytics = snapshot.Item1;
            // Only the first value of the summary, the scope's total size, is kept.
            _scopeTotalSize = snapshot.Item2.Item1;
            _hasScopedSummary = true;
            // The query asks for eight folders, and ExcludeCurrentScope then removes the scope
            // folder itself and entries with an empty path.
            _largestFolders = ExcludeCurrentScope(snapshot.Item3, scopePath);
            _extensions = snapshot.Item4;
            // New data collapses the folder list back to five rows.
            _showAllFolders = false;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A newer scope replaced this request; do not publish stale results.
        }
        catch (Exception ex)
        {
            // The previous results remain in the fields, but the error branch renders ahead of
            // them until a later load clears _error.
            Log.Warning(ex, "Failed to load Storage panel for {DriveId}", driveId);
            _error = "Couldn't load the storage summary.";
        }
        finally
        {
            // Only an uncancelled load clears the loading flag and re-renders; a cancelled one
            // leaves both unchanged.
            if (!ct.IsCancellationRequested)
            {
                _loading = false;
                StateHasChanged();
            }
        }
    }

    private Task OpenFullStorage()
    {
        // The current item comes from the context tab's navigation, falling back to the app state.
        // Activate: false is passed to OpenStorageWorkspace.
        return State.CurrentSite is null
            ? Task.CompletedTask
            : Workspace.ExecuteAsync(new OpenStorageWorkspace(
                State.CurrentSite, State.CurrentLibrary, ContextScopePath, ContextTab?.Navigation.CurrentItemId ?? State.CurrentItemId, Activate: false));
    }

    private Task OpenFolder(LargestFolder folder)
        => Workspace.ExecuteAsync(new NavigateWorkspace(folder.Path, folder.Id));

    /// <summary>
    /// Sets the search surface, current-folder scope and query before requesting the filter, so the
    /// request sees all three. For example, an extension of "XLSX" becomes the query ".xlsx".
    /// </summary>
    private void FilterByFileType(string extension)
    {
        if (!CanFilterByExtension(extension)) return;
        Search.Surface = SearchSurface.Explorer;
        Search.ScopeOverride = SearchScope.CurrentFolder;
        Search.Query = DisplayExtension(extension);
        Search.RequestCurrentFolderFilter();
    }

    /// <summary>
    /// Both sides are normalised before comparison: a scope of "\Docs\" and a folder path of
    /// "Docs/" both become "Docs" and match. Root-level entries normalise to empty and are also
    /// dropped. Take(8) caps the result.
    /// </summary>
    private static List<LargestFolder> ExcludeCurrentScope(IEnumerable<LargestFolder> folders, string? scopePath)
    {
        var current = NormalizePath(scopePath);
        return folders
            .Where(folder =>
            {
                var path = NormalizePath(folder.Path);
                return path.Length > 0 &&
                    !string.Equals(path, current, StringComparison.OrdinalIgnoreCase);
            })
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are trimmed, so "\A\B\" becomes "A/B" and null
    /// becomes "".
    /// </summary>
    internal static string NormalizePath(string? path)
        => (path ?? string.Empty).Replace('\\', '/').Trim('/');

    /// <summary>
    /// Blank extensions and the "(no extension)" label cannot be used as a filter.
    /// </summary>
    private static bool CanFilterByExtension(string? extension)
        => !string.IsNullOrWhiteSpace(extension) &&
           !string.Equals(extension, "(no extension)", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Normalises to a lowercase, dot-prefixed form: " PDF" becomes ".pdf", ".Txt" becomes ".txt",
    /// and an unfilterable value becomes "No extension".
    /// </summary>
    internal static string DisplayExtension(string? extension)
    {
        if (!CanFilterByExtension(extension)) return "No extension";
        var clean = extension!.Trim();
        return clean.StartsWith('.') ? clean.ToLowerInvariant() : "." + clean.ToLowerInvariant();
    }

    /// <summary>
    /// Only file, folder and Storage tabs supply a context. Any other active tab falls back to the
    /// app's current library and path.
    /// </summary>
    private WorkspaceTabState? ContextTab => Workspace.ActiveTab?.Kind is WorkspaceSurfaceKind.Files or WorkspaceSurfaceKind.Folder or WorkspaceSurfaceKind.Storage
        ? Workspace.ActiveTab
        : null;

    /// <summary>
    /// Falls back to the current library when there is no context tab or the tab has no drive id.
    /// </summary>
    private string? ContextDriveId
        => ContextTab?.DriveId ?? State.CurrentLibrary?.DriveId;

    private string? ContextScopePath
        => ContextTab?.Navigation.CurrentPath ?? State.CurrentPath;

    /// <summary>
    /// The heading shows the scope path, or else the library name, site name or "No scope", in that
    /// order.
    /// </summary>
    private string ScopeLabel
        => !string.IsNullOrWhiteSpace(ContextScopePath)
            ? ContextScopePath!
            : State.CurrentLibrary?.DisplayName ?? State.CurrentSite?.SiteName ?? "No scope";

    /// <summary>
    /// The analytics' remaining bytes are preferred; otherwise total minus used, floored at zero. A
    /// total of 100 with 120 used gives 0, which QuotaValue shows as "Unavailable".
    /// </summary>
    private long AvailableBytes
        => _analytics is null
            ? 0L
            : _analytics.QuotaRemainingBytes > 0
                ? _analytics.QuotaRemainingBytes
                : Math.Max(0L, _analytics.QuotaTotalBytes - _analytics.QuotaUsedBytes);

    private bool IsRootScope
        => string.IsNullOrWhiteSpace(ContextScopePath);

    private static string QuotaValue(long value)
        => value <= 0 ? "Unavailable" : FormatPanelSize(value);

    /// <summary>
    /// Stale when there are no analytics, ComputedAt fails to parse, the snapshot is over 24 hours
    /// old, or the index has drifted.
    /// </summary>
    private bool IsStale => _analytics is null
        || !DateTimeOffset.TryParse(_analytics.ComputedAt, out var computedAt)
        || DateTimeOffset.UtcNow - computedAt > TimeSpan.FromHours(24)
        || _analytics.HasIndexDrift;

    private IReadOnlyList<LargestFolder> VisibleFolders
        => _showAllFolders ? _largestFolders : _largestFolders.Take(5).ToList();

    /// <summary>
    /// Both properties rebuild their lists on each read instead of caching, so they always reflect
    /// the current _extensions and scope.
    /// </summary>
    private IReadOnlyList<StorageOverviewItem> OverviewItems => BuildOverviewItems();
    private IReadOnlyList<StorageFileTypeItem> FileTypeItems => BuildFileTypeItems();

    private long ChartTotal => OverviewItems.Sum(item => item.Size);

    /// <summary>
    /// Falls back to the scope total only when the chart sums to zero or less.
    /// </summary>
    private long QuotaUsedDisplayBytes => ChartTotal <= 0 ? _scopeTotalSize : ChartTotal;

    private bool HasQuota => (_analytics?.QuotaTotalBytes ?? 0) > 0;

    /// <summary>
    /// Used over quota, clamped to 0–100. For example, 25 GB used of a 100 GB quota gives 25, and
    /// 130 GB used gives 100.
    /// </summary>
    private double QuotaPercent => HasQuota
        ? Math.Clamp(QuotaUsedDisplayBytes * 100.0 / _analytics!.QuotaTotalBytes, 0, 100)
        : 0;

    /// <summary>
    /// Builds a conic gradient from cumulative percentages. Sizes 30, 10, 0, 0, 0 (total 40) give
    /// segments 0–75% and 75–100%, and the zero-size items become empty 100–100% stops. A total of
    /// zero draws a plain border-coloured ring.
    /// </summary>
    private string DonutStyle
    {
        get
        {
            var items = OverviewItems;
            var total = items.Sum(item => item.Size);
            if (total <= 0) return "background:conic-gradient(var(--border-primary) 0 100%)";

            var start = 0d;
            var segments = new List<string>();
            foreach (var item in items)
            {
                var end = start + PercentOf(item.Size, total);
                segments.Add($"{item.Color} {start.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}% {end.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)}%");
                start = end;
            }
            return "background:conic-gradient(" + string.Join(",", segments) + ")";
        }
    }

    /// <summary>
    /// Screen readers get the total followed by each category's size and percentage, because the
    /// donut itself is a styled div with role img.
    /// </summary>
    private string DonutAriaLabel
        => $"Storage used: {FormatPanelSize(ChartTotal)}. " +
           string.Join(", ", OverviewItems.Select(item => $"{item.Label} {FormatPanelSize(item.Size)}, {PercentOf(item.Size, ChartTotal):0.##} percent"));

    private IEnumerable<ComparisonRow> ComparisonFileRows
        => Workspace.ActiveComparison?.Rows.Where(row => !row.IsFolder)
           ?? Array.Empty<ComparisonRow>();

    private long ComparisonLeftBytes
        => ComparisonFileRows.Sum(row => row.Left?.Size ?? 0L);

    private long ComparisonRightBytes
        => ComparisonFileRows.Sum(row => row.Right?.Size ?? 0L);

    private long ComparisonLeftOnlyBytes
        => ComparisonFileRows.Where(row => row.Status == ComparisonOverallStatus.LeftOnly)
            .Sum(row => row.Left?.Size ?? 0L);

    private long ComparisonRightOnlyBytes
        => ComparisonFileRows.Where(row => row.Status == ComparisonOverallStatus.RightOnly)
            .Sum(row => row.Right?.Size ?? 0L);

    /// <summary>
    /// For a changed file, the larger side counts: left 3 MB and right 5 MB add 5 MB.
    /// </summary>
    private long ComparisonChangedBytes
        => ComparisonFileRows.Where(row => row.Status is ComparisonOverallStatus.LeftNewer or ComparisonOverallStatus.RightNewer
                or ComparisonOverallStatus.Changed or ComparisonOverallStatus.DifferentType)
            .Sum(row => Math.Max(row.Left?.Size ?? 0L, row.Right?.Size ?? 0L));

    /// <summary>
    /// Extensions are bucketed in order image, office, system, with everything else in documents.
    /// Office combines word-processing, spreadsheet and presentation extensions.
    /// </summary>
    private IReadOnlyList<StorageOverviewItem> BuildOverviewItems()
    {
        var documents = 0L;
        var images = 0L;
        var office = 0L;
        var system = 0L;
        foreach (var item in _extensions)
        {
            var ext = NormalizeExtension(item.Extension);
            if (ImageExtensions.Contains(ext))
                images += item.TotalSize;
            else if (WordDocumentExtensions.Contains(ext)
                     || SpreadsheetExtensions.Contains(ext)
                     || PresentationExtensions.Contains(ext))
                office += item.TotalSize;
            else if (SystemExtensions.Contains(ext))
                system += item.TotalSize;
            else
                documents += item.TotalSize;
        }

        var categoryTotal = documents + images + office + system;
        // Bytes the breakdown misses go to Documents: a scope total of 100 with 80 categorised
        // adds 20. A breakdown larger than the scope total is left as it is.
        if (_scopeTotalSize > categoryTotal)
            documents += _scopeTotalSize - categoryTotal;
        // Deleted bytes are drive-wide, so the Recycle Bin slice is non-zero only at the root
        // scope.
        var recycle = IsRootScope ? _analytics?.QuotaDeletedBytes ?? 0L : 0L;

        return
        [
            new StorageOverviewItem("Documents", documents, "#5c70e5"),
            new StorageOverviewItem("Images", images, "#5ad07a"),
            new StorageOverviewItem("Office Files", office, "#4abd6c"),
            new StorageOverviewItem("System Files", system, "#df654c"),
            new StorageOverviewItem("Recycle Bin", recycle, "#6c57d1")
        ];
    }

    /// <summary>
    /// Others is the complement of the four listed groups, so each extension falls in exactly one
    /// group. Groups whose file count sums to zero are dropped.
    /// </summary>
    private IReadOnlyList<StorageFileTypeItem> BuildFileTypeItems()
    {
        var groups = new[]
        {
            BuildFileTypeItem("Documents", "documents", extension =>
                WordDocumentExtensions.Contains(extension) || DocumentExtensions.Contains(extension)),
            BuildFileTypeItem("Images", "images", extension => ImageExtensions.Contains(extension)),
            BuildFileTypeItem("Spreadsheets", "spreadsheets", extension => SpreadsheetExtensions.Contains(extension)),
            BuildFileTypeItem("Presentations", "presentations", extension => PresentationExtensions.Contains(extension)),
            BuildFileTypeItem("Others", "others", extension =>
                !WordDocumentExtensions.Contains(extension) && !DocumentExtensions.Contains(extension)
                && !ImageExtensions.Contains(extension) && !SpreadsheetExtensions.Contains(extension)
                && !PresentationExtensions.Contains(extension))
        };
        return groups.Where(group => group.Count > 0).ToList();
    }

    /// <summary>
    /// The filter extension is the raw Extension of the largest matching entry by size, with ties
    /// keeping the first in source order because OrderByDescending is stable. It is "" when nothing
    /// matches.
    /// </summary>
    private StorageFileTypeItem BuildFileTypeItem(string label, string cssClass, Func<string, bool> predicate)
    {
        var matching = _extensions
            .Where(item => predicate(NormalizeExtension(item.Extension)))
            .ToList();
        var topExtension = matching
            .OrderByDescending(item => item.TotalSize)
            .Select(item => item.Extension)
            .FirstOrDefault() ?? "";
        return new StorageFileTypeItem(
            label,
            matching.Sum(item => item.Count),
            matching.Sum(item => item.TotalSize),
            topExtension,
            cssClass);
    }

    /// <summary>
    /// " .JPG " becomes "jpg", and null becomes "".
    /// </summary>
    private static string NormalizeExtension(string? extension)
        => (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();

    /// <summary>
    /// Negative values count as 0, and a zero or negative total gives 0% rather than dividing by
    /// zero.
    /// </summary>
    private static double PercentOf(long value, long total)
        => total <= 0 ? 0 : Math.Max(0, value) * 100.0 / total;

    private sealed record StorageOverviewItem(string Label, long Size, string Color);
    private sealed record StorageFileTypeItem(string Label, int Count, long Size, string FilterExtension, string CssClass);

    /// <summary>
    /// Uses binary units. Under 10 GB two decimals are shown, otherwise one (12 GB gives "12.0
    /// GB"); under 100 MB one decimal, otherwise none (150 MB gives "150 MB"). Zero and negative
    /// values give "0 B".
    /// </summary>
    private static string FormatPanelSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes >= 1L << 30)
        {
            var gb = bytes / (double)(1L << 30);
            return gb < 10 ? $"{gb:N2} GB" : $"{gb:N1} GB";
        }
        if (bytes >= 1L << 20)
        {
            var mb = bytes / (double)(1L << 20);
            return mb < 100 ? $"{mb:N1} MB" : $"{mb:N0} MB";
        }
        if (bytes >= 1L << 10) return $"{bytes / 1024.0:N0} KB";
        return $"{bytes:N0} B";
    }

    /// <summary>
    /// Unsubscribing keeps AppState and WorkspaceStore from calling into a disposed component; any
    /// storage-summary request still running for this owner is then cancelled.
    /// </summary>
    public void Dispose()
    {
        State.OnChange -= StateChanged;
        Workspace.OnChange -= WorkspaceChanged;
        _render.Dispose();
        if (_requestOwnerTabId != Guid.Empty)
            Requests.CancelKind(_requestOwnerTabId, "storage-summary");
    }
}
