/*
 * Renders one site row of a Blazor site tree: a keyboard-navigable tree item with a scan-status
 * icon, a delayed hover tooltip of library totals, and, when expanded, a LibraryNode per library
 * followed by a RecycleBinNode. Libraries load eagerly from OnInitialized and reload when a
 * completed scan job touches one of this site's drives. A generation counter drops the results of
 * superseded loads. App and job change events go through _render.Notify instead of calling
 * StateHasChanged directly. A context menu offers browsing, opening the URL, pinning, scanning and
 * group membership, and pinned rows reorder by drag through a static field shared by every
 * instance.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Async;
using FenneRia.Components.Common;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.State;
using FenneRia.Common.Models;
using FenneRia.Services.Services.Operations;
using Serilog;

namespace FenneRia.Components.SiteTree;

public class SiteNode : ComponentBase, IDisposable
{
    // ── Injected services ────────────────────────────────────────────────
    [Inject] private ISiteGroupService SiteGroupRepo { get; set; } = null!;
    [Inject] private SiteGroupsState SiteGroups { get; set; } = null!;
    [Inject] private IExternalUrlLauncher Launcher { get; set; } = null!;
    [Inject] private IAuthService Auth { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private JobsState Jobs { get; set; } = null!;
    [Inject] private ISiteScanService Scans { get; set; } = null!;
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private ContextMenuState Menu { get; set; } = null!;
    [Inject] private ISitesService Sites { get; set; } = null!;
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    // ── Parameters ───────────────────────────────────────────────────────
    [Parameter, EditorRequired] public SiteWithAccess Site { get; set; } = null!;
    /// <summary>
    /// Drives the pin star, the sidebar-item class, draggable, and whether dragover and drop get
    /// preventDefault, which is what makes a pinned row a valid drop target.
    /// </summary>
    [Parameter] public bool IsPinned { get; set; }
    [Parameter] public bool IsKeyboardActive { get; set; }
    /// <summary>
    /// A counter from the parent; OnAfterRenderAsync focuses the row only when this differs from
    /// _lastFocusSignal.
    /// </summary>
    [Parameter] public int FocusSignal { get; set; }
    /// <summary>
    /// Receives "down" or "up" from the arrow keys so the parent can move the keyboard cursor.
    /// </summary>
    [Parameter] public EventCallback<string> OnCursorMove { get; set; }
    /// <summary>
    /// Receives this site's SiteId whenever focus enters the row or any element inside it.
    /// </summary>
    [Parameter] public EventCallback<string> OnFocused { get; set; }

    // ── State ────────────────────────────────────────────────────────────
    private IReadOnlyList<LibrarySummaryRowData> _libraries;

    /// <summary>
    /// Captured from the outer row div during rendering; it is valid only after the first render,
    /// which is when FocusAsync and OnAfterRenderAsync use it.
    /// </summary>
    private ElementReference _rootRef;

    private bool IsExpanded { get; set; }
    /// <summary>
    /// When no site is current, the left side is null and the row is not active.
    /// </summary>
    private bool IsActive => State.CurrentSite?.SiteId == Site.SiteId;

    private bool SiteIsScanning => Jobs.HasNonQueuedActiveIndicatorJobForSite(Site.SiteId);
    private bool SiteIsQueued => Jobs.HasQueuedActiveIndicatorJobForSite(Site.SiteId);

    // Aggregate state of the site: worst (oldest) state across its libraries.
    private IndexStateLabel SiteIndexState
    {
        get
        {
            // For each library, find the drive's active job and its newest history entry (drive
            // ids compared case-insensitively), then let ResolveLibrary combine these with the
            // library's own scan data. An empty library list gives an empty list to
            // AggregateForSite.
            var perLibrary = _libraries.Select(lib =>
            {
                var activeJob = Jobs.GetActiveIndicatorJobForDrive(lib.DriveId);
                var lastCompleted = Jobs.History
                    .Where(h => string.Equals(h.DriveId, lib.DriveId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(h => h.CompletedAt)
                    .FirstOrDefault();
                return FenneRia.Helpers.ScanStateColors.ResolveLibrary(
                    lib.LastScanned, lib.IsStale,
                    activeStatus: activeJob?.Status,
                    lastStatus: lastCompleted?.Status,
                    lastFinishedAt: lastCompleted?.CompletedAt);
            }).ToList();
            // Recomputed on every read; a render reads it once through SiteIconColor and once more
            // through SiteScanRingClass when the site is neither scanning nor queued.
            return FenneRia.Helpers.ScanStateColors.AggregateForSite(perLibrary, SiteIsScanning, SiteIsQueued);
        }
    }
    /// <summary>
    /// Scanning takes precedence over queued, and both take precedence over the stored index state.
    /// </summary>
    private string SiteScanRingClass => SiteIsScanning ? "scan-scanning"
        : SiteIsQueued ? "scan-queued"
        : FenneRia.Helpers.ScanStateColors.RingClassFor(SiteIndexState);
    private string SiteIconColor
    {
        get
        {
            var s = SiteIndexState;
            var agingPct = 0.0;
            // Only a Stale site gets an aging percentage; every other state passes 0.
            if (s == IndexStateLabel.Stale)
            {
                // Oldest LastScanned across libraries. When no library has a value,
                // DefaultIfEmpty(UtcNow) makes the age about zero. Example: libraries scanned 3
                // and 10 days ago give AgingPercent of 10 days.
                var oldestLib = _libraries.Where(l => l.LastScanned.HasValue)
                    .Select(l => l.LastScanned!.Value)
                    .DefaultIfEmpty(DateTime.UtcNow)
                    .Min();
                agingPct = FenneRia.Helpers.ScanStateColors.AgingPercent(DateTime.UtcNow - oldestLib);
            }
            return FenneRia.Helpers.ScanStateColors.IconColorFor(s, agingPct);
        }
    }

    // Fixed left edge for the floating pane tooltip frame. The tooltip's width
    // extends to the right based on content.
    private const int TooltipLeftPx = 272;
    /// <summary>
    /// Set only by the delayed callback in ShowTooltip and cleared by HideTooltip.
    /// </summary>
    private bool _tooltipVisible;
    private int _tooltipY;
    /// <summary>
    /// Replaced on each mouseenter so that only the latest hover can show the tooltip.
    /// </summary>
    private CancellationTokenSource? _tooltipDelayCts;

    /// <summary>
    /// Blocks Toggle from running again while its first library load is still awaiting.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Incremented by every LoadLatestLibrariesAsync call; a load keeps its result only if no newer
    /// load has started.
    /// </summary>
    private int _libraryLoadGeneration;
    private readonly RenderCoalescer _render;

    /// <summary>
    /// _libraries starts empty so the properties and the render can enumerate it before any load
    /// finishes; _render is given the component's InvokeAsync and StateHasChanged.
    /// </summary>
    public SiteNode()
    {
        _libraries = Array.Empty<LibrarySummaryRowData>();
        _render = new(InvokeAsync, StateHasChanged);
    }

    /// <summary>
    /// The sequence numbers are literals tied to their source positions; Blazor diffs by them, so
    /// each must stay unique and unchanged across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "site-node " + (IsActive ? "active" : "") + " " + (IsPinned ? "sidebar-item" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSiteContextMenu));
        // Suppresses the browser's own menu so only ShowSiteContextMenu's menu appears.
        builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        builder.AddAttribute(5, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, ShowTooltip));
        builder.AddAttribute(6, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, HideTooltip));
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // The keys HandleKeyDown takes: app.js prevents their browser default as each is pressed,
        // while any other key keeps its default behaviour.
        builder.AddAttribute(8, "data-prevent-keys", "Enter| |ArrowRight|ArrowLeft|ArrowDown|ArrowUp");
        builder.AddAttribute(9, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, HandleFocusIn));
        builder.AddAttribute(10, "role", "treeitem");
        builder.AddAttribute(11, "aria-expanded", IsExpanded ? "true" : "false");
        // Roving tabindex: only the keyboard-active row is in the tab order, while the other rows
        // can still be focused from code.
        builder.AddAttribute(12, "tabindex", IsKeyboardActive ? 0 : -1);
        builder.AddAttribute(13, "draggable", IsPinned ? "true" : "false");
        builder.AddAttribute(14, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, OnDragStart));
        builder.AddAttribute(15, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, OnDragOver));
        builder.AddEventPreventDefaultAttribute(16, "ondragover", IsPinned);
        builder.AddAttribute(17, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, OnDrop));
        builder.AddEventPreventDefaultAttribute(18, "ondrop", IsPinned);
        builder.AddAttribute(19, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, OnDragEnd));
        builder.AddAttribute(20, "data-site-id", Site.SiteId);
        builder.AddElementReferenceCapture(21, value => _rootRef = value);
        if (IsPinned)
        {
            builder.AddMarkupContent(22, "<span class=\"sidebar-pin-icon\">★</span>");
        }
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sidebar-icon-wrap " + SiteScanRingClass);
        builder.AddAttribute(25, "style", "color:" + SiteIconColor + ";");
        builder.OpenComponent<Icons>(26);
        builder.AddComponentParameter(27, "Name", "globe");
        builder.CloseComponent();
        // Scanning draws the ring with the accent colour; queued draws it with the border colour
        // and the same animation.
        if (SiteIsScanning)
        {
            builder.AddMarkupContent(28, "<svg class=\"scan-ring\" viewBox=\"0 0 26 26\" style=\"animation: scanQueued 2s ease-in-out infinite;\"><circle cx=\"13\" cy=\"13\" r=\"13\" fill=\"none\" stroke=\"var(--accent)\" stroke-width=\"2\" opacity=\"0.6\"></circle></svg>");
        }
        else if (SiteIsQueued)
        {
            builder.AddMarkupContent(29, "<svg class=\"scan-ring\" viewBox=\"0 0 26 26\" style=\"animation: scanQueued 2s ease-in-out infinite;\"><circle cx=\"13\" cy=\"13\" r=\"13\" fill=\"none\" stroke=\"var(--border-primary)\" stroke-width=\"2\"></circle></svg>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\r\n    ");
        builder.OpenElement(31, "span");
        builder.AddAttribute(32, "class", "site-name");
        builder.AddContent(33, Site.SiteName);
        builder.CloseElement();
        builder.CloseElement();

        // The tooltip is a sibling placed after the row div, at a fixed left edge and a top taken
        // from the hover's ClientY.
        if (_tooltipVisible)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sidebar-tooltip");
            builder.AddAttribute(36, "style", "top:" + _tooltipY + "px;left:" + TooltipLeftPx + "px;");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "tt-name");
            builder.AddContent(39, Site.SiteName);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(Site.SiteUrl))
            {
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "tt-url");
                builder.AddContent(42, Site.SiteUrl);
                builder.CloseElement();
            }
            if (_libraries.Count > 0)
            {
                // Newest LastScanned; with no values, DefaultIfEmpty() yields default(DateTime),
                // which the check further down hides.
                var lastScanned = _libraries.Where(l => l.LastScanned.HasValue)
                    .Select(l => l.LastScanned!.Value)
                    .DefaultIfEmpty()
                    .Max();
                // Each library prefers ItemCount over FileCount, and QuotaUsedBytes over
                // TotalBytes. Example: ItemCount null with FileCount 40, plus ItemCount 5, gives
                // 45.
                long fileCount = _libraries.Sum(l => l.ItemCount ?? l.FileCount);
                long totalBytes = _libraries.Sum(l => l.QuotaUsedBytes ?? l.TotalBytes);
                var libraryCount = _libraries.Count;
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "tt-stats");
                if (fileCount > 0)
                {
                    builder.OpenElement(45, "span");
                    builder.AddContent(46, fileCount.ToString("N0"));
                    builder.AddContent(47, " files");
                    builder.CloseElement();
                }
                if (totalBytes > 0)
                {
                    builder.OpenElement(48, "span");
                    builder.AddContent(49, FenneRia.Helpers.FileSizeFormatter.FormatAllowZero(totalBytes));
                    builder.CloseElement();
                }
                if (libraryCount > 0)
                {
                    builder.OpenElement(50, "span");
                    builder.AddContent(51, libraryCount);
                    builder.AddContent(52, " ");
                    builder.AddContent(53, libraryCount == 1 ? "library" : "libraries");
                    builder.CloseElement();
                }
                if (lastScanned != default)
                {
                    builder.OpenElement(54, "span");
                    builder.AddContent(55, "Scanned ");
                    // Formatted with the current culture, for example a month abbreviation and a
                    // day number.
                    builder.AddContent(56, lastScanned.ToString("MMM d"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Library rows come from _libraries, which Toggle fills on the first expand if the eager
        // load left it empty.
        if (IsExpanded)
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "site-children");
            builder.AddAttribute(59, "role", "group");
            foreach (var library in _libraries)
            {
                builder.OpenComponent<LibraryNode>(60);
                builder.AddComponentParameter(61, "Library", library);
                builder.AddComponentParameter(62, "Site", Site);
                builder.CloseComponent();
            }
            builder.OpenComponent<RecycleBinNode>(63);
            builder.AddComponentParameter(64, "Site", Site);
            // Read from the sites service on every render of the expanded node.
            builder.AddComponentParameter(65, "Count", Sites.RecycleBinCount(Site.SiteId));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Starts a 600 ms delay on the thread pool. The continuation runs even when the delay is
    /// cancelled, so the token check is what stops a stale show. A surviving show sets the position
    /// 20 px above the pointer and renders through InvokeAsync.
    /// </summary>
    private void ShowTooltip(MouseEventArgs e)
    {
        _tooltipDelayCts?.Cancel();
        _tooltipDelayCts = new();
        var ct = _tooltipDelayCts.Token;
        var y = (int)e.ClientY;
        Task.Delay(600, ct).ContinueWith(_ =>
        {
            if (!ct.IsCancellationRequested)
            {
                _tooltipY = y - 20;
                _tooltipVisible = true;
                _ = InvokeAsync(StateHasChanged);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Cancels any pending show; the re-render after this event handler then removes a visible
    /// tooltip.
    /// </summary>
    private void HideTooltip(MouseEventArgs e)
    {
        _tooltipDelayCts?.Cancel();
        _tooltipVisible = false;
    }

    /// <summary>
    /// All three subscriptions are removed in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        State.OnChange += OnStateChanged;
        Jobs.OnChange += OnStateChanged;
        Jobs.JobCompleted += OnJobCompleted;
        // Eager-load libraries at init so the site row shows its status dot +
        // aggregate freshness ring on the first paint, without requiring an expand.
        _ = LoadLibrariesEagerAsync();
    }

    /// <summary>
    /// Runs fire-and-forget, so failures are logged at Debug and swallowed; a render is requested
    /// only when the list was replaced.
    /// </summary>
    private async Task LoadLibrariesEagerAsync()
    {
        try
        {
            var changed = await LoadLatestLibrariesAsync();
            if (changed) await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) { Log.Debug(ex, "Eager library load failed for {SiteId}", Site.SiteId); }
    }

    private void OnStateChanged() => _render.Notify();

    /// <summary>
    /// InvokeAsync runs the handler on the component's dispatcher, where _libraries and the
    /// generation counter are changed.
    /// </summary>
    private void OnJobCompleted(CompletedJob job) => _ = InvokeAsync(() => HandleJobCompleted(job));

    /// <summary>
    /// Only scan jobs with a drive id that update the drive summary matter. A job that carries a
    /// SiteId is matched against this site directly; otherwise the drive is resolved to its site.
    /// </summary>
    private void HandleJobCompleted(CompletedJob job)
    {
        if (!string.Equals(job.JobType, "Scan", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(job.DriveId) ||
            !job.UpdatesDriveSummary)
            return;

        if (!string.IsNullOrWhiteSpace(job.SiteId))
        {
            if (string.Equals(job.SiteId, Site.SiteId, StringComparison.OrdinalIgnoreCase))
                _ = ReloadLibrariesAsync();
            return;
        }

        _ = ReloadCompletedDriveAsync(job.DriveId);
    }

    /// <summary>
    /// A drive already in _libraries reloads at once. An unknown drive, such as a newly added
    /// library, is looked up through GetSitesByDriveIds and reloads only if its site (Item1) is
    /// this one.
    /// </summary>
    private async Task ReloadCompletedDriveAsync(string driveId)
    {
        try
        {
            if (!_libraries.Any(l => string.Equals(l.DriveId, driveId, StringComparison.OrdinalIgnoreCase)))
            {
                var site = await Task.Run(() => Sites.GetSitesByDriveIds([driveId]));
                if (!site.TryGetValue(driveId, out var entry) || !string.Equals(entry.Item1, Site.SiteId, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            await ReloadLibrariesAsync();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Library reload after completed scan failed for {SiteId}", Site.SiteId);
        }
    }

    private async Task ReloadLibrariesAsync()
    {
        try
        {
            var changed = await LoadLatestLibrariesAsync();
            if (changed) await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex) { Log.Debug(ex, "Library reload after scan failed for {SiteId}", Site.SiteId); }
    }

    /// <summary>
    /// Example: load A takes generation 1 and load B takes 2; when A returns, 1 != 2, so A's result
    /// is dropped. An empty result is also dropped, which keeps the previous list. Returns true
    /// only when _libraries was replaced.
    /// </summary>
    private async Task<bool> LoadLatestLibrariesAsync()
    {
        var generation = ++_libraryLoadGeneration;
        var libs = await Task.Run(() => Sites.LoadLibrariesAsync(Site.SiteId));
        if (generation != _libraryLoadGeneration || libs.Count == 0)
            return false;

        _libraries = libs;
        return true;
    }

    /// <summary>
    /// Flips the expansion and loads libraries only when expanding with none loaded; an empty
    /// result leaves the list empty, so the next expand tries again. The event pipeline re-renders
    /// after the task completes.
    /// </summary>
    private async Task Toggle()
    {
        if (_isLoading) return;
        IsExpanded = !IsExpanded;
        if (IsExpanded && _libraries.Count == 0)
        {
            _isLoading = true;
            try { await LoadLatestLibrariesAsync(); } finally { _isLoading = false; }
        }
    }

    /// <summary>
    /// Handles exactly the keys listed in data-prevent-keys: Enter and Space toggle, ArrowRight
    /// only expands, ArrowLeft only collapses, and Up or Down hand movement to the parent.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "Enter" or " ":
                await Toggle();
                break;
            case "ArrowRight" when IsExpanded:
                // Already expanded - do nothing (children handle their own navigation)
                break;
            case "ArrowRight":
                await Toggle();
                break;
            case "ArrowLeft" when IsExpanded:
                await Toggle();
                break;
            case "ArrowLeft":
                break;
            case "ArrowDown":
                await OnCursorMove.InvokeAsync("down");
                break;
            case "ArrowUp":
                await OnCursorMove.InvokeAsync("up");
                break;
        }
    }

    /// <summary>
    /// Without a bound delegate nothing is invoked.
    /// </summary>
    private Task HandleFocusIn()
        => OnFocused.HasDelegate ? OnFocused.InvokeAsync(Site.SiteId) : Task.CompletedTask;

    /// <summary>
    /// Lets a parent move focus to this row directly, without changing FocusSignal.
    /// </summary>
    public ValueTask FocusAsync() => _rootRef.FocusAsync();

    // Tracks the focus signal seen on the previous render so that auto-focus
    // fires only when the parent explicitly bumps the counter.
    private int _lastFocusSignal;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus only when the parent bumps FocusSignal — NOT every time this
        // node re-renders.
        if (IsKeyboardActive && FocusSignal != _lastFocusSignal)
        {
            _lastFocusSignal = FocusSignal;
            // A focus failure is ignored, and the signal still counts as consumed.
            try { await _rootRef.FocusAsync(); } catch { }
        }
    }

    // ── Context menu ──────────────────────────────────────────────────────

    private void ShowSiteContextMenu(MouseEventArgs e)
    {
        // The pin state is read when the menu opens, and that snapshot decides both the label and
        // which action TogglePinAsync takes.
        var isPinned = Sites.IsPinned(Site.SiteId);
        var items = new List<ContextMenuItem>
        {
            new("Browse Site", () => BrowseSite()),
        };
        // The SharePoint entry is offered only when the site has a URL.
        if (!string.IsNullOrEmpty(Site.SiteUrl))
            items.Add(new("Open in SharePoint", () => OpenInSharePointAsync()));
        items.Add(ContextMenuItem.Sep());
        items.Add(new(isPinned ? "Unpin" : "Pin", () => TogglePinAsync(isPinned)));
        items.Add(ContextMenuItem.Sep());
        items.Add(new("Scan All Libraries", () => ScanSiteAsync(ScanDepth.Incremental, "Scan")));
        items.Add(new("Full Rescan", () => ScanSiteAsync(ScanDepth.Full, "Full rescan")));
        items.Add(BuildAddToGroupItem(kind: "site", driveId: null));
        Menu.Show(e.ClientX, e.ClientY, items);
    }

    /// <summary>
    /// Builds one child entry per current group, then a separator if any group exists, then "New
    /// group…". The kind and driveId values are passed unchanged to AddMemberAsync.
    /// </summary>
    private ContextMenuItem BuildAddToGroupItem(string kind, string? driveId)
    {
        var children = new List<ContextMenuItem>();
        foreach (var g in SiteGroups.Groups)
        {
            // Copied into per-iteration locals so that each entry's lambda adds to its own group.
            var groupId = g.Id;
            var groupName = g.Name;
            children.Add(new ContextMenuItem(groupName, async () =>
            {
                try
                {
                    await SiteGroupRepo.AddMemberAsync(groupId, kind, Site.SiteId, driveId);
                    // Reloads the shared group state after the add, so later menus see the new
                    // membership.
                    await SiteGroups.ReloadAsync();
                    Toasts.Success($"Added to “{groupName}”.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "AddMember failed (group {GroupId}, site {SiteId})", groupId, Site.SiteId);
                    Toasts.Error("Add to group failed.");
                }
            }));
        }
        if (children.Count > 0)
            children.Add(ContextMenuItem.Sep());
        children.Add(new ContextMenuItem("New group…", () =>
        {
            Nav.NavigateTo("/settings?tab=groups", forceLoad: false);
            return Task.CompletedTask;
        }));
        return ContextMenuItem.WithSubmenu("Add to group", children);
    }

    /// <summary>
    /// The URL is copied to a local before the await, and a false result from the launcher gives a
    /// warning and a toast.
    /// </summary>
    private async Task OpenInSharePointAsync()
    {
        if (string.IsNullOrEmpty(Site.SiteUrl)) return;
        var url = Site.SiteUrl;
        var ok = await Launcher.CallAsync(l => l.Open(url));
        if (!ok)
        {
            Log.Warning("Open in SharePoint failed for {SiteId}", Site.SiteId);
            Toasts.Error("Open failed.");
        }
    }

    /// <summary>
    /// The label appears only in the failure toast; success gives no feedback here.
    /// </summary>
    private async Task ScanSiteAsync(ScanDepth depth, string label)
    {
        try
        {
            await Scans.ScanSitesAsync([Site.SiteId], depth);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Site scan failed to queue for {SiteId}", Site.SiteId);
            Toasts.Error($"{label} could not start");
        }
    }

    /// <summary>
    /// Uses the Site parameter's Libraries, not the loaded _libraries. It opens the first library
    /// through a summary row holding only DriveId, ListId and DisplayName, or the location chooser
    /// when the site has no libraries.
    /// </summary>
    private async Task BrowseSite()
    {
        var firstLib = Site.Libraries.FirstOrDefault();
        if (firstLib is not null)
        {
            await Workspace.ExecuteAsync(new OpenLibraryWorkspace(
                Site,
                new LibrarySummaryRowData
                {
                    DriveId = firstLib.DriveId,
                    ListId = firstLib.ListId,
                    DisplayName = firstLib.LibraryName
                },
                Activate: true));
        }
        else
        {
            await Workspace.ExecuteAsync(new ChooseWorkspaceLocation());
        }
    }

    /// <summary>
    /// The argument is the pin state captured when the menu opened, not a fresh read.
    /// </summary>
    private async Task TogglePinAsync(bool isCurrentlyPinned)
    {
        try
        {
            if (isCurrentlyPinned)
                await Sites.UnpinAsync(Site.SiteId);
            else
                await Sites.PinAsync(Site.SiteId);

            Toasts.Info(isCurrentlyPinned ? $"Unpinned {Site.SiteName}" : $"Pinned {Site.SiteName}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Pin toggle failed for {SiteId}", Site.SiteId);
            Toasts.Error("Pin toggle failed");
        }
    }



    // ── Pin drag-to-reorder ───────────────────────────────────────────────
    private static string? _draggingSiteId; // shared across pinned rows for drop target list

    /// <summary>
    /// Only pinned rows start a reorder; the id goes into the static field that every row reads on
    /// drop.
    /// </summary>
    private void OnDragStart(DragEventArgs e)
    {
        if (!IsPinned) return;
        _draggingSiteId = Site.SiteId;
    }

    private void OnDragOver(DragEventArgs e)
    {
    }

    /// <summary>
    /// Ignores drops on unpinned rows, drops with no drag in progress, and drops on the row itself.
    /// It clears the shared id before awaiting the reorder, so the same drag cannot trigger a
    /// second reorder.
    /// </summary>
    private async Task OnDrop(DragEventArgs e)
    {
        if (!IsPinned || _draggingSiteId == null) return;
        if (string.Equals(_draggingSiteId, Site.SiteId, StringComparison.OrdinalIgnoreCase)) return;

        var dragId = _draggingSiteId;
        _draggingSiteId = null;
        try
        {
            // Moves the dragged pin relative to this row's site; failures are logged only, with no
            // toast.
            await Sites.ReorderPinAsync(dragId, Site.SiteId);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Pin reorder failed");
        }
    }

    /// <summary>
    /// Clears the shared id after any drag, including one dropped outside a pinned row.
    /// </summary>
    private void OnDragEnd(DragEventArgs e)
    {
        _draggingSiteId = null;
    }

    /// <summary>
    /// Detaches the handlers added in OnInitialized, so that the shared state and job services stop
    /// calling into a removed node.
    /// </summary>
    public void Dispose()
    {
        State.OnChange -= OnStateChanged;
        Jobs.OnChange -= OnStateChanged;
        Jobs.JobCompleted -= OnJobCompleted;
        _render.Dispose();
    }
}
