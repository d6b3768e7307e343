/*
 * Shows the current site's recycle bin as a tree that can be filtered, sorted and selected, and
 * lets the user restore, permanently delete or empty items. A load first tries a cached snapshot.
 * If that misses, it fetches the first page from the bin service, puts it on screen, and streams
 * the remaining pages in a detached loop. Every load bumps a generation counter, and each await
 * re-checks it along with the disposed flag, so results from an older load are dropped. All views
 * are derived from the flat `_allLoaded` list by `RebuildView`. App-state changes arrive through
 * `OnStateChanged`, which notifies a `RenderCoalescer` that calls back into `ApplyLocationAsync`.
 */
using System.Globalization;
using FenneRia.Async;
using FenneRia.Common.Models;
using FenneRia.Components.Common;
using FenneRia.Components.FileBrowser;
using FenneRia.Components.FileManager.Search;
using FenneRia.Integration.Graph;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using Serilog;

namespace FenneRia.Pages;

[Route("/recycle-bin")]
public class RecycleBin : ComponentBase, IDisposable
{
    /// <summary>
    /// The remaining injected properties follow the same pattern: the container fills them, so they
    /// are non-null from `OnInitializedAsync` onward.
    /// </summary>
    [Inject] private SearchState SearchState { get; set; } = default!;
    [Inject] private IRecycleBinCacheService BinCache { get; set; } = default!;
    [Inject] private BrowseStatsState Stats { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IRecycleBinRestoreService Restore { get; set; } = default!;
    [Inject] private IRecycleBinService Bin { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;

    /// <summary>
    /// Derived view: the location-, search- and user-filtered, sorted items arranged by
    /// `BuildHierarchy`. It is replaced on every `RebuildView` and is never edited directly.
    /// </summary>
    private List<RecycleBinItem> _tree = new();
    /// <summary>
    /// Flat list of every item fetched for the site and date range. Background pages append here,
    /// and restore and purge remove from here. This is the source for the view, the stats and the
    /// cache snapshot.
    /// </summary>
    private List<RecycleBinItem> _allLoaded = new();
    private RecycleBinItem? _selectedItem;
    private bool _loading;
    private bool _loadingMore;
    private DateTime? _dateFrom;
    private DateTime? _dateTo;
    private string? _search;
    private string _sortColumn = "deleted";
    private bool _sortAsc;
    /// <summary>
    /// Selected item ids, compared ignoring case so ids from the grid match those from the service
    /// regardless of casing.
    /// </summary>
    private HashSet<string> _selectedIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Continuation token for the next page. Null together with `_binExhausted` means there is
    /// nothing left to fetch.
    /// </summary>
    private string? _continuation;
    private bool _binExhausted;
    private int _loadProgress;
    /// <summary>Cache freshness TTL in minutes, used when no date range is set.</summary>
    private const int CacheTtlMinutes = 120;
    /// <summary>
    /// Items requested per page, both for the first page and for each background page.
    /// </summary>
    private const int PageSize = 500;

    private bool _busyRestore;
    private bool _busyPurge;
    private bool _busyEmpty;
    private bool _purgeConfirmOpen;
    private bool _emptyConfirmOpen;
    /// <summary>
    /// Ids that the open purge confirmation will delete. The modal's body text shows their count.
    /// </summary>
    private IReadOnlyList<string> _pendingPurgeIds = Array.Empty<string>();
    private bool _disposed;
    private int _generation;          // cancels stale async fetches on re-load
    private string? _lastSiteId;
    private string? _lastLocationKey;
    /// <summary>
    /// Built in the constructor with `InvokeAsync` and `ApplyLocationAsync`, so app-state
    /// notifications reach `ApplyLocationAsync` through it.
    /// </summary>
    private readonly RenderCoalescer _render;

    public RecycleBin()
    {
        _render = new RenderCoalescer(InvokeAsync, ApplyLocationAsync);
    }

    // ------------------------------------------------------------------ render

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The two confirmation modals are added after this root div, outside the site check, so
        // they exist in the tree whether or not a site is selected.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recycle-bin-page flex-1 flex flex-col min-h-0");
        if (State.CurrentSite is null)
        {
            builder.OpenComponent<EmptyState>(2);
            builder.AddComponentParameter(3, "Title", "Select a library");
            builder.AddComponentParameter(4, "Body", "Choose a site and library from the sidebar");
            builder.CloseComponent();
        }
        else
        {
            // `SectionContent` pushes the header buttons and filter bar into whichever
            // `SectionOutlet` uses the same section name. They appear only while a site is
            // selected.
            builder.OpenComponent<SectionContent>(5);
            builder.AddComponentParameter(6, "SectionName", "view-actions");
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildViewActions);
            builder.CloseComponent();

            builder.OpenComponent<SectionContent>(8);
            builder.AddComponentParameter(9, "SectionName", "view-context");
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildViewContext);
            builder.CloseComponent();

            builder.AddMarkupContent(11,
                "<div class=\"recycle-bin-explanation\" style=\"padding:8px 16px;font-size:11px;color:var(--text-muted);background:var(--bg-app);border-bottom:1px solid var(--border-primary);\">" +
                "Items in the recycle bin can be restored or permanently deleted. They continue to occupy storage and inflate the SharePoint index until purged." +
                "</div>");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "flex flex-1 overflow-hidden min-h-0");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "flex-1 flex flex-col overflow-hidden min-h-0");
            // The spinner shows only during the first page. Later pages stream in while the grid
            // is already visible.
            if (_loading)
            {
                builder.OpenComponent<LoadingPlaceholder>(16);
                builder.AddComponentParameter(17, "Label", LoadingLabel);
                builder.CloseComponent();
            }
            else if (_tree.Count == 0)
            {
                builder.OpenComponent<EmptyState>(18);
                builder.AddComponentParameter(19, "Title", "Recycle bin is empty");
                builder.AddComponentParameter(20, "Body", "Deleted items will appear here for 93 days before SharePoint purges them automatically.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "style", "flex:1;overflow:auto;min-height:0;");
                builder.OpenComponent<RecycleBinGrid>(23);
                builder.AddComponentParameter(24, "Tree", (IReadOnlyList<RecycleBinItem>)_tree);
                builder.AddComponentParameter(25, "SelectedIds", (IReadOnlyCollection<string>)_selectedIds);
                builder.AddComponentParameter(26, "SelectedIdsChanged",
                    EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, OnGridSelectionChanged));
                builder.AddComponentParameter(27, "SortColumn", _sortColumn);
                builder.AddComponentParameter(28, "SortAsc", _sortAsc);
                builder.AddComponentParameter(29, "OnSortChanged", EventCallback.Factory.Create<string>(this, OnSortChanged));
                builder.AddComponentParameter(30, "OnRowClick", EventCallback.Factory.Create<RecycleBinItem>(this, HandleRowClick));
                builder.AddComponentParameter(31, "OnRestoreRequested",
                    EventCallback.Factory.Create<IReadOnlyList<string>>(this, RestoreIdsAsync));
                builder.AddComponentParameter(32, "OnPurgeRequested",
                    EventCallback.Factory.Create<IReadOnlyList<string>>(this, OpenPurgeIds));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "style", "display:flex;align-items:center;gap:12px;padding:6px 16px;border-top:1px solid var(--border-primary);font-size:11px;color:var(--text-muted);flex-shrink:0;");
                // While pages are still streaming, the footer shows how many raw items have been
                // loaded so far rather than the view's count.
                if (!_binExhausted)
                {
                    builder.OpenElement(35, "span");
                    builder.AddContent(36, "Fetching bin contents… ");
                    builder.AddContent(37, _allLoaded.Count);
                    builder.AddContent(38, " loaded");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(39, "span");
                    builder.AddContent(40, _tree.Count);
                    builder.AddContent(41, " item");
                    builder.AddContent(42, _tree.Count == 1 ? "" : "s");
                    builder.AddContent(43, _dateFrom.HasValue || _dateTo.HasValue ? " (within range)" : "");
                    builder.CloseElement();
                }
                // Background pages append to `_allLoaded` without rebuilding the view, so the
                // loaded count can run ahead of `_renderedOfLoaded`. This button rebuilds on
                // demand to show the difference. For example, 500 rendered and 1500 loaded shows
                // "Show 1000 newly loaded".
                if (_allLoaded.Count > _renderedOfLoaded)
                {
                    builder.OpenComponent<Button>(44);
                    builder.AddComponentParameter(45, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(46, "Size", Button.ButtonSize.Large);
                    builder.AddComponentParameter(47, "Class", "rb-loadmore-compact");
                    builder.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        RebuildView();
                        StateHasChanged();
                    }));
                    builder.AddComponentParameter(49, "ChildContent", (RenderFragment)(content =>
                    {
                        content.AddContent(0, "Show ");
                        content.AddContent(1, _allLoaded.Count - _renderedOfLoaded);
                        content.AddContent(2, " newly loaded");
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenComponent<RecycleBinDetailPanel>(50);
            builder.AddComponentParameter(51, "Item", _selectedItem);
            builder.AddComponentParameter(52, "OnClose", EventCallback.Factory.Create(this, CloseDetail));
            builder.AddComponentParameter(53, "OnRestore", EventCallback.Factory.Create<RecycleBinItem>(this, DetailRestoreAsync));
            builder.AddComponentParameter(54, "OnPurge", EventCallback.Factory.Create<RecycleBinItem>(this, DetailPurgeAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<ConfirmModal>(55);
        builder.AddComponentParameter(56, "IsOpen", _purgeConfirmOpen);
        builder.AddComponentParameter(57, "Title", "Delete permanently");
        builder.AddComponentParameter(58, "Body", $"Permanently delete {_pendingPurgeIds.Count} item(s)? This cannot be undone.");
        builder.AddComponentParameter(59, "ConfirmLabel", "Delete");
        builder.AddComponentParameter(60, "Danger", true);
        builder.AddComponentParameter(61, "Busy", _busyPurge);
        builder.AddComponentParameter(62, "OnConfirm", EventCallback.Factory.Create(this, ConfirmPurgeAsync));
        // Cancelling clears the pending ids so a later confirm cannot act on this stale set.
        builder.AddComponentParameter(63, "OnCancel", EventCallback.Factory.Create(this, () =>
        {
            _purgeConfirmOpen = false;
            _pendingPurgeIds = new List<string>();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ConfirmModal>(64);
        builder.AddComponentParameter(65, "IsOpen", _emptyConfirmOpen);
        builder.AddComponentParameter(66, "Title", "Empty Recycle Bin");
        builder.AddComponentParameter(67, "Body", "Permanently delete ALL items in this site's recycle bin (first-stage)? This cannot be undone.");
        builder.AddComponentParameter(68, "ConfirmLabel", "Empty Bin");
        builder.AddComponentParameter(69, "Danger", true);
        builder.AddComponentParameter(70, "Busy", _busyEmpty);
        builder.AddComponentParameter(71, "OnConfirm", EventCallback.Factory.Create(this, EmptyBinAsync));
        builder.AddComponentParameter(72, "OnCancel", EventCallback.Factory.Create(this, () => { _emptyConfirmOpen = false; }));
        builder.CloseComponent();
    }

    private void BuildViewActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "view-header-actions");
        // Selection info appears only when at least one id is selected.
        if (_selectedIds.Count > 0)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "vh-selection-info text-[11px]");
            builder.AddAttribute(4, "style", "color:var(--text-muted);margin-right:var(--sp-2);white-space:nowrap;");
            builder.AddContent(5, _selectedIds.Count);
            builder.AddContent(6, " selected");
            builder.CloseElement();
        }
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "view-header-btn-group");

        builder.OpenComponent<Button>(9);
        builder.AddComponentParameter(10, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(11, "Size", Button.ButtonSize.Default);
        builder.AddComponentParameter(12, "Title", "Refresh");
        builder.AddComponentParameter(13, "Disabled", _loading);
        // `forceFresh: true` skips the cache check in `LoadAsync` and always refetches from the
        // service.
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadAsync(forceFresh: true)));
        builder.AddComponentParameter(15, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(0,
            "<svg fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><polyline points=\"23 4 23 10 17 10\"></polyline><polyline points=\"1 20 1 14 7 14\"></polyline><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>")));
        builder.CloseComponent();

        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(18, "Size", Button.ButtonSize.Default);
        builder.AddComponentParameter(19, "Title", "Advanced Search deleted files");
        builder.AddComponentParameter(20, "AriaLabel", "Advanced Search deleted files");
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAdvancedSearch));
        builder.AddComponentParameter(22, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(0,
            "<svg fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M21 21l-6-6m2-5a7 7 0 11-14 0 7 7 0 0114 0z\"></path></svg>")));
        // Keeps a reference to this button so `OpenAdvancedSearch` can pass its element as an
        // anchor.
        builder.AddComponentReferenceCapture(23, value => _advancedSearchButton = (Button)value);
        builder.CloseComponent();

        builder.OpenComponent<Button>(24);
        builder.AddComponentParameter(25, "Variant", Button.ButtonVariant.Primary);
        builder.AddComponentParameter(26, "Size", Button.ButtonSize.Default);
        builder.AddComponentParameter(27, "Disabled", _selectedIds.Count == 0 || _busyRestore);
        builder.AddComponentParameter(28, "Title", "Restore selected");
        // `ToList` takes a snapshot of the selection, because `RestoreIdsAsync` later removes ids
        // from `_selectedIds` while processing.
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RestoreIdsAsync(_selectedIds.ToList())));
        builder.AddComponentParameter(30, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(0,
            "<svg fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><polyline points=\"23 4 23 10 17 10\"></polyline><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10\"></path></svg>")));
        builder.CloseComponent();

        builder.OpenComponent<Button>(31);
        builder.AddComponentParameter(32, "Variant", Button.ButtonVariant.Danger);
        builder.AddComponentParameter(33, "Size", Button.ButtonSize.Default);
        builder.AddComponentParameter(34, "Disabled", _selectedIds.Count == 0 || _busyPurge);
        builder.AddComponentParameter(35, "Title", "Delete permanently");
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPurgeSelected));
        builder.AddComponentParameter(37, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(0,
            "<svg fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><path d=\"M19 7l-.867 12.142A2 2 0 0116.138 21H7.862a2 2 0 01-1.995-1.858L5 7m5 4v6m4-6v6m1-10V4a1 1 0 00-1-1h-4a1 1 0 00-1 1v3M4 7h16\"></path></svg>")));
        builder.CloseComponent();

        builder.OpenComponent<Button>(38);
        builder.AddComponentParameter(39, "Variant", Button.ButtonVariant.Danger);
        builder.AddComponentParameter(40, "Size", Button.ButtonSize.Default);
        // Empty bin is disabled when the view shows nothing. Because this is based on the filtered
        // view, an active filter that hides every item also disables it.
        builder.AddComponentParameter(41, "Disabled", _tree.Count == 0 || _busyEmpty);
        builder.AddComponentParameter(42, "Title", "Empty bin");
        builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenEmptyBin));
        builder.AddComponentParameter(44, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(0,
            "<svg fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6l-2 14a2 2 0 01-2 2H9a2 2 0 01-2-2L5 6\"></path><path d=\"M10 11v6M14 11v6\"></path><path d=\"M9 6V4a2 2 0 012-2h2a2 2 0 012 2v2\"></path></svg>")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildViewContext(RenderTreeBuilder builder)
    {
        const string inputStyle = "background: var(--bg-input); border: 1px solid var(--border-primary); color: var(--text-primary);";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;align-items:center;gap:10px;margin-left:14px;min-width:0;");
        builder.AddMarkupContent(2, "<div class=\"vh-sep\" style=\"margin-right:4px;\"></div>");
        builder.AddMarkupContent(3, "<label style=\"font-size:11px;color:var(--text-muted);flex-shrink:0;\">From:</label>");

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "date");
        builder.AddAttribute(6, "class", "h-7 rounded-md px-2 text-xs focus:outline-none");
        builder.AddAttribute(7, "style", inputStyle);
        // Dates are formatted and parsed as yyyy-MM-dd in the invariant culture, which is the
        // format an HTML date input uses.
        builder.AddAttribute(8, "value", BindConverter.FormatValue(_dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // A change to a date bound triggers a full `ReloadAsync`, because date filtering happens
        // on the server.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this,
            (Func<DateTime?, Task>)(async value =>
            {
                _dateFrom = value;
                await ReloadAsync();
            }),
            _dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks `value` as the attribute this `onchange` binder keeps updated, so Blazor treats
        // the input as two-way bound.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(10, "<label style=\"font-size:11px;color:var(--text-muted);flex-shrink:0;\">To:</label>");

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "date");
        builder.AddAttribute(13, "class", "h-7 rounded-md px-2 text-xs focus:outline-none");
        builder.AddAttribute(14, "style", inputStyle);
        builder.AddAttribute(15, "value", BindConverter.FormatValue(_dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this,
            (Func<DateTime?, Task>)(async value =>
            {
                _dateTo = value;
                await ReloadAsync();
            }),
            _dateTo, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(17, "<label style=\"font-size:11px;color:var(--text-muted);flex-shrink:0;\">Deleted by:</label>");

        builder.OpenElement(18, "select");
        builder.AddAttribute(19, "class", "h-7 rounded-md px-2 text-xs");
        builder.AddAttribute(20, "style", inputStyle + "max-width:180px;");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(_deletedByFilter));
        // The user filter is client-side only: a change just rebuilds the view from `_allLoaded`,
        // with no fetch.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this,
            (Func<string?, Task>)(value =>
            {
                _deletedByFilter = value ?? "";
                OnViewChanged();
                return Task.CompletedTask;
            }),
            _deletedByFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(23, "option");
        // The empty-value option maps to "", which `RebuildView` treats as no user filter.
        builder.AddAttribute(24, "value");
        builder.AddContent(25, "All users");
        builder.CloseElement();
        // Options come from the distinct non-blank `DeletedByName` values in everything loaded so
        // far, so the list grows as background pages arrive.
        foreach (var user in DeletedByUsers)
        {
            builder.OpenElement(26, "option");
            builder.AddAttribute(27, "value", user);
            builder.AddContent(28, user);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before the first load so location changes during the load are not missed.
        State.OnChange += OnStateChanged;

        // Records the starting site so that the first `ApplyLocationAsync` does not see a site
        // change and trigger a second load.
        _lastSiteId = State.CurrentSite?.SiteId;

        await LoadAsync(forceFresh: false);
    }

    /// <summary>
    /// Initial load with the 120-minute cache in front of the network:
    /// no date range and a fresh cached snapshot → render instantly and skip
    /// Graph entirely; otherwise (date filters / stale cache) fetch fresh.
    /// Cache-read failures degrade to a live fetch.
    /// </summary>
    private async Task LoadAsync(bool forceFresh)
    {
        var site = State.CurrentSite;
        // With no site or no URL, `ReloadAsync` handles both cases: it clears the view for a null
        // site, or shows a toast for a missing URL.
        if (site is null || string.IsNullOrEmpty(site.SiteUrl))
        {
            await ReloadAsync();   // let reload show its own state
            return;
        }

        // The cache is consulted only when no date range is set, because the cached snapshot
        // covers the whole bin, and only when the caller did not ask for a fresh fetch.
        if (!forceFresh && _dateFrom is null && _dateTo is null)
        {
            try
            {
                // Captures the generation before the await, so a newer load that starts during the
                // cache read makes this result stale.
                var generation = _generation;
                var siteUrl = site.SiteUrl;
                var cached = await BinCache.CallAsync(
                    cache => cache.GetCachedSiteBin(siteUrl, CacheTtlMinutes));
                if (_disposed || generation != _generation)
                {
                    return; // navigated away while loading
                }

                // A missing or empty snapshot counts as a miss and falls through to a live fetch.
                if (cached?.Items is { Count: > 0 })
                {
                    // Adopt the snapshot and rebuild the view.
                    _generation++;          // a stale fresh-fetch must not clobber this
                    _loadingMore = false;   // overlap guard: nothing is running now
                    _loading = false;
                    _allLoaded = cached.Items;
                    _continuation = null;
                    // A cached snapshot is treated as complete: no continuation, and no background
                    // loop is started.
                    _binExhausted = true;
                    if (_selectedItem is not null &&
                        !_allLoaded.Any(i => i.Id == _selectedItem.Id))
                    {
                        _selectedItem = null;
                    }
                    RebuildView();
                    UpdateFooterStats();
                    // Nothing is being enumerated on this path, so the app-wide enumerating flag
                    // is cleared.
                    State.SetRecycleBinEnumerating(null);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Recycle bin cache read failed; falling back to live fetch");
            }
        }

        // Reached on a forced refresh, with a date range, on a cache miss or empty snapshot, or
        // after a cache error.
        await ReloadAsync();
    }

    /// <summary>Keep the bin scoped to the library (and folder path) currently
    /// selected in the app state.</summary>
    private IEnumerable<RecycleBinItem> ApplyLocationFilter(IEnumerable<RecycleBinItem> q)
    {
        // With no library selected, every loaded item passes.
        var library = State.CurrentLibrary;
        if (library is null)
        {
            return q;
        }

        var path = State.CurrentPath;
        if (!string.IsNullOrEmpty(path))
        {
            // Folder scoping is a case-insensitive substring match on slash-wrapped segments. For
            // example, path "Reports/Q1/" gives needle "/Reports/Q1", and DirName
            // "sites\x\Docs\Reports\Q1\Sub" becomes "/sites/x/Docs/Reports/Q1/Sub/", which
            // contains "/Reports/Q1/" and is kept. Wrapping in slashes stops "Q1" from matching
            // "Q10".
            var needle = "/" + path.Trim('/');
            return q.Where(i =>
            {
                var hay = "/" + (i.DirName ?? "").Replace('\\', '/').Trim('/') + "/";
                return hay.Contains(needle + "/", StringComparison.OrdinalIgnoreCase);
            });
        }

        // Root of the library: scope by library display name, falling back to
        // everything when nothing matches.
        var libNeedle = "/" + library.DisplayName.Trim('/') + "/";
        var scoped = q.Where(i =>
        {
            var hay = "/" + (i.DirName ?? "").Replace('\\', '/').Trim('/') + "/";
            return hay.Contains(libNeedle, StringComparison.OrdinalIgnoreCase);
        }).ToList();
        // The result is materialized so its count can be checked. An empty match returns the
        // unfiltered sequence instead.
        return scoped.Count > 0 ? scoped : q;
    }

    private void OnStateChanged()
    {
        if (!_disposed)
        {
            _render.Notify();
        }
    }

    private async Task ApplyLocationAsync()
    {
        if (_disposed)
        {
            return;
        }
        // A location key of drive id plus path. A change to either triggers a view rebuild. The
        // key starts as null, so the first call always rebuilds.
        var key = State.CurrentLibrary?.DriveId + "|" + State.CurrentPath;
        if (!string.Equals(key, _lastLocationKey, StringComparison.OrdinalIgnoreCase))
        {
            _lastLocationKey = key;
            RebuildView();
            StateHasChanged();
        }

        var siteId = State.CurrentSite?.SiteId;
        // A site change invalidates the selection and the loaded data, so both are cleared before
        // loading the new site's bin. Site ids are compared ignoring case.
        if (string.Equals(siteId, _lastSiteId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _lastSiteId = siteId;
        _selectedIds.Clear();
        _selectedItem = null;
        await LoadAsync(forceFresh: false);
        StateHasChanged();
    }

    // ------------------------------------------------------------------ load

    private DateTime? FromUtc => _dateFrom is { } d ? DateTime.SpecifyKind(d.Date, DateTimeKind.Utc) : null;
    /// <summary>
    /// Date-picker days are treated as UTC midnights. The upper bound is exclusive and set one day
    /// later, so choosing day D as "To" sends D plus one day at 00:00 UTC, and everything deleted
    /// during D is included.
    /// </summary>
    private DateTime? ToUtcExclusive => _dateTo is { } d ? DateTime.SpecifyKind(d.Date.AddDays(1), DateTimeKind.Utc) : null;

    private async Task ReloadAsync()
    {
        var site = State.CurrentSite;
        // With no site selected, the generation is bumped to orphan any in-flight fetch, and the
        // view is reset to empty.
        if (site is null)
        {
            _generation++;
            _loading = false;
            _loadingMore = false;
            State.SetRecycleBinEnumerating(null);
            _tree = new();
            _allLoaded = new();
            _flatCount = 0;
            return;
        }
        // A missing URL leaves the current state untouched and only reports the error.
        if (string.IsNullOrEmpty(site.SiteUrl))
        {
            Toasts.Error("Site URL missing — cannot query recycle bin.");
            return;
        }

        // Resets everything before fetching, so the spinner and an empty selection show
        // immediately.
        _loading = true;
        _loadingMore = false;
        _allLoaded = new();
        _tree = new();
        _selectedIds.Clear();
        _selectedItem = null;
        _continuation = null;
        _binExhausted = false;
        _loadProgress = 0;
        State.SetRecycleBinEnumerating(site.SiteId);
        // This load's generation. Every later step compares against it and stops if a newer load
        // has started.
        var gen = ++_generation;
        try
        {
            // Fetch one page, render it immediately and hide the spinner,
            // then stream the rest in the background.
            RecycleBinFlatPage? first;
            try
            {
                first = await Bin.FetchFlatPageAsync(site.SiteUrl, FromUtc, ToUtcExclusive, PageSize);
                if (gen != _generation || _disposed)
                {
                    return; // navigated away mid-fetch
                }

                // A null page is treated as an empty, finished bin.
                _allLoaded = first?.Items ?? new();
                _continuation = first?.Continuation;
                _binExhausted = first?.Done ?? true;
                RebuildView();
                if (_selectedItem is not null &&
                    !_allLoaded.Any(i => i.Id == _selectedItem.Id))
                {
                    _selectedItem = null;
                }
                // Updates stats and, if this single page is already the whole unfiltered bin,
                // writes the cache snapshot.
                PersistAndTally(first?.SiteId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to load recycle bin for {SiteUrl}", site.SiteUrl);
                Toasts.Error("Failed to load recycle bin.");
            }
        }
        finally
        {
            // Only the current generation may turn the spinner off. Otherwise a stale load could
            // hide the spinner of a newer one.
            if (gen == _generation)
            {
                _loading = false;   // first response is on screen — spinner off
            }
        }

        // First page is on screen and the spinner is off: stream the remainder
        // in the background on a DETACHED loop.
        if (gen == _generation && !_disposed && !_binExhausted && _continuation is not null)
        {
            // Started without awaiting, so `ReloadAsync` returns as soon as the first page is on
            // screen. `InvokeAsync` runs the loop on the renderer's dispatcher alongside the
            // component's other handlers.
            _ = InvokeAsync(() => PumpRemainingAsync(gen, site.SiteUrl));
        }
        else if (gen == _generation)
        {
            // Initial page was also the whole bin — turn off the enumerating flag.
            State.SetRecycleBinEnumerating(null);
        }
    }

    /// <summary>
    /// Detached background loop for the rest of the bin. Concurrency-guarded;
    /// checks disposal and stale generation every pass; retries failures with
    /// small backoff and gives up after repeated failures.
    /// </summary>
    private async Task PumpRemainingAsync(int gen, string siteUrl)
    {
        // Re-entry guard: if a loop is already running, this call does nothing. `ReloadAsync`
        // resets the flag, so a new load can start its own loop.
        if (_loadingMore)
        {
            return;
        }
        _loadingMore = true;
        try
        {
            var failures = 0;
            // Stops when the component is disposed, a newer load starts, the server reports done,
            // or no continuation is left.
            while (!_disposed && gen == _generation && !_binExhausted && _continuation is not null)
            {
                RecycleBinFlatPage? page = null;
                try
                {
                    page = await Bin.FetchFlatPageAsync(
                        siteUrl, FromUtc, ToUtcExclusive, PageSize, _continuation);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Recycle bin background fetch threw");
                }

                // Re-checked after the await, because disposal or a reload may have happened while
                // the fetch was pending.
                if (_disposed || gen != _generation)
                {
                    return;
                }

                if (page is null)
                {
                    // Back off and retry the SAME continuation rather than give up.
                    failures++;
                    // Backoff is min(10, failures×2) seconds: 2, 4, 6, 8, 10 and 10 for failures
                    // one to six. The seventh consecutive failure ends the loop, keeping whatever
                    // has been loaded.
                    if (failures > 6)
                    {
                        Log.Warning("Recycle bin background drain gave up after {N} failures", failures);
                        break;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(10, failures * 2)));
                    continue;
                }

                failures = 0;
                // Appends to `_allLoaded` without rebuilding the view. The footer's "Show N newly
                // loaded" button then exposes the new items.
                _allLoaded.AddRange(page.Items);
                _continuation = page.Continuation;
                _binExhausted = page.Done;
                // On the final page, `_binExhausted` is now true, so the complete unfiltered list
                // is persisted to the cache.
                PersistAndTally(page.SiteId);
                StateHasChanged();
                if (!_binExhausted)
                {
                    // Short pause between pages to spread out requests to the service.
                    await Task.Delay(150);
                }
                page = null;            // release large list
            }
        }
        finally
        {
            // A loop orphaned by a newer load leaves the flags alone, because they now belong to
            // that load.
            if (gen == _generation)
            {
                _loadingMore = false;
                State.SetRecycleBinEnumerating(null);
                if (!_disposed)
                {
                    StateHasChanged();
                }
            }
        }
    }

    private void RebuildView()
    {
        // Every view is re-derived from the flat list: location scope, name search, deleted-by
        // filter, sort, then hierarchy.
        IEnumerable<RecycleBinItem> q = _allLoaded;
        q = ApplyLocationFilter(q);
        // Date filters are applied server-side, not here.
        if (!string.IsNullOrWhiteSpace(_search))
        {
            q = q.Where(i => i.Name.Contains(_search, StringComparison.OrdinalIgnoreCase));
        }
        // Client-side filter only.
        if (!string.IsNullOrEmpty(_deletedByFilter))
        {
            q = q.Where(i => string.Equals(i.DeletedByName, _deletedByFilter, StringComparison.OrdinalIgnoreCase));
        }
        q = ApplySort(q);
        // Sorting happens before the hierarchy is built, so children keep the sorted order within
        // their parent.
        _tree = BuildHierarchy(q.ToList());
        _flatCount = _allLoaded.Count;
        // Marks everything loaded so far as rendered, which hides the footer's "Show newly loaded"
        // button until more pages arrive.
        _renderedOfLoaded = _allLoaded.Count;
    }

    private static List<RecycleBinItem> BuildHierarchy(List<RecycleBinItem> flat)
    {
        // `Children` is cleared first, because items are reused across rebuilds and would
        // otherwise keep links from a previous filter or sort.
        foreach (var f in flat)
        {
            f.Children = null;
        }

        var nodeIndex = new Dictionary<string, RecycleBinItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in flat.Where(f => f.IsFolder))
        {
            // Each folder is indexed by its own full path, normalized DirName plus "/" plus Name.
            // `TryAdd` keeps the first folder when two share a path.
            nodeIndex.TryAdd(Norm(f.DirName) + "/" + f.Name, f);
        }

        var roots = new List<RecycleBinItem>(flat.Count);
        foreach (var item in flat)
        {
            // An item nests under the folder whose full path equals its normalized DirName. For
            // example, a folder "Docs" in "a/b" has key "a/b/Docs", and a file with DirName
            // "\a\b\Docs\" normalizes to "a/b/Docs" and becomes its child. Items whose parent
            // folder is not in this filtered list stay at the root.
            if (nodeIndex.TryGetValue(Norm(item.DirName), out var parent) && !ReferenceEquals(parent, item))
            {
                (parent.Children ??= new List<RecycleBinItem>()).Add(item);
            }
            else
            {
                roots.Add(item);
            }
        }

        return roots;
    }

    /// <summary>
    /// Converts backslashes to slashes and trims slashes at both ends, so "\a\b\" and "/a/b" both
    /// become "a/b". Null gives "".
    /// </summary>
    internal static string Norm(string? s) => (s ?? "").Replace('\\', '/').Trim('/');

    private IEnumerable<RecycleBinItem> ApplySort(IEnumerable<RecycleBinItem> q)
    {
        // An unknown column, including the default "deleted", sorts by deletion time. A null time
        // becomes `MinValue`, so undated items sort last when descending.
        return _sortColumn switch
        {
            "name" => _sortAsc ? q.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                               : q.OrderByDescending(i => i.Name, StringComparer.OrdinalIgnoreCase),
            // Files and folders grouped by kind, then by name.
            "type" => _sortAsc ? q.OrderBy(i => i.IsFolder).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                               : q.OrderByDescending(i => i.IsFolder).ThenBy(i => i.Name, StringComparer.OrdinalIgnoreCase),
            "location" => _sortAsc ? q.OrderBy(i => i.OriginalLocation, StringComparer.OrdinalIgnoreCase)
                                   : q.OrderByDescending(i => i.OriginalLocation, StringComparer.OrdinalIgnoreCase),
            "deletedby" => _sortAsc ? q.OrderBy(i => i.DeletedByName, StringComparer.OrdinalIgnoreCase)
                                    : q.OrderByDescending(i => i.DeletedByName, StringComparer.OrdinalIgnoreCase),
            "size" => _sortAsc ? q.OrderBy(i => i.Size ?? 0) : q.OrderByDescending(i => i.Size ?? 0),
            _ => _sortAsc ? q.OrderBy(i => i.DeletedDateTime ?? DateTime.MinValue)
                          : q.OrderByDescending(i => i.DeletedDateTime ?? DateTime.MinValue),
        };
    }

    private void OnSortChanged(string column)
    {
        // Clicking the active column flips the direction. A new column starts ascending.
        if (_sortColumn == column) _sortAsc = !_sortAsc;
        else { _sortColumn = column; _sortAsc = true; }
        RebuildView();
    }

    private void OnGridSelectionChanged(IReadOnlyCollection<string> ids)
    {
        // Copies into a new set with the page's case-insensitive comparer instead of keeping the
        // grid's collection.
        _selectedIds = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
        // Clearing the selection also closes the detail panel.
        if (_selectedIds.Count == 0)
        {
            _selectedItem = null;
        }
        StateHasChanged();
    }

    /// <summary>Re-derive the view after a filter change.</summary>
    private void OnViewChanged() => RebuildView();

    private async Task PersistSnapshotAsync(string siteId, List<RecycleBinItem> items)
    {
        try
        {
            // Stores the list together with its count for the site.
            await BinCache.CallAsync(cache => cache.PersistSiteResult(siteId, items.Count, items));
            // The site tree reads its count from this snapshot, so it repaints once it is written.
            State.NotifyStateChanged();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to persist recycle bin snapshot");
        }
    }

    /// <summary>Central: snapshot to cache + live stats tally.</summary>
    private void PersistAndTally(string? siteId)
    {
        // Persist only a complete snapshot: no date filters AND binExhausted.
        if (!string.IsNullOrEmpty(siteId) && _binExhausted && _dateFrom is null && _dateTo is null)
        {
            _ = PersistSnapshotAsync(siteId, _allLoaded.ToList());
        }
        // Stats cover everything loaded, not just the filtered view. Size sums file sizes only,
        // counting a null size as zero.
        var folders = 0; var files = 0; long size = 0;
        foreach (var i in _allLoaded)
        {
            if (i.IsFolder) folders++;
            else { files++; size += i.Size ?? 0L; }
        }
        Stats.Set(_allLoaded.Count, folders, files, size);
        State.NotifyStateChanged();
    }


    private static int CountTree(List<RecycleBinItem> nodes)
    {
        var n = 0;
        void Walk(List<RecycleBinItem> list)
        {
            foreach (var it in list)
            {
                n++;
                if (it.Children?.Count > 0) Walk(it.Children);
            }
        }
        Walk(nodes);
        return n;
    }

    private static bool TreeContains(List<RecycleBinItem> nodes, string id)
    {
        foreach (var it in nodes)
        {
            if (it.Id == id) return true;
            if (it.Children?.Count > 0 && TreeContains(it.Children, id)) return true;
        }
        return false;
    }

    private void HandleRowClick(RecycleBinItem item)
    {
        // The detail panel opens only for a row whose id is already selected. Clicking an
        // unselected row closes it.
        _selectedItem = _selectedIds.Contains(item.Id) ? item : null;
    }

    private void CloseDetail() => _selectedItem = null;

    // ------------------------------------------------------------------ actions

    private async Task RestoreIdsAsync(IReadOnlyList<string> ids)
    {
        var site = State.CurrentSite;
        // Does nothing without a site URL or without ids.
        if (site is null || string.IsNullOrEmpty(site.SiteUrl) || ids.Count == 0)
        {
            return;
        }

        // Each target carries its folder flag and path depth; unknown ids
        // get the largest depth.
        var byId = _allLoaded.GroupBy(i => i.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var targets = ids.Select(id => byId.TryGetValue(id, out var item)
                ? new RecycleRestoreTarget(id, item.IsFolder,
                    (item.DirName ?? "").Count(c => c == '/'))
                : new RecycleRestoreTarget(id, false, int.MaxValue))
            .ToList();
        try
        {
            await Restore.QueueRestoreAsync(
                site.SiteId, site.SiteUrl, site.SiteName, targets);
            var idSet = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            // Items leave the list as soon as the restore is queued without throwing. The local
            // state is not changed when queuing fails.
            _allLoaded.RemoveAll(i => idSet.Contains(i.Id));
            if (_selectedItem is { } sel && idSet.Contains(sel.Id))
            {
                _selectedItem = null;
            }
            _selectedIds.RemoveWhere(idSet.Contains);
            RebuildView();
            UpdateFooterStats();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to queue restore for site {SiteId}", site.SiteId);
            Toasts.Error("Could not start restore.");
        }
    }
    private void UpdateFooterStats()
    {
        // Recomputes the same tallies as `PersistAndTally`, without writing the cache or notifying
        // app state.
        var folders = _allLoaded.Count(n => n.IsFolder);
        var files = _allLoaded.Count(n => !n.IsFolder);
        var sizeBytes = _allLoaded.Where(n => !n.IsFolder).Sum(n => n.Size ?? 0L);
        Stats.Set(_allLoaded.Count, folders, files, sizeBytes);
    }

    private void OpenPurgeSelected()
    {
        // Copies the selection so the pending set does not change while the modal is open.
        _pendingPurgeIds = _selectedIds.ToList();
        _purgeConfirmOpen = true;
    }

    private void OpenPurgeIds(IReadOnlyList<string> ids)
    {
        // The caller's list is kept as is.
        _pendingPurgeIds = ids;
        _purgeConfirmOpen = true;
    }

    private async Task ConfirmPurgeAsync()
    {
        var site = State.CurrentSite;
        // Confirming with no site or no ids just closes the modal.
        if (site is null || _pendingPurgeIds.Count == 0)
        {
            _purgeConfirmOpen = false;
            return;
        }

        _busyPurge = true;
        try
        {
            var idList = _pendingPurgeIds.ToList();
            var resp = await Bin.PurgeItemsAsync(site.SiteId, idList);

            // Inspect per-item results — only remove what Graph confirmed deleted.
            var purgedIds = (resp.Results ?? new List<PurgeItemResult>())
                .Where(r => r.Success)
                .Select(r => r.ItemId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (purgedIds.Count > 0)
            {
                _allLoaded.RemoveAll(i => purgedIds.Contains(i.Id));
                if (_selectedItem is { } sel && purgedIds.Contains(sel.Id))
                {
                    _selectedItem = null;
                }
                _selectedIds.RemoveWhere(purgedIds.Contains);
                RebuildView();
                UpdateFooterStats();
            }

            // Toast: success / partial / error.
            if (resp.ItemsPurged > 0 && resp.ItemsFailed == 0)
            {
                Toasts.Success($"Deleted {resp.ItemsPurged} item(s) permanently.");
            }
            else if (resp.ItemsPurged > 0)
            {
                Toasts.Info($"Deleted {resp.ItemsPurged}, {resp.ItemsFailed} failed. {resp.ErrorMessage}");
            }
            else
            {
                Toasts.Error(resp.ErrorMessage ?? "Delete failed — nothing was deleted.");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Purge failed for site {SiteId}", site.SiteId);
            Toasts.Error("Delete failed.");
        }
        finally
        {
            // The modal closes and the pending ids clear on every path, including failure.
            _busyPurge = false;
            _purgeConfirmOpen = false;
            _pendingPurgeIds = Array.Empty<string>();
        }
    }

    private async Task DetailRestoreAsync(RecycleBinItem item)
    {
        await RestoreIdsAsync(new[] { item.Id });
    }

    private Task DetailPurgeAsync(RecycleBinItem item)
    {
        // Opens the same confirmation modal as bulk purge, with just this item.
        _pendingPurgeIds = new[] { item.Id };
        _purgeConfirmOpen = true;
        return Task.CompletedTask;
    }

    private void OpenAdvancedSearch()
    {
        // Anchors the search panel to the captured button, or to a default element reference if it
        // was never rendered.
        SearchState.RequestAdvancedSearch(
            _advancedSearchButton?.Element ?? default(ElementReference),
            AdvancedSearchPrefills.RecycleBinDeletedItems());
    }
    private void OpenEmptyBin() => _emptyConfirmOpen = true;

    private async Task EmptyBinAsync()
    {
        var site = State.CurrentSite;
        if (site is null || string.IsNullOrEmpty(site.SiteUrl))
        {
            _emptyConfirmOpen = false;
            return;
        }

        _busyEmpty = true;
        try
        {
            // A false result only changes the toast. The selection is still cleared and the bin
            // reloaded, so the view matches the server either way.
            var ok = await Bin.EmptyRecycleBinAsync(site.SiteUrl);
            if (ok)
            {
                Toasts.Success("Recycle bin emptied.");
            }
            else
            {
                Toasts.Error("Empty bin failed.");
            }
            _selectedIds.Clear();
            _selectedItem = null;
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Empty bin failed for site {SiteId}", site.SiteId);
            Toasts.Error("Empty bin failed.");
        }
        finally
        {
            _busyEmpty = false;
            _emptyConfirmOpen = false;
        }
    }

    // ------------------------------------------------------------------ metadata

    private IEnumerable<string> DeletedByUsers =>
        _allLoaded
            .Select(i => i.DeletedByName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase);

    private string LoadingLabel =>
        _loadProgress > 0 ? $"Loading recycle bin… {_loadProgress:N0} items" : "Loading recycle bin…";

    /// <summary>
    /// Set by the reference capture on the Advanced Search button.
    /// </summary>
    private Button? _advancedSearchButton;
    private int _flatCount;                   // total loaded, for the footer
    private string _deletedByFilter = "";     // "" = All users (client-side)
    private int _renderedOfLoaded;            // loaded items already in the view

    public void Dispose()
    {
        // Set first so the background loop and pending loads exit at their next check.
        _disposed = true;
        State.OnChange -= OnStateChanged;
        _render.Dispose();
        // Clears the shared stats so other views do not show this page's recycle bin counts.
        Stats.Clear();
    }
}
