/*
 * Shows a drive folder as a file grid. It loads the current library, path and item id through the
 * browse coordinator, keeps a copy per tab and location in the snapshot cache, and renders a
 * filtered, folder-first, sorted view with upload progress laid over placeholder rows. App-state,
 * workspace and upload-progress events feed a render coalescer that calls UpdateAsync. UpdateAsync
 * reloads only when the tab, drive, path or item id differs from the last remembered location, and
 * it tries the cached snapshot first. Each load takes a generation number, so a result from a
 * superseded load is dropped. Commands such as download, upload, move, rename, delete, new folder,
 * export, copy and share use _busy to avoid overlapping work, and most of them end with a silent
 * forced reload.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenneRia.Async;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.FileBrowser;

public partial class FileGrid : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Raises the refresh, delete, rename, new-folder and escape events. OnInitializedAsync
    /// subscribes this grid to them and DisposeAsync detaches it.
    /// </summary>
    [SuppressMessage("Critical Code Smell", "S4487:Unread \u0022private\u0022 fields should be removed", Justification = "Available for non-keyboard command handlers.")]
    [Inject] KeyboardShortcutsService Shortcuts { get; set; } = default!;
    /// <summary>
    /// Opens an item's WebUrl for the Share command and reports whether it could.
    /// </summary>
    [Inject] IExternalUrlLauncher UrlLauncher { get; set; } = default!;
    /// <summary>
    /// Decides whether one click activates a row (InteractionMode) and opens files for
    /// ActivateName.
    /// </summary>
    [Inject] IExplorerBehaviorService ExplorerBehavior { get; set; } = default!;
    /// <summary>
    /// Queues CSV exports; ExportCsvAsync reports the dispatch outcome it returns.
    /// </summary>
    [Inject] IExportService Export { get; set; } = default!;
    /// <summary>
    /// Runs the download job started by StartDownloadAsync and the upload jobs started by both
    /// upload pickers.
    /// </summary>
    [SuppressMessage("Critical Code Smell", "S4487:Unread \u0022private\u0022 fields should be removed", Justification = "Injected for command handlers that retain the IFileTransferService dependency.")]
    [Inject] IFileTransferService Transfer { get; set; } = default!;
    /// <summary>
    /// Holds upload entries keyed by UploadKey. TryGetUpload reads them for row styling and
    /// percentages, and its OnChange event triggers a coalesced re-render.
    /// </summary>
    [Inject] UploadProgressState UploadProgress { get; set; } = default!;
    [Inject] LocalFileService LocalFiles { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] ContextMenuState Menu { get; set; } = default!;
    [Inject] ToastService Toasts { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;
    [Inject] IGraphDriveService DriveService { get; set; } = default!;
    /// <summary>
    /// Used to cancel the "file-grid" requests of a previous owner when the owner changes, and of
    /// the current owner on dispose.
    /// </summary>
    [Inject] WorkspaceRequestCoordinator Requests { get; set; } = default!;
    /// <summary>
    /// Starts a browse that gives an initial result plus a refresh task whose result may be newer.
    /// </summary>
    [Inject] WorkspaceBrowseCoordinator BrowseCoordinator { get; set; } = default!;
    [Inject] BrowseStatsState Stats { get; set; } = default!;
    /// <summary>
    /// Listings cached per tab, drive, path and item id. They are restored on navigation before any
    /// network load is tried.
    /// </summary>
    [Inject] WorkspaceBrowseSnapshotCache BrowseSnapshots { get; set; } = default!;
    /// <summary>
    /// Holds tabs and per-tab presentation state (view mode, sort, filter, selection, scroll).
    /// Every change is sent as a command through ExecuteAsync.
    /// </summary>
    [Inject] WorkspaceStore Workspace { get; set; } = default!;
    /// <summary>
    /// Cleared when navigation loads a new listing and after moves and deletes.
    /// </summary>
    [Inject] SelectionState Selection { get; set; } = default!;
    /// <summary>
    /// Current site, library, path and item id. Its OnChange event asks UpdateAsync to compare the
    /// location.
    /// </summary>
    [Inject] AppState State { get; set; } = default!;

    /// <summary>
    /// Full listing in load order. Local edits (new folder, rename, delete) patch it in place, and
    /// VisibleItems builds the displayed view from it.
    /// </summary>
    List<DriveItemInfo> _items = [];
    /// <summary>
    /// Ordinal set of selected ids. Selection handlers replace it, and ApplyBrowseResult clears it
    /// whenever a new listing arrives.
    /// </summary>
    HashSet<string> _selectedIds = [];
    /// <summary>
    /// True only while a load that shows the loading state is in flight; see showLoading in
    /// LoadItemsAsync.
    /// </summary>
    bool _loading;
    bool _loadError;
    /// <summary>
    /// Set by move, rename, delete and new folder while they run; most commands and prompts return
    /// early while it is set.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Set first thing in DisposeAsync and checked after awaits so late continuations stop before
    /// touching state or rendering.
    /// </summary>
    bool _disposed;
    /// <summary>
    /// Built in the constructor with InvokeAsync and UpdateAsync; the event handlers call Notify on
    /// it.
    /// </summary>
    readonly RenderCoalescer _render;
    /// <summary>
    /// 0 or 1 flag, set with Interlocked by OnStateChanged and swapped back to 0 by UpdateAsync.
    /// Several state changes that arrive before one update therefore cause a single location
    /// comparison.
    /// </summary>
    int _navigationCheckRequested;
    ElementReference _surfaceHost;
    /// <summary>
    /// JS module for workspace-layout.js. It stays null if the first-render import fails, which
    /// turns off scroll and focus restore.
    /// </summary>
    IJSObjectReference? _workspaceModule;
    /// <summary>
    /// Lets the JS surface observer call SurfaceScrollChanged; disposed at the end of DisposeAsync.
    /// </summary>
    DotNetObjectReference<FileGrid>? _workspaceSelf;

    /// <summary>
    /// Dialog flags. The first four feed _anyModalOpen, which blocks keyboard shortcuts.
    /// </summary>
    bool _deleteConfirmOpen;
    bool _renamePromptOpen;
    bool _newFolderPromptOpen;
    bool _movePickerOpen;
    bool _downloadConflictOpen;
    /// <summary>
    /// Reset to true each time new conflicts are found, so the dialog opens with apply-to-all
    /// checked.
    /// </summary>
    bool _downloadConflictApplyAll = true;
    List<string> _downloadConflictPaths = [];
    /// <summary>
    /// Item shown in the rename prompt. It is set by ShowRenameTarget or ShowRenamePrompt and
    /// cleared on cancel, escape or a successful rename.
    /// </summary>
    DriveItemInfo? _renameTarget;
    /// <summary>
    /// Download that is waiting on the conflict dialog; ResolveDownloadConflict uses it and
    /// CancelDownloadConflict drops it.
    /// </summary>
    PendingDownload? _pendingDownload;

    const int RowHeightPx = 32;

    /// <summary>
    /// Built once on first read of GridColumns and reused for the life of the component.
    /// </summary>
    IReadOnlyList<GridColumn<DriveItemInfo>>? _gridColumns;
    /// <summary>
    /// Details grid reference; HandleNameClick asks it to update selection from a pointer click
    /// before any activation.
    /// </summary>
    DataGrid<DriveItemInfo>? _detailsGrid;
    /// <summary>
    /// Location of the last load or restore. UpdateAsync compares it with the current state to tell
    /// whether navigation happened.
    /// </summary>
    string? _lastLoadedDriveId;
    string? _lastLoadedPath;
    string? _lastLoadedItemId;
    Guid? _lastLoadedTabId;
    /// <summary>
    /// Incremented on every LoadItemsAsync. A load or refresh whose captured value no longer
    /// matches is stale and does not apply results or render.
    /// </summary>
    int _loadGen;
    /// <summary>
    /// Owner id used for the last browse request. When a load runs under a different owner, that
    /// owner's "file-grid" requests are cancelled first.
    /// </summary>
    Guid? _browseRequestOwner;
    /// <summary>
    /// Fallback owner id for browse requests made while no workspace tab is active.
    /// </summary>
    readonly Guid _componentRequestId = Guid.NewGuid();

    public FileGrid()
    {
        // The coalescer gets InvokeAsync and UpdateAsync, so Notify calls from the event handlers
        // lead to UpdateAsync through the component's dispatcher.
        _render = new RenderCoalescer(InvokeAsync, UpdateAsync);
    }

#pragma warning disable S3604, S1144 // A record primary constructor supplies the immutable pending-download state.
    /// <summary>
    /// Download settings kept while the conflict dialog is open. A single file uses SingleDestPath;
    /// any other selection uses DestDir, apart from the dialog-failure fallback, which sets both.
    /// </summary>
    private sealed record PendingDownload(
        string DriveId,
        List<DriveItemInfo> Targets,
        bool SingleFile,
        string? SingleDestPath,
        string? DestDir);
#pragma warning restore S3604, S1144

    /// <summary>
    /// Creation needs a library, and either a known current item id or the root (empty path). At a
    /// nested path with no item id the parent would fall back to "root", so creation is disabled
    /// there.
    /// </summary>
    bool CanCreateFolder =>
        State.CurrentLibrary is not null &&
        (State.CurrentItemId is not null || string.IsNullOrEmpty(State.CurrentPath));
    /// <summary>
    /// Uploads resolve their parent the same way as new folders, so they share the same rule.
    /// </summary>
    bool CanUpload => CanCreateFolder;
    // Share only applies to exactly one selected item with a WebUrl; multi-select
    // and rows without a WebUrl leave the button disabled.
    bool CanShareSelection
    {
        get
        {
            if (_selectedIds.Count != 1)
                return false;
            var item = _items.FirstOrDefault(i => _selectedIds.Contains(i.Id));
            return item is not null && !string.IsNullOrEmpty(item.WebUrl);
        }
    }

    string RenameBody => _renameTarget is not null
        ? $"Rename \"{_renameTarget.Name}\" to:"
        : "";

    /// <summary>
    /// Singular text for zero or one conflict, otherwise the count, e.g. "3 files or folders
    /// already exist…".
    /// </summary>
    string DownloadConflictSummary =>
        _downloadConflictPaths.Count == 1
            ? "A file or folder already exists at the download target."
            : $"{_downloadConflictPaths.Count} files or folders already exist at the download target.";

    /// <summary>
    /// With more than one conflict the choice can be applied only when apply-to-all is checked. One
    /// conflict can always be resolved. For example, 3 conflicts with apply-to-all cleared gives
    /// false.
    /// </summary>
    bool CanResolveDownloadConflict => _downloadConflictApplyAll || _downloadConflictPaths.Count <= 1;

    string DeleteConfirmBody
    {
        get
        {
            // No selection gives an empty body. A single selection names the item if it is still
            // in the loaded list, otherwise it uses a generic sentence. Two or more selections
            // give the count.
            var n = _selectedIds.Count;
            if (n == 0) return "";
            if (n == 1)
            {
                var item = _items.FirstOrDefault(i => i.Id == _selectedIds.First());
                return item is not null
                    ? $"Are you sure you want to delete \"{item.Name}\"? It will be sent to the recycle bin."
                    : "Are you sure you want to delete the selected item? It will be sent to the recycle bin.";
            }
            return $"Are you sure you want to delete the {n} selected items? They will be sent to the recycle bin.";
        }
    }

    // Selection predicates and download targets.
    bool HasSelection => _selectedIds.Count > 0;
    bool HasSingleSelection => _selectedIds.Count == 1;
    /// <summary>
    /// Any selection counts, folders included; DownloadTargetsAsync chooses a folder dialog when a
    /// folder is present.
    /// </summary>
    bool HasDownloadableSelection => _selectedIds.Count > 0;

    /// <summary>
    /// True when the explorer is set to single-click mode; ShouldActivateFromSingleClick adds its
    /// modifier and click-count checks to this.
    /// </summary>
    bool ActivateOnSingleClick => ExplorerBehavior.InteractionMode == ExplorerInteractionMode.SingleClick;
    WorkspacePresentationState? Presentation => Workspace.ActiveTab?.Presentation;
    /// <summary>
    /// With no active tab these fall back to Details view, sorted by name ascending, with no
    /// filter.
    /// </summary>
    FileViewMode CurrentViewMode => Presentation?.ViewMode ?? FileViewMode.Details;
    string CurrentSortKey => Presentation?.SortKey ?? "name";
    bool CurrentSortAscending => Presentation?.SortAscending ?? true;
    /// <summary>
    /// Shared empty set returned when no tab is active, so reading ExpandedTreeIds does not
    /// allocate.
    /// </summary>
    static readonly IReadOnlySet<string> EmptyIds = new HashSet<string>();
    IReadOnlySet<string> ExpandedTreeIds => Presentation?.ExpandedTreeItemIds ?? EmptyIds;
    /// <summary>
    /// Changes whenever the tab, sort key or direction changes. For example, tab id T, key "size"
    /// and descending give "T:size:False".
    /// </summary>
    string DetailsGridKey => $"{Workspace.ActiveTab?.TabId}:{CurrentSortKey}:{CurrentSortAscending}";

    // Filtered + sorted view of the loaded items (client-side; the cached
    // snapshot keeps full order so restore stays independent of this view).
    IReadOnlyList<DriveItemInfo> VisibleItems
    {
        get
        {
            // The filter matches name or MIME type and the search matches name only, both
            // case-insensitive. An item must pass both, and a blank value lets every item pass.
            var filter = Presentation?.Filter;
            var search = Presentation?.SearchText;
            IEnumerable<DriveItemInfo> q = _items.Where(item =>
                (string.IsNullOrWhiteSpace(filter) ||
                 item.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                 item.MimeType.Contains(filter, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(search) ||
                 item.Name.Contains(search, StringComparison.OrdinalIgnoreCase)));
            // Folders sort as 0 and files as 1, so every folder comes before every file whatever
            // the chosen sort.
            var ordered = q.OrderBy(item => item.IsFolder ? 0 : 1); // folders first
            // Keys match the column keys in BuildGridColumns. An unknown key such as "name" falls
            // through to name ordering.
            ordered = CurrentSortKey switch
            {
                "modified" => CurrentSortAscending
                    ? ordered.ThenBy(item => item.LastModified)
                    : ordered.ThenByDescending(item => item.LastModified),
                "modifiedBy" => CurrentSortAscending
                    ? ordered.ThenBy(item => item.LastModifiedBy, StringComparer.OrdinalIgnoreCase)
                    : ordered.ThenByDescending(item => item.LastModifiedBy, StringComparer.OrdinalIgnoreCase),
                "size" => CurrentSortAscending
                    ? ordered.ThenBy(item => item.Size)
                    : ordered.ThenByDescending(item => item.Size),
                _ => CurrentSortAscending
                    ? ordered.ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    : ordered.ThenByDescending(item => item.Name, StringComparer.OrdinalIgnoreCase)
            };
            // Final ascending-name tiebreak. For example, two files of equal size in a descending
            // size sort still come out in A to Z order. A new list is built on each read.
            return ordered.ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Lazily built the first time it is read and then reused.
    /// </summary>
    IReadOnlyList<GridColumn<DriveItemInfo>> GridColumns => _gridColumns ??= BuildGridColumns();

    /// <summary>
    /// Column keys equal the sort keys handled by VisibleItems, so sorting by header click maps
    /// straight onto that switch.
    /// </summary>
    List<GridColumn<DriveItemInfo>> BuildGridColumns() =>
    [
        new()
        {
            // The Name column renders through NameCell, so clicks and upload progress stay wired
            // per row.
            Key = "name",
            Header = "Name",
            Value = i => i.Name,
            Cell = NameCell
        },
        new()
        {
            Key = "modified",
            Header = "Modified",
            Value = i => i.LastModified,
            Format = v => v is DateTime ts ? FormatDate(ts) : "",
            Width = "144px"
        },
        new()
        {
            Key = "modifiedBy",
            Header = "By",
            Value = i => i.LastModifiedBy,
            Width = "112px"
        },
        new()
        {
            Key = "size",
            Header = "Size",
            Value = i => i.Size,
            Cell = SizeCell,
            Width = "96px",
            Align = GridColumnAlign.Right,
            Monospace = true
        }
    ];

    /// <summary>
    /// Renders the name component with a click handler bound to this row's item. ProgressPercent is
    /// set only for placeholder rows whose upload is pending or running, and is null otherwise.
    /// </summary>
    RenderFragment<DriveItemInfo> NameCell => item => builder =>
    {
        var hasUpload = TryGetUpload(item, out var entry);
        builder.OpenComponent<DriveItemDetailsName>(0);
        builder.AddComponentParameter(1, nameof(DriveItemDetailsName.Item), item);
        builder.AddComponentParameter(2, nameof(DriveItemDetailsName.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs e) => HandleNameClick(e, item)));
        builder.AddComponentParameter(3, nameof(DriveItemDetailsName.ProgressPercent),
            hasUpload ? entry!.ProgressPercent : (double?)null);
        builder.CloseComponent();
    };

    /// <summary>
    /// During an active upload it shows the percent with no decimals, e.g. 42.6 becomes "43%".
    /// Otherwise folders show their child count and files show a formatted size, where zero bytes
    /// is allowed.
    /// </summary>
    RenderFragment<DriveItemInfo> SizeCell => item => builder =>
    {
        if (TryGetUpload(item, out var entry))
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "style", "color:var(--accent);font-size:10px;");
            builder.AddContent(2, $"{entry!.ProgressPercent:F0}%");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(0, item.IsFolder
                ? $"{item.ChildCount} items"
                : FileSizeFormatter.FormatAllowZero(item.Size));
        }
    };

    /// <summary>
    /// Adds the uploading CSS class only to rows with an active upload entry; other rows get no
    /// extra class.
    /// </summary>
    string? RowCssClass(DriveItemInfo item)
    {
        if (!TryGetUpload(item, out _))
            return null;

        return "filegrid-row-uploading";
    }

    /// <summary>
    /// Only placeholder rows (non-null UploadKey) with a Pending or Uploading entry count. A
    /// finished or failed entry still fills entry, but the method returns false for it.
    /// </summary>
    bool TryGetUpload(DriveItemInfo item, out UploadEntry? entry)
    {
        entry = null;
        var key = UploadKey(item);
        var hasUpload = key is not null && UploadProgress.Uploads.TryGetValue(key, out entry);
        return hasUpload && entry!.Status is UploadStatus.Pending or UploadStatus.Uploading;
    }

    /// <summary>
    /// Replaces the selection with the given ids, maps them to loaded items (ids not in _items are
    /// dropped) and sends the result to the workspace.
    /// </summary>
    async Task HandleSelectedIdsChanged(IReadOnlyCollection<string> ids)
    {
        _selectedIds = new HashSet<string>(ids, StringComparer.Ordinal);
        var selected = _items.Where(item => _selectedIds.Contains(item.Id)).ToArray();
        await Workspace.ExecuteAsync(new SetWorkspaceSelection(selected));
    }

    /// <summary>
    /// Same mapping as HandleSelectedIdsChanged, but the workspace command is sent with
    /// AnchorIfEmpty set.
    /// </summary>
    async Task HandleVisualSelectedIdsChanged(IReadOnlyCollection<string> ids)
    {
        _selectedIds = new HashSet<string>(ids, StringComparer.Ordinal);
        var selected = _items.Where(item => _selectedIds.Contains(item.Id)).ToArray();
        await Workspace.ExecuteAsync(new SetWorkspaceSelection(selected, AnchorIfEmpty: true));
    }

    /// <summary>
    /// Receives items rather than ids, so no lookup in _items is needed before the workspace is
    /// updated.
    /// </summary>
    Task HandleCommittedSelection(IReadOnlyList<DriveItemInfo> items)
    {
        _selectedIds = new HashSet<string>(items.Select(item => item.Id), StringComparer.Ordinal);
        return Workspace.ExecuteAsync(new SetWorkspaceSelection(items, AnchorIfEmpty: true));
    }

    Task HandleFocusedItemChanged(DriveItemInfo item)
    {
        return Workspace.ExecuteAsync(new SetWorkspaceFocus(item.Id));
    }

    Task HandleVisualFocusChanged(string itemId)
    {
        return Workspace.ExecuteAsync(new SetWorkspaceFocus(itemId));
    }

    /// <summary>
    /// Activates the row only when single-click mode is on and the click has no modifiers and is
    /// not part of a multi-click.
    /// </summary>
    Task HandleRowPointerClick((DriveItemInfo Item, MouseEventArgs Pointer) pointer)
    {
        if (!ShouldActivateFromSingleClick(pointer.Pointer))
            return Task.CompletedTask;
        return ActivateName(pointer.Item);
    }

    /// <summary>
    /// Explicit activation, such as from the grid's activate gesture, opens the item whatever the
    /// click mode.
    /// </summary>
    Task HandleRowActivate(DriveItemInfo item)
    {
        return HandleNameClick(item);
    }

    /// <summary>
    /// Subscribes before the first load so later state changes are seen. A cached snapshot skips
    /// the network. Otherwise the location is remembered before loading, so the first UpdateAsync
    /// does not see it as changed and load again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        State.OnChange += OnStateChanged;
        Workspace.OnChange += OnWorkspaceChanged;
        UploadProgress.OnChange += OnUploadProgressChanged;
        Shortcuts.OnFilesRefresh += HandleKbdRefresh;
        Shortcuts.OnFilesDelete += HandleKbdDelete;
        Shortcuts.OnFilesRename += HandleKbdRename;
        Shortcuts.OnFilesNewFolder += HandleKbdNewFolder;
        Shortcuts.OnFilesEscape += HandleKbdEscape;
        if (!TryRestoreBrowseSnapshot())
        {
            RememberCurrentLocation();
            await LoadItemsAsync();
        }
    }

    /// <summary>
    /// On first render it imports the layout module and registers the surface observer with a .NET
    /// reference; a failure there is logged at debug level and leaves the module null. After every
    /// render it restores the active tab's scroll offset and focused item, and errors from that are
    /// ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_disposed)
            return;
        if (firstRender)
        {
            try
            {
                _workspaceModule = await JS.InvokeAsync<IJSObjectReference>(
                    "import", "./js/workspace-layout.js");
                _workspaceSelf = DotNetObjectReference.Create(this);
                await _workspaceModule.InvokeVoidAsync(
                    "observeWorkspaceSurface", _surfaceHost, _workspaceSelf);
            }
            catch (Exception exception)
            {
                Log.Debug(exception, "Workspace surface memory could not be installed");
            }
        }

        if (_workspaceModule is not null &&
            Workspace.ActiveTab is { } tab)
        {
            try
            {
                await _workspaceModule.InvokeVoidAsync(
                    "restoreWorkspaceSurface",
                    _surfaceHost,
                    tab.Presentation.ScrollOffset,
                    tab.Presentation.FocusedItemId);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Called from JavaScript by the surface observer; it stores the scroll offset in the workspace
    /// so it can be restored.
    /// </summary>
    [JSInvokable]
    public Task SurfaceScrollChanged(double offset) =>
        Workspace.ExecuteAsync(new SetWorkspaceScrollAnchor(offset));

    /// <summary>
    /// Workspace changes only need a re-render, not a location check, so they call Notify without
    /// setting the navigation flag.
    /// </summary>
    void OnWorkspaceChanged()
    {
        if (_disposed)
            return;
        _render.Notify();
    }
    void OnUploadProgressChanged()
    {
        if (_disposed)
            return;
        _render.Notify();
    }
    /// <summary>
    /// The flag is set before Notify so the UpdateAsync that Notify leads to sees the request.
    /// </summary>
    void OnStateChanged()
    {
        Interlocked.Exchange(ref _navigationCheckRequested, 1);
        _render.Notify();
    }

    /// <summary>
    /// Swaps the navigation flag to 0 atomically. If it was set and the location changed, it
    /// restores a snapshot and returns, or clears selection, stats and items and loads. It rechecks
    /// _disposed after the await before rendering.
    /// </summary>
    async Task UpdateAsync()
    {
        if (_disposed)
            return;

        if (Interlocked.Exchange(ref _navigationCheckRequested, 0) == 1)
        {
            // The tab id is part of the comparison, so switching between two tabs at the same path
            // still counts as navigation.
            var drive = State.CurrentLibrary?.DriveId;
            var path = State.CurrentPath;
            var itemId = State.CurrentItemId;
            var tabId = Workspace.ActiveTab?.TabId;
            var navigationChanged =
                tabId != _lastLoadedTabId ||
                drive != _lastLoadedDriveId ||
                path != _lastLoadedPath ||
                itemId != _lastLoadedItemId;
            if (navigationChanged)
            {
                // A snapshot hit has already set items, selection and location, so a render is all
                // that remains.
                if (TryRestoreBrowseSnapshot())
                {
                    StateHasChanged();
                    return;
                }

                // Cleared before loading so stale rows and stats are not shown, and so
                // LoadItemsAsync shows the loading state because _items is empty.
                Selection.Clear();
                Stats.Clear();
                _items = [];
                RememberCurrentLocation();
                await LoadItemsAsync();
            }
        }

        if (_disposed)
            return;
        StateHasChanged();
    }

    /// <summary>
    /// Null when there is no active tab or no library with a non-empty drive id; snapshots are then
    /// neither stored nor restored.
    /// </summary>
    WorkspaceBrowseSnapshotCache.SnapshotKey? CurrentSnapshotKey()
    {
        var tab = Workspace.ActiveTab;
        return tab is null || State.CurrentLibrary is not { DriveId.Length: > 0 }
            ? null
            : new WorkspaceBrowseSnapshotCache.SnapshotKey(
                tab.TabId,
                State.CurrentLibrary.DriveId,
                State.CurrentPath,
                State.CurrentItemId);
    }

    /// <summary>
    /// Stores the current location as the last loaded one; later navigation checks compare against
    /// these values.
    /// </summary>
    void RememberCurrentLocation()
    {
        _lastLoadedTabId = Workspace.ActiveTab?.TabId;
        _lastLoadedDriveId = State.CurrentLibrary?.DriveId;
        _lastLoadedPath = State.CurrentPath;
        _lastLoadedItemId = State.CurrentItemId;
    }

    /// <summary>
    /// On a cache hit it copies the cached items into a new list, so later local edits change the
    /// copy. It clears any error or loading state, restores the tab's saved selection, updates
    /// stats and remembers the location.
    /// </summary>
    bool TryRestoreBrowseSnapshot()
    {
        var key = CurrentSnapshotKey();
        if (key is null || !BrowseSnapshots.TryGet(key.Value, out var cached))
            return false;

        _items = cached.ToList();
        _loadError = false;
        _loading = false;
        _selectedIds = new HashSet<string>(
            Workspace.ActiveTab?.Presentation.SelectedItemIds ?? new HashSet<string>(),
            StringComparer.Ordinal);
        UpdateStats();
        RememberCurrentLocation();
        return true;
    }

    /// <summary>
    /// Folder sizes are left out of the total. For example, 3 folders and files of 10 and 20 bytes
    /// give Set(5, 3, 2, 30).
    /// </summary>
    void UpdateStats()
    {
        var foldersCount = _items.Count(i => i.IsFolder);
        var filesCount = _items.Count - foldersCount;
        var totalSize = _items.Where(i => !i.IsFolder).Sum(i => i.Size);
        Stats.Set(_items.Count, foldersCount, filesCount, totalSize);
    }

    /// <summary>
    /// With no library it returns before touching any state. It captures drive, path and a new
    /// generation, starts a browse, and applies the initial result only if that generation is still
    /// current and the location is unchanged.
    /// </summary>
    async Task LoadItemsAsync(bool forceRefresh = false, bool silentRefresh = false)
    {
        if (State.CurrentLibrary is null) return;

        // Only honor the most recent navigation request — older ones bail
        // before writing _items.
        var drive = State.CurrentLibrary.DriveId;
        var path = State.CurrentPath;
        var gen = Interlocked.Increment(ref _loadGen);

        // A silent refresh never shows the loading state. Otherwise it is shown on a first load
        // (empty list) or a forced reload.
        var showLoading = !silentRefresh && (_items.Count == 0 || forceRefresh);
        if (showLoading)
        {
            _loading = true;
            StateHasChanged();
        }
        try
        {
            var itemId = State.CurrentItemId;
            // The owner is the active tab, or this component when no tab is active. Changing owner
            // cancels the old owner's pending grid browse before the new one starts.
            var ownerId = Workspace.ActiveTab?.TabId ?? _componentRequestId;
            if (_browseRequestOwner is { } previousOwner && previousOwner != ownerId)
                Requests.CancelKind(previousOwner, "file-grid");
            _browseRequestOwner = ownerId;
            // forceRefresh is passed to the coordinator; the refresh task is observed only for
            // non-forced loads.
            var operation = BrowseCoordinator.Start(
                new WorkspaceBrowseRequest(
                    ownerId,
                    "file-grid",
                    null,
                    drive, path, itemId),
                forceRefresh);
            var result = await operation.Initial;
            // Bail if navigation changed under us — a stale result must not
            // be applied.
            if (_disposed || gen != _loadGen ||
                drive != State.CurrentLibrary?.DriveId ||
                path != State.CurrentPath)
                return;

            // The listing is replaced, selection cleared and the snapshot stored for the current
            // location.
            ApplyBrowseResult(result);
            // Not awaited: the refresh watcher runs after this method returns and does its own
            // generation and location checks.
            if (!forceRefresh)
                ObserveBrowseRefreshAsync(operation.Refresh, gen, drive, path, itemId);
        }
        catch (OperationCanceledException) when (_disposed || gen != _loadGen)
        {
        }
        catch (Exception ex)
        {
            // Failures from a superseded or disposed load are dropped. Otherwise the failure is
            // logged; a non-silent load empties the list and sets the error, while a silent
            // refresh keeps the current rows.
            if (_disposed || gen != _loadGen)
                return;
            Log.Warning(ex, "Failed to browse library (silentRefresh={SilentRefresh})", silentRefresh);
            if (!silentRefresh)
            {
                _items = [];
                _loadError = true;
            }
        }
        finally
        {
            // _loading is reset only by the load that set it. Only the current generation renders,
            // so an older load cannot render over a newer one.
            if (!_disposed)
            {
                if (showLoading)
                    _loading = false;
                if (gen == _loadGen)
                    StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Replaces items and clears the selection, then caches the listing under the key for the
    /// current state. Callers check the location first so the snapshot lands under the right key.
    /// </summary>
    void ApplyBrowseResult(BrowseResult result)
    {
        _items = result.Items;
        _loadError = false;
        _selectedIds.Clear();
        UpdateStats();
        var key = CurrentSnapshotKey();
        if (key is not null)
            BrowseSnapshots.Store(key.Value, _items);
    }

    /// <summary>
    /// Waits for the background refresh. A null result, disposal, a newer generation or a change of
    /// drive, path or item id discards it. The rest is applied on the dispatcher, where the
    /// generation is checked again.
    /// </summary>
    async Task ObserveBrowseRefreshAsync(
        Task<BrowseResult?> refreshTask,
        int gen,
        string drive,
        string path,
        string? itemId)
    {
        var fresh = await refreshTask;
        if (fresh is null || _disposed || gen != _loadGen ||
            drive != State.CurrentLibrary?.DriveId ||
            path != State.CurrentPath ||
            itemId != State.CurrentItemId)
            return;

        await InvokeAsync(() =>
        {
            if (_disposed || gen != _loadGen)
                return;
            ApplyBrowseResult(fresh);
            StateHasChanged();
        });
    }

    /// <summary>
    /// Retry forces a reload that shows the loading state, because it is not silent.
    /// </summary>
    Task RetryLoad() => LoadItemsAsync(forceRefresh: true);

    /// <summary>
    /// The grid updates selection first. Shift, Ctrl or Cmd clicks only change selection. A plain
    /// click then activates only under single-click mode.
    /// </summary>
    async Task HandleNameClick(MouseEventArgs e, DriveItemInfo item)
    {
        if (_detailsGrid is not null)
            await _detailsGrid.SelectFromPointerAsync(item, e);
        if (e.ShiftKey || e.CtrlKey || e.MetaKey)
            return;

        if (ShouldActivateFromSingleClick(e))
            await ActivateName(item);
    }

    /// <summary>
    /// Detail is the click count, so the second event of a double-click (Detail 2) does not
    /// activate a second time.
    /// </summary>
    bool ShouldActivateFromSingleClick(MouseEventArgs args) =>
        ActivateOnSingleClick &&
        !args.CtrlKey && !args.MetaKey && !args.ShiftKey && args.Detail <= 1;

    Task HandleNameClick(DriveItemInfo item)
    {
        return ActivateName(item);
    }

    /// <summary>
    /// Folders navigate by joining the current path and name, e.g. "" and "Docs" give "Docs", and
    /// "Docs" and "Reports" give "Docs/Reports". Files open through the explorer behaviour, and a
    /// failed open is shown as a toast.
    /// </summary>
    async Task ActivateName(DriveItemInfo item)
    {
        if (item.IsFolder)
        {
            var newPath = string.IsNullOrEmpty(State.CurrentPath) ? item.Name : $"{State.CurrentPath}/{item.Name}";
            await Workspace.ExecuteAsync(new NavigateWorkspace(newPath, item.Id));
        }
        else
        {
            var drive = State.CurrentLibrary?.DriveId;
            if (string.IsNullOrWhiteSpace(drive)) return;
            var result = await ExplorerBehavior.OpenFileAsync(drive, item);
            if (!result.Succeeded)
                Toasts.Error(result.Error ?? "The file could not be opened.");
        }
    }

    /// <summary>
    /// Clears the workspace selection first, then reloads silently so rows stay on screen while the
    /// listing is fetched again.
    /// </summary>
    async Task RefreshGrid()
    {
        await Workspace.ExecuteAsync(new SetWorkspaceSelection(Array.Empty<DriveItemInfo>(), AnchorIfEmpty: true));
        await LoadItemsAsync(forceRefresh: true, silentRefresh: true);
    }

    /// <summary>
    /// Splits on invalid file-name characters and joins the pieces, which removes those characters;
    /// a null name becomes "item".
    /// </summary>
    static string SafeFileName(string name) =>
        string.Concat((name ?? "item").Split(Path.GetInvalidFileNameChars()));

    /// <summary>
    /// Ids that no longer match a loaded item are skipped; order follows the selection set.
    /// </summary>
    Task DownloadSelectedAsync()
    {
        // Selected rows act as the download targets (multi-select-only model).
        var targets = _selectedIds
            .Select(id => _items.FirstOrDefault(i => i.Id == id))
            .Where(i => i is not null)
            .Cast<DriveItemInfo>()
            .ToList();
        return DownloadTargetsAsync(targets);
    }

    /// <summary>
    /// Uses the first loaded item found in the selection; items without a WebUrl do nothing.
    /// </summary>
    async Task ShareSelectedAsync()
    {
        var item = _items.FirstOrDefault(candidate => _selectedIds.Contains(candidate.Id));
        if (item is null || string.IsNullOrWhiteSpace(item.WebUrl))
            return;

        var url = item.WebUrl;
        var opened = await UrlLauncher.CallAsync(launcher => launcher.Open(url));
        if (!opened)
        {
            Log.Warning("Could not open sharing location for {ItemId}", item.Id);
            Toasts.Error("Share couldn't open");
        }
    }

    /// <summary>
    /// Returns early while busy, with no library or with no targets. It asks for a save path
    /// (single file) or a folder, and returns if the dialog is cancelled. It then checks for local
    /// conflicts before starting the job.
    /// </summary>
    async Task DownloadTargetsAsync(List<DriveItemInfo> targets)
    {
        if (_busy) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;
        if (targets.Count == 0) return;

        // Only one target that is a file uses the save dialog; more than one target, or any
        // folder, uses the folder dialog.
        var singleFile = targets.Count == 1 && !targets[0].IsFolder;
        string? singleDestPath = null;
        string? destDir = null;
        try
        {
            if (singleFile)
            {
                var defaultName = SafeFileName(targets[0].Name);
                singleDestPath = await LocalFiles.ShowSaveFileDialogAsync(
                    defaultName, fileType: null, title: $"Save {defaultName}");
                if (string.IsNullOrEmpty(singleDestPath)) return;
            }
            else
            {
                // Multi-item or any folder in the selection → pick directory.
                var folders = await LocalFiles.ShowOpenFolderDialogAsync(
                    title: $"Save {targets.Count} item(s) to…");
                destDir = folders?.FirstOrDefault();
                if (string.IsNullOrEmpty(destDir)) return;
            }
        }
        catch (Exception ex)
        {
            // The save dialog can fail on sandboxed or headless hosts — fall
            // back to ~/Downloads so existing flows still complete.
            Log.Warning(ex, "Save dialog failed — falling back to ~/Downloads");
            // The directory lookup runs off the dispatcher. For a single file the destination path
            // is built from that directory and the cleaned name.
            destDir = await Task.Run(ResolveDownloadDir);
            singleDestPath = singleFile
                ? Path.Combine(destDir, SafeFileName(targets[0].Name))
                : null;
        }

        var pending = new PendingDownload(driveId, targets, singleFile, singleDestPath, destDir);
        // File-system checks run on the thread pool. Any conflict stores the pending download and
        // opens the dialog instead of starting.
        var conflicts = await Task.Run(() => FindDownloadConflicts(pending));
        if (conflicts.Count > 0)
        {
            _pendingDownload = pending;
            _downloadConflictPaths = conflicts;
            _downloadConflictApplyAll = true;
            _downloadConflictOpen = true;
            StateHasChanged();
            return;
        }

        // No conflicts were found, so Overwrite is passed.
        await StartDownloadAsync(pending, DownloadConflictResolution.Overwrite);
    }

    /// <summary>
    /// A failure to start the job is logged and shown as a toast; nothing else is rolled back.
    /// </summary>
    async Task StartDownloadAsync(
        PendingDownload pending,
        DownloadConflictResolution conflictResolution)
    {
        try
        {
            await Transfer.StartDownloadAsync(
                pending.DriveId,
                pending.Targets,
                pending.SingleFile,
                pending.SingleDestPath,
                pending.DestDir,
                conflictResolution: conflictResolution);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start download job");
            Toasts.Error("Couldn't start the download.");
        }
    }

    /// <summary>
    /// A single file conflicts only if its chosen path exists as a file. Otherwise each target maps
    /// to DestDir and its cleaned name, e.g. "/d" and "x" give "/d/x". Folders conflict with an
    /// existing directory or file, plain files only with a file.
    /// </summary>
    List<string> FindDownloadConflicts(PendingDownload pending)
    {
        var conflicts = new List<string>();
        if (pending.SingleFile)
        {
            if (!string.IsNullOrEmpty(pending.SingleDestPath) && File.Exists(pending.SingleDestPath))
                conflicts.Add(pending.SingleDestPath);
            return conflicts;
        }

        if (string.IsNullOrEmpty(pending.DestDir))
            return conflicts;

        foreach (var item in pending.Targets)
        {
            var localPath = Path.Combine(pending.DestDir, SafeFileName(item.Name));
            if (item.IsFolder)
            {
                if (Directory.Exists(localPath) || File.Exists(localPath))
                    conflicts.Add(localPath);
                continue;
            }

            if (File.Exists(localPath))
                conflicts.Add(localPath);
        }

        return conflicts;
    }

    /// <summary>
    /// Closes the dialog and drops the pending download and the conflict list.
    /// </summary>
    void CancelDownloadConflict()
    {
        _downloadConflictOpen = false;
        _pendingDownload = null;
        _downloadConflictPaths.Clear();
    }

    Task SkipDownloadConflicts() =>
        ResolveDownloadConflict(DownloadConflictResolution.Skip);

    Task OverwriteDownloadConflicts() =>
        ResolveDownloadConflict(DownloadConflictResolution.Overwrite);

    /// <summary>
    /// Copies the pending download before CancelDownloadConflict clears the field, then starts it
    /// with the chosen resolution.
    /// </summary>
    Task ResolveDownloadConflict(DownloadConflictResolution resolution)
    {
        if (_pendingDownload is null)
            return Task.CompletedTask;

        var pending = _pendingDownload;
        CancelDownloadConflict();
        return StartDownloadAsync(pending, resolution);
    }

    /// <summary>
    /// Builds drive paths from ParentPath and Name (the name alone at the root), joins them with
    /// newlines and writes them to the clipboard through the browser API; clipboard errors become a
    /// toast.
    /// </summary>
    async Task CopySelectedPathsAsync()
    {
        var paths = _selectedIds
            .Select(id => _items.FirstOrDefault(i => i.Id == id))
            .Where(i => i is not null)
            .Cast<DriveItemInfo>()
            .Select(i => string.IsNullOrEmpty(i.ParentPath) ? i.Name : $"{i.ParentPath}/{i.Name}")
            .ToList();
        if (paths.Count == 0) return;
        var text = string.Join("\n", paths);
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Toasts.Info(paths.Count == 1 ? "Path copied" : $"{paths.Count} paths copied");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Clipboard copy failed for toolbar Copy path");
            Toasts.Error("Copy failed");
        }
    }

    /// <summary>
    /// Needs a loaded, non-empty listing and a library. The dialog picks the destination; if the
    /// dialog throws, the file goes to Documents, or the user profile when Documents is
    /// unavailable.
    /// </summary>
    async Task ExportCsvAsync()
    {
        if (_busy || _items.Count == 0) return;
        var library = State.CurrentLibrary;
        if (library is null || string.IsNullOrEmpty(library.DriveId)) return;

        // The UTC timestamp makes a unique default name, for example
        // fenneria-export-20240131-154500.csv when run at 15:45:00.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        var filename = $"fenneria-export-{timestamp}.csv";
        string destPath;
        try
        {
            destPath = await LocalFiles.ShowSaveFileDialogAsync(
                filename, fileType: "csv", title: "Save Export")
                ?? string.Empty;
            if (string.IsNullOrEmpty(destPath)) return;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Save dialog failed for export, falling back to ~/Documents");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrEmpty(home))
                home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            destPath = Path.Combine(home, filename);
        }

        // Selected folders are sent as full paths alongside all selected ids, so the export can
        // use them to narrow its scope.
        var selectedFolderPaths = _items
            .Where(i => i.IsFolder && _selectedIds.Contains(i.Id))
            .Select(i => string.IsNullOrEmpty(i.ParentPath) ? i.Name : $"{i.ParentPath}/{i.Name}")
            .ToList();

        var req = new ExportRequest
        {
            DriveId = library.DriveId,
            ScopePath = State.CurrentPath,
            DestPath = destPath,
            FileName = Path.GetFileName(destPath),
            SelectedIds = _selectedIds.ToList(),
            SelectedFolderPaths = selectedFolderPaths,
        };

        try
        {
            // An export already running for this folder is reported as info rather than as an
            // error.
            var outcome = await Export.QueueExportAsync(req);
            if (outcome == ExportDispatchOutcome.ExportAlreadyRunning)
            {
                Toasts.Info("An export of this folder is already running.");
                return;
            }
            Toasts.Info($"Export queued to {Path.GetFileName(destPath)}");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "CSV export failed to queue");
            Toasts.Error("Export could not start.");
        }
    }

    void ShowUploadMenu(MouseEventArgs e) => Menu.Show(e.ClientX, e.ClientY, BuildUploadMenuItems());

    void HandleEmptyContextMenu(MouseEventArgs e) => Menu.Show(e.ClientX, e.ClientY, BuildUploadMenuItems());

    /// <summary>
    /// Both upload entries are disabled under the same conditions the upload methods check, so a
    /// disabled entry matches a call that would return early.
    /// </summary>
    IReadOnlyList<ContextMenuItem> BuildUploadMenuItems() =>
    [
        new("Upload files", () => PickAndUploadAsync(), Disabled: !CanUpload || _busy),
        new("Upload folder", () => PickAndUploadFolderAsync(), Disabled: !CanUpload || _busy)
    ];

    /// <summary>
    /// Appends to the list it is given in a fixed order: download, optional new tab, uploads,
    /// rename and copy, optional link, then delete, with separators between groups.
    /// </summary>
    void HandleRowContextMenu((DriveItemInfo Item, List<ContextMenuItem> Items) ctx)
    {
        var (item, items) = ctx;
        // The label depends on the kind of item, but both go through the same download path with
        // this single item.
        items.Add(new(item.IsFolder ? "Download folder" : "Download", () => DownloadItemAsync(item)));
        if (item.IsFolder && State.CurrentSite is not null && State.CurrentLibrary is not null)
            items.Add(new("Open in New Tab", () => OpenFolderInNewTabAsync(item)));
        items.Add(ContextMenuItem.Sep());
        items.AddRange(BuildUploadMenuItems());
        items.Add(ContextMenuItem.Sep());
        items.Add(new("Rename", () => { ShowRenameTarget(item); return Task.CompletedTask; }));
        items.Add(new("Copy path", () => CopySinglePathAsync(item)));
        if (!string.IsNullOrEmpty(item.WebUrl))
            items.Add(new("Copy link", () => CopySingleLinkAsync(item)));
        items.Add(ContextMenuItem.Sep());
        items.Add(new("Delete", () => { ShowDeleteConfirm(); return Task.CompletedTask; }, Danger: true));
    }

    /// <summary>
    /// Right-clicking a row outside the selection makes it the only selection, so Delete acts on
    /// that row. The workspace update is started but not awaited before the menu opens.
    /// </summary>
    void HandleVisualContextMenu((DriveItemInfo Item, MouseEventArgs Pointer) context)
    {
        if (!_selectedIds.Contains(context.Item.Id))
        {
            _selectedIds = [context.Item.Id];
            _ = Workspace.ExecuteAsync(new SetWorkspaceSelection([context.Item]));
        }

        var items = new List<ContextMenuItem>();
        HandleRowContextMenu((context.Item, items));
        Menu.Show(context.Pointer.ClientX, context.Pointer.ClientY, items);
    }

    /// <summary>
    /// Opens the folder in a new, activated tab, with the path built the same way as in
    /// ActivateName; it does nothing without a site and library.
    /// </summary>
    Task OpenFolderInNewTabAsync(DriveItemInfo item)
    {
        if (State.CurrentSite is null || State.CurrentLibrary is null)
            return Task.CompletedTask;
        var path = string.IsNullOrEmpty(State.CurrentPath) ? item.Name : $"{State.CurrentPath}/{item.Name}";
        return Workspace.ExecuteAsync(new OpenFolderWorkspace(
            State.CurrentSite,
            State.CurrentLibrary,
            path,
            item.Id,
            Activate: true));
    }

    Task HandleSortChanged((string key, bool asc) sort) =>
        Workspace.ExecuteAsync(new SetWorkspaceSort(sort.key, sort.asc));

    Task HandleTreeExpansionChanged((string itemId, bool expanded) expansion) =>
        Workspace.ExecuteAsync(new SetWorkspaceTreeExpansion(expansion.itemId, expansion.expanded));

    /// <summary>
    /// Downloads just this item, whatever is selected.
    /// </summary>
    Task DownloadItemAsync(DriveItemInfo item) =>
        DownloadTargetsAsync([item]);

    async Task CopySinglePathAsync(DriveItemInfo item)
    {
        var path = string.IsNullOrEmpty(item.ParentPath) ? item.Name : $"{item.ParentPath}/{item.Name}";

        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", path);
            Toasts.Info("Path copied");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Clipboard copy failed");
            Toasts.Error("Copy failed");
        }
    }

    async Task CopySingleLinkAsync(DriveItemInfo item)
    {
        if (string.IsNullOrEmpty(item.WebUrl)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", item.WebUrl);
            Toasts.Info("Link copied");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Clipboard copy failed");
            Toasts.Error("Copy failed");
        }
    }

    /// <summary>
    /// Opens the prompt for a given item. Unlike ShowRenamePrompt it checks neither selection nor
    /// _busy; RenameSelectedAsync still returns early while busy.
    /// </summary>
    void ShowRenameTarget(DriveItemInfo item)
    {
        _renameTarget = item;
        _renamePromptOpen = true;
    }

    /// <summary>
    /// Needs exactly one selected item that is still loaded and no work in progress.
    /// </summary>
    void ShowRenamePrompt()
    {
        if (!HasSingleSelection || _busy) return;
        _renameTarget = _items.FirstOrDefault(i => i.Id == _selectedIds.First());
        if (_renameTarget is null) return;
        _renamePromptOpen = true;
    }

    void ShowNewFolderPrompt()
    {
        if (!CanCreateFolder || _busy) return;
        _newFolderPromptOpen = true;
    }

    void CancelNewFolderPrompt() => _newFolderPromptOpen = false;

    void ShowMovePicker()
    {
        if (!HasSelection || _busy) return;
        _movePickerOpen = true;
    }

    void CancelMovePicker() => _movePickerOpen = false;

    /// <summary>
    /// Moves each target in turn to the root of the target drive and counts successes and failures.
    /// It then closes the picker, clears selection and reloads with the loading state shown. Toasts
    /// come after _busy is cleared.
    /// </summary>
    async Task MoveSelectedAsync(string targetDriveId)
    {
        if (_busy || !HasSelection || string.IsNullOrEmpty(targetDriveId)) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        var targets = _selectedIds
            .Select(id => _items.FirstOrDefault(i => i.Id == id))
            .Where(i => i is not null)
            .Cast<DriveItemInfo>()
            .ToList();
        if (targets.Count == 0) return;

        _busy = true;
        StateHasChanged();

        var ok = 0;
        var fail = 0;
        try
        {
            foreach (var item in targets)
            {
                if (item is null) continue;
                try
                {
                    // Each item's failure is caught on its own, so one failed move does not stop
                    // the rest.
                    await DriveService.MoveItemAsync(driveId, item.Id, targetDriveId, "root");
                    ok++;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Move failed for {Name}", item.Name);
                    fail++;
                }
            }

            _movePickerOpen = false;
            _selectedIds.Clear();
            Selection.Clear();
            await LoadItemsAsync(forceRefresh: true);
        }
        finally
        {
            if (!_disposed)
            {
                _busy = false;
                StateHasChanged();
            }
        }

        if (ok > 0)
            Toasts.Success(ok == 1 ? "Moved 1 item" : $"Moved {ok} items");
        if (fail > 0)
            Toasts.Error(fail == 1 ? "1 move failed" : $"{fail} moves failed");
    }

    /// <summary>
    /// The parent is the current item id, or "root" when it is unknown. A picker error ends the
    /// call with a toast, and an empty pick does nothing.
    /// </summary>
    async Task PickAndUploadAsync()
    {
        if (!CanUpload || _busy) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;
        var parentId = State.CurrentItemId ?? "root";

        string[] filePaths;
        try
        {
            filePaths = await LocalFiles.ShowOpenFilesDialogAsync("Select files to upload");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Open-files dialog failed");
            Toasts.Error("File picker unavailable.");
            return;
        }
        if (filePaths.Length == 0) return;

        try
        {
            // OnTransferComplete reloads the grid silently once the upload finishes.
            await Transfer.StartUploadAsync(driveId, parentId, filePaths, onCompleted: OnTransferComplete);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start upload job");
            Toasts.Error("Couldn't start the upload.");
        }
    }

    /// <summary>
    /// Starts one job per non-blank folder. remaining counts down from the folder count, and the
    /// last completion or start failure calls OnTransferComplete once with the totals. For example,
    /// one folder reporting (3, 0) and one failing to start give (3, 1).
    /// </summary>
    async Task PickAndUploadFolderAsync()
    {
        if (!CanUpload || _busy) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;
        var parentId = State.CurrentItemId ?? "root";

        string[]? folderPaths = [];
        try
        {
            folderPaths = await LocalFiles.ShowOpenFolderDialogAsync("Select folder(s) to upload", null, true);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Open-folder dialog failed");
            Toasts.Error("Folder picker unavailable.");
            return;
        }
        if (folderPaths is null || folderPaths.Length == 0 || folderPaths.All(string.IsNullOrWhiteSpace)) return;
        var validPaths = folderPaths.Where(fp => !string.IsNullOrWhiteSpace(fp)).ToArray();

        var remaining = validPaths.Length;
        var totalOk = 0;
        var totalFailed = 0;

        foreach (var uploadFolder in validPaths)
        {
            try
            {
                await Transfer.StartUploadFolderAsync(driveId, parentId, uploadFolder,
                    onCompleted: (ok, failed) =>
                    {
                        // The totals and countdown use Interlocked because completion callbacks
                        // may arrive from other threads.
                        Interlocked.Add(ref totalOk, ok);
                        Interlocked.Add(ref totalFailed, failed);
                        if (Interlocked.Decrement(ref remaining) == 0)
                            OnTransferComplete(totalOk, totalFailed);
                    });
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to start folder upload job for {Folder}", uploadFolder);
                Toasts.Error($"Couldn't start folder upload: {Path.GetFileName(uploadFolder)}");
                Interlocked.Increment(ref totalFailed);
                if (Interlocked.Decrement(ref remaining) == 0)
                    OnTransferComplete(totalOk, totalFailed);
            }
        }
    }

    /// <summary>
    /// The counts are not used here; the result is a silent forced reload on the dispatcher,
    /// skipped once the component is disposed.
    /// </summary>
    void OnTransferComplete(int ok, int fail)
    {
        if (_disposed) return;
        _ = InvokeAsync(async () =>
        {
            if (_disposed) return;
            await LoadItemsAsync(forceRefresh: true, silentRefresh: true);
        });
    }

    /// <summary>
    /// Closes the prompt and marks the grid busy before the request. Graph is asked to rename the
    /// folder on a name clash. The folder is added locally, then a background silent reload
    /// follows.
    /// </summary>
    async Task CreateNewFolderAsync(string folderName)
    {
        if (_busy || !CanCreateFolder) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;
        var parentId = State.CurrentItemId ?? "root";

        _busy = true;
        _newFolderPromptOpen = false;
        StateHasChanged();
        var success = false;
        try
        {
            var folder = new Microsoft.Graph.Models.DriveItem
            {
                Name = folderName,
                Folder = new Microsoft.Graph.Models.Folder(),
                AdditionalData = new Dictionary<string, object>
                {
                    ["@microsoft.graph.conflictBehavior"] = "rename"
                }
            };
            // createdName is the name Graph returns, which may differ from the requested name when
            // the clash rule renames it.
            var (createdId, createdName) = await DriveService.CreateChildItemAsync(driveId, parentId, folder);
            Log.Debug("Created folder {Name} (id={Id}) under {ParentId}", folderName, createdId, parentId);
            success = true;
            // Optimistically add the new folder to the local list so the user
            // sees it immediately; the background LoadItemsAsync below
            // replaces it with the listed state.
            if (!string.IsNullOrEmpty(createdId))
            {
                var entry = new DriveItemInfo
                {
                    Id = createdId,
                    Name = createdName ?? folderName,
                    IsFolder = true,
                    DriveId = driveId,
                    ParentId = parentId,
                    LastModified = DateTime.UtcNow
                };
                _items.Add(entry);
                StateHasChanged();
            }
            // The reload is queued on the dispatcher and not awaited, so _busy is cleared and the
            // toast shown without waiting for it.
            _ = InvokeAsync(async () =>
            {
                await LoadItemsAsync(forceRefresh: true, silentRefresh: true);
                if (!_disposed) StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Create folder failed for {Name}", folderName);
        }
        finally
        {
            if (!_disposed)
            {
                _busy = false;
                StateHasChanged();
            }
        }
        if (success)
            Toasts.Success($"Created folder \"{folderName}\"");
        else
            Toasts.Error("Create folder failed");
    }

    /// <summary>
    /// Clears both the prompt flag and the target, so a later prompt starts fresh.
    /// </summary>
    void CancelRenamePrompt()
    {
        _renamePromptOpen = false;
        _renameTarget = null;
    }

    /// <summary>
    /// Returns an error message or null for a valid name. For example, "a/b" is rejected, and 256
    /// characters is too long while 255 passes.
    /// </summary>
    static string? ValidateRename(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Name is required";
        if (name.IndexOfAny(['/', '\\']) >= 0) return "Name cannot contain / or \\";
        if (name.Length > 255) return "Name is too long";
        return null;
    }

    /// <summary>
    /// Renames through the drive service, closes the prompt on success, patches the matching row in
    /// place, then reloads silently in the background. Toasts come after _busy is cleared.
    /// </summary>
    async Task RenameSelectedAsync(string newName)
    {
        if (_busy || _renameTarget is null) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;
        var target = _renameTarget;

        _busy = true;
        StateHasChanged();
        var success = false;
        try
        {
            var (_, resultName) = await DriveService.RenameItemAsync(driveId, target.Id, newName);
            Log.Debug("Renamed {Id} from {Old} to {New}", target.Id, target.Name, newName);
            _renamePromptOpen = false;
            _renameTarget = null;
            success = true;
            // A new DriveItemInfo is built from the listed fields of the old one with the new name
            // and stored at the same index.
            var idx = _items.FindIndex(i => i.Id == target.Id);
            if (idx >= 0)
            {
                // Use the name Graph echoed back if we got one, otherwise
                // patch the local copy optimistically.
                _items[idx] = new Models.DriveItemInfo
                {
                    Id = target.Id,
                    Name = resultName ?? newName,
                    IsFolder = target.IsFolder,
                    DriveId = target.DriveId,
                    ParentId = target.ParentId,
                    ParentPath = target.ParentPath,
                    Size = target.Size,
                    LastModified = target.LastModified,
                    LastModifiedBy = target.LastModifiedBy,
                    ChildCount = target.ChildCount
                };
                StateHasChanged();
            }
            _ = InvokeAsync(async () =>
            {
                await LoadItemsAsync(forceRefresh: true, silentRefresh: true);
                if (!_disposed) StateHasChanged();
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Rename failed for {Name}", target.Name);
        }
        finally
        {
            if (!_disposed)
            {
                _busy = false;
                StateHasChanged();
            }
        }
        if (success)
            Toasts.Success($"Renamed to \"{newName}\"");
        else
            Toasts.Error("Rename failed");
    }

    /// <summary>
    /// Opens only with a selection and no work in progress.
    /// </summary>
    void ShowDeleteConfirm()
    {
        if (!HasSelection || _busy) return;
        _deleteConfirmOpen = true;
    }

    void CancelDeleteConfirm() => _deleteConfirmOpen = false;

    /// <summary>
    /// Deletes targets one at a time and remembers which ids succeeded. Unless disposed, the
    /// finally block removes those rows, clears selection, closes the dialog and queues a silent
    /// reload.
    /// </summary>
    async Task DeleteSelectedAsync()
    {
        if (_busy || !HasSelection) return;
        var driveId = State.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        var targets = _selectedIds
            .Select(id => _items.FirstOrDefault(i => i.Id == id))
            .Where(i => i is not null)
            .Cast<Models.DriveItemInfo>()
            .ToList();
        if (targets.Count == 0) return;

        _busy = true;
        StateHasChanged();
        var ok = 0;
        var fail = 0;
        var deletedIds = new HashSet<string>();
        try
        {
            foreach (var item in targets)
            {
                if (item is null) continue;
                try
                {
                    await DriveService.DeleteItemAsync(driveId, item.Id);
                    Log.Debug("Deleted {Name} ({Id})", item.Name, item.Id);
                    ok++;
                    deletedIds.Add(item.Id);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Delete failed for {Name}", item.Name);
                    fail++;
                }
            }
        }
        finally
        {
            if (!_disposed)
            {
                _busy = false;
                _deleteConfirmOpen = false;
                if (ok > 0)
                {
                    // Only rows whose delete succeeded are removed, so failed items stay visible.
                    _items.RemoveAll(i => deletedIds.Contains(i.Id));
                }
                _selectedIds.Clear();
                Selection.Clear();
                StateHasChanged();
                _ = InvokeAsync(async () =>
                {
                    await LoadItemsAsync(forceRefresh: true, silentRefresh: true);
                    if (!_disposed) StateHasChanged();
                });
            }
        }

        if (ok > 0)
            Toasts.Success(ok == 1 ? "Deleted 1 item" : $"Deleted {ok} items");
        if (fail > 0)
            Toasts.Error(fail == 1 ? "1 delete failed" : $"{fail} deletes failed");
    }

    // Kept as a fallback for when the native save panel can't run
    // (sandboxed, headless CI). User dialogs use LocalFiles —
    // see ShowSaveFileDialogAsync.
    static string ResolveDownloadDir()
    {
        // Uses the Downloads folder under the user profile when it exists, otherwise the profile
        // folder itself.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var downloads = Path.Combine(home, "Downloads");
        return Directory.Exists(downloads) ? downloads : home;
    }

    /// <summary>
    /// Date only; the time of day is not shown.
    /// </summary>
    static string FormatDate(DateTime dt) => dt.ToString("yyyy-MM-dd");

    // Keyboard shortcuts only act when no modal is open, so Enter while the
    // Create-folder modal is open doesn't kick off a refresh.
    bool _anyModalOpen =>
        _deleteConfirmOpen || _renamePromptOpen || _newFolderPromptOpen || _movePickerOpen;

    /// <summary>
    /// Shortcut events are checked first, then the work is marshalled onto the component's
    /// dispatcher with InvokeAsync.
    /// </summary>
    void HandleKbdRefresh()
    {
        if (_disposed || _anyModalOpen) return;
        _ = InvokeAsync(async () =>
        {
            await RefreshGrid();
        });
    }
    /// <summary>
    /// The guard is checked when the key is pressed; ShowDeleteConfirm repeats its own checks when
    /// it runs on the dispatcher.
    /// </summary>
    void HandleKbdDelete()
    {
        if (_disposed || _busy || _anyModalOpen || !HasSelection) return;
        _ = InvokeAsync(() =>
        {
            ShowDeleteConfirm();
            StateHasChanged();
        });
    }
    void HandleKbdRename()
    {
        if (_disposed || _busy || _anyModalOpen || !HasSingleSelection) return;
        _ = InvokeAsync(() =>
        {
            ShowRenamePrompt();
            StateHasChanged();
        });
    }
    void HandleKbdNewFolder()
    {
        if (_disposed || _busy || _anyModalOpen || !CanCreateFolder) return;
        _ = InvokeAsync(() =>
        {
            ShowNewFolderPrompt();
            StateHasChanged();
        });
    }
    /// <summary>
    /// Dialogs are checked in a fixed order: delete, rename, new folder, then move picker. Only the
    /// first open one is closed, with one render.
    /// </summary>
    void HandleKbdEscape()
    {
        // Only dismiss the topmost open modal.
        if (_disposed) return;
        _ = InvokeAsync(() =>
        {
            if (_deleteConfirmOpen) { _deleteConfirmOpen = false; StateHasChanged(); return; }
            if (_renamePromptOpen) { _renamePromptOpen = false; _renameTarget = null; StateHasChanged(); return; }
            if (_newFolderPromptOpen) { _newFolderPromptOpen = false; StateHasChanged(); return; }
            if (_movePickerOpen) { _movePickerOpen = false; StateHasChanged(); }
        });
    }

    /// <summary>
    /// Only ids starting with "__uploading_" are upload placeholders. The key is ParentId and Name
    /// joined with a slash, e.g. "p1/a.txt".
    /// </summary>
    static string? UploadKey(DriveItemInfo item)
    {
        if (!(item.Id?.StartsWith("__uploading_") ?? false)) return null;
        return $"{item.ParentId}/{item.Name}";
    }

    /// <summary>
    /// Sets _disposed first so in-flight continuations stop, cancels this grid's browse requests
    /// and removes every event handler. It then disconnects and disposes the JS module, ignoring
    /// errors, and finally releases the .NET reference given to JavaScript.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        if (_browseRequestOwner is { } owner)
            Requests.CancelKind(owner, "file-grid");
        State.OnChange -= OnStateChanged;
        Workspace.OnChange -= OnWorkspaceChanged;
        UploadProgress.OnChange -= OnUploadProgressChanged;
        _render.Dispose();
        Shortcuts.OnFilesRefresh -= HandleKbdRefresh;
        Shortcuts.OnFilesDelete -= HandleKbdDelete;
        Shortcuts.OnFilesRename -= HandleKbdRename;
        Shortcuts.OnFilesNewFolder -= HandleKbdNewFolder;
        Shortcuts.OnFilesEscape -= HandleKbdEscape;
        if (_workspaceModule is not null)
        {
            try
            {
                await _workspaceModule.InvokeVoidAsync(
                    "disconnectWorkspaceSurface", _surfaceHost);
            }
            catch
            {
            }

            try
            {
                await _workspaceModule.DisposeAsync();
            }
            catch
            {
            }
        }

        _workspaceSelf?.Dispose();
    }
}
