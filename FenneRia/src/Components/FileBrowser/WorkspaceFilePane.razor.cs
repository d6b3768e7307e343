/*
 * Renders one side of a split workspace as a file pane. Until a location is set it shows a
 * placeholder; after that it shows a header (title actions, back/forward, breadcrumbs, tools)
 * followed by the folder's items as a tree, list, icon grid or details grid. OnParametersSetAsync
 * builds an identity string from the location and RefreshRevision and starts LoadAsync only when
 * that string changes. LoadAsync tags each browse with a generation number so results from
 * superseded, cancelled or disposed loads are dropped, then applies the first listing and later a
 * background refresh. User actions become commands sent to the workspace store, usually after
 * focusing this pane, while the selection is mirrored locally for rendering. After the first
 * render a script module wires cross-pane drag and drop, which calls back into BeginWorkspaceDrag
 * and DropOnWorkspacePane; DisposeAsync cancels the browse and unwires the module.
 */
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Serilog;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Implements IAsyncDisposable so the script binding and any in-flight browse request are released
/// when the component is removed.
/// </summary>
public class WorkspaceFilePane : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Full listing of the current folder from the last applied browse result. Selection, drag and
    /// the item count use this unfiltered list; search and filter apply only in VisibleItems.
    /// </summary>
    private IReadOnlyList<DriveItemInfo> _items = Array.Empty<DriveItemInfo>();
    /// <summary>
    /// Local copy of the selected ids, compared ordinally. It is rebuilt from the pane's stored
    /// selection on every parameter set and pruned to ids in _items whenever a listing is applied.
    /// </summary>
    private HashSet<string> _selectedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Bumped by each LoadAsync and by CancelBrowse; async continuations compare their captured
    /// value against it. For example, load A takes 1 and load B takes 2, so A's result arriving
    /// later sees 1 != 2 and is discarded.
    /// </summary>
    private int _loadGeneration;
    /// <summary>
    /// Owner id of the latest browse started here, needed to cancel it through the request
    /// coordinator; null means there is nothing to cancel.
    /// </summary>
    private Guid? _browseRequestOwner;
    /// <summary>
    /// Identity string last acted on by OnParametersSetAsync; an equal identity on a later
    /// parameter set means re-render without reloading.
    /// </summary>
    private string? _loadedIdentity;
    /// <summary>
    /// RefreshRevision seen at the last load; null before the first load, so that load never counts
    /// as a bump.
    /// </summary>
    private int? _loadedRevision;
    private bool _loading;
    private string? _error;
    private bool _disposed;
    /// <summary>
    /// Element of the outer section, captured during render and handed to the drag script on first
    /// render.
    /// </summary>
    private ElementReference _host;
    /// <summary>
    /// Imported drag script module and the binding id it returned; both are needed to unwire in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? _dragModule;
    private string? _dragBindingId;
    /// <summary>
    /// Reference that lets the script call the JSInvokable drag methods; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<WorkspaceFilePane>? _self;
    /// <summary>
    /// Column definitions built once on first access to Columns and then reused for every render.
    /// </summary>
    private IReadOnlyList<GridColumn<DriveItemInfo>>? _columns;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IExplorerBehaviorService ExplorerBehavior { get; set; } = default!;
    [Inject] private WorkspaceTransferCoordinator Transfers { get; set; } = default!;
    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private WorkspaceBrowseCoordinator BrowseCoordinator { get; set; } = default!;

    /// <summary>
    /// Shared pane state, read on every render; ExpansionChangedAsync also mutates its
    /// ExpandedTreeItemIds set directly.
    /// </summary>
    [Parameter, EditorRequired] public WorkspacePaneState Pane { get; set; } = default!;
    /// <summary>
    /// When left as Guid.Empty, LoadAsync uses the pane id as the request owner instead.
    /// </summary>
    [Parameter] public Guid TabId { get; set; }
    /// <summary>
    /// Part of the load identity; a change to it forces a fresh listing rather than a cached one.
    /// </summary>
    [Parameter] public int RefreshRevision { get; set; }

    /// <summary>
    /// True only when an active split exists and its focused side is this pane's side.
    /// </summary>
    private bool IsFocused => Workspace.ActiveSplit?.FocusedSide == Pane.Side;
    /// <summary>
    /// Promotion to tabs needs both panes of the active split to have a location.
    /// </summary>
    private bool CanPromotePanes => Workspace.ActiveSplit is { Left.HasLocation: true, Right.HasLocation: true };
    private bool ActivateOnSingleClick => ExplorerBehavior.InteractionMode == ExplorerInteractionMode.SingleClick;
    /// <summary>
    /// Keeps the order of _items rather than the order of selection, and drops ids that are not in
    /// the current listing.
    /// </summary>
    private IReadOnlyList<DriveItemInfo> SelectedItems => _items.Where(item => _selectedIds.Contains(item.Id)).ToArray();

    /// <summary>
    /// With 1200 staged items and an operation named Move, this reads "Paste 1,200 move item(s)";
    /// the N0 group separator follows the current culture.
    /// </summary>
    private string PasteTitle => Transfers.StagedCount == 0
        ? "Nothing has been copied or cut"
        : $"Paste {Transfers.StagedCount:N0} {Transfers.StagedOperation?.ToString().ToLowerInvariant()} item(s)";

    /// <summary>
    /// Empty entries are removed, so "/Docs//Reports/" yields ["Docs", "Reports"] and a null path
    /// yields an empty array, which stands for the library root.
    /// </summary>
    private string[] PathSegments => (Pane.Navigation.CurrentPath ?? "")
        .Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Passed to SetKey on the details grid, so a change of pane, folder or sort makes the renderer
    /// discard and recreate the grid instead of reusing the old instance with new parameters.
    /// </summary>
    private string DetailsKey => $"{Pane.PaneId}:{Pane.Navigation.CurrentItemId}:{Pane.Presentation.SortKey}:{Pane.Presentation.SortAscending}";

    private IReadOnlyList<DriveItemInfo> VisibleItems
    {
        get
        {
            // Both tests must pass, and a blank value skips its test. Search text matches names
            // only, while the filter matches names or MIME type. With search "rep" and filter
            // "pdf", "report.pdf" is kept, and so is "Report" if its MimeType contains "pdf". The
            // list is rebuilt on each access.
            var query = Pane.Presentation.SearchText;
            var filter = Pane.Presentation.Filter;
            return _items.Where(item =>
                    (string.IsNullOrWhiteSpace(query) ||
                     item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
                    (string.IsNullOrWhiteSpace(filter) ||
                     item.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                     item.MimeType.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                .ToArray();
        }
    }

    /// <summary>
    /// Built once and cached in _columns. The name and size columns render through this component's
    /// cell fragments, which close over its callbacks.
    /// </summary>
    private IReadOnlyList<GridColumn<DriveItemInfo>> Columns => _columns ?? (_columns = new[]
    {
        new GridColumn<DriveItemInfo>
        {
            Key = "name",
            Header = "Name",
            Value = item => item.Name,
            Cell = DetailsNameCell
        },
        new GridColumn<DriveItemInfo>
        {
            Key = "modified",
            Header = "Modified",
            Value = item => item.LastModified,
            Width = "144px",
            Format = value => value is DateTime timestamp ? timestamp.ToString("yyyy-MM-dd") : ""
        },
        new GridColumn<DriveItemInfo>
        {
            Key = "modifiedBy",
            Header = "By",
            Value = item => item.LastModifiedBy,
            Width = "112px"
        },
        new GridColumn<DriveItemInfo>
        {
            Key = "size",
            Header = "Size",
            Value = item => item.Size,
            Width = "96px",
            Cell = DetailsSizeCell,
            Align = GridColumnAlign.Right,
            Monospace = true
        }
    });

    /// <summary>
    /// The name cell routes clicks to DetailsNameClickedAsync, so that modifier clicks,
    /// single-click activation and plain selection are handled here rather than by the grid.
    /// </summary>
    private RenderFragment<DriveItemInfo> DetailsNameCell => item => builder =>
    {
        builder.OpenComponent<DriveItemDetailsName>(0);
        builder.AddComponentParameter(1, nameof(DriveItemDetailsName.Item), item);
        builder.AddComponentParameter(2, nameof(DriveItemDetailsName.OnClick),
            EventCallback.Factory.Create<MouseEventArgs>(this, e => DetailsNameClickedAsync(e, item)));
        builder.CloseComponent();
    };

    private RenderFragment<DriveItemInfo> DetailsSizeCell => item => builder =>
    {
        // Folders show their child count (for example "12 items"); files show a formatted byte
        // size.
        builder.AddContent(0, item.IsFolder ? $"{item.ChildCount:N0} items" : FileSizeFormatter.FormatAllowZero(item.Size));
    };

    /// <summary>
    /// Each render helper numbers its own sequence from 0. The section's click handler focuses the
    /// pane; inner buttons stop propagation so that handler does not run twice.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "split-file-pane " + (IsFocused ? "focused" : ""));
        builder.AddAttribute(2, "aria-label", $"{Pane.Side} file pane: {Pane.DisplayName}{(IsFocused ? ", active" : "")}");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusPane));
        // The captured element is what OnAfterRenderAsync passes to the drag script; capture
        // happens before the first-render callback runs.
        builder.AddElementReferenceCapture(4, value => _host = value);
        // A pane without a location gets only the placeholder; no header, tools or listing are
        // rendered.
        if (!Pane.HasLocation)
        {
            RenderEmptyPane(builder);
        }
        else
        {
            RenderHeader(builder);
            RenderContent(builder);
        }
        builder.CloseElement();
    }

    private void RenderEmptyPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "split-pane-empty");
        builder.OpenComponent<Icons>(2);
        builder.AddComponentParameter(3, "Name", "folder");
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\n");
        builder.AddMarkupContent(5, "<h2>Open a location in this pane</h2>\n");
        builder.OpenElement(6, "p");
        builder.AddContent(7, IsFocused
            ? "This pane is active. Choose a site or library from the navigation rail."
            : "Target this pane, then choose a site or library from the navigation rail.");
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "class", "primary");
        // Disabled once this pane is focused. Stopping propagation keeps the section's own click
        // handler from focusing the pane a second time.
        builder.AddAttribute(12, "disabled", IsFocused);
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FocusPane));
        builder.AddEventStopPropagationAttribute(14, "onclick", true);
        builder.AddContent(15, IsFocused ? "This pane is active" : "Target this pane");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "split-pane-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "split-pane-title-row");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "split-pane-side");
        builder.AddContent(6, Pane.Side);
        builder.CloseElement();
        builder.AddMarkupContent(7, "\n");
        builder.OpenElement(8, "strong");
        builder.AddAttribute(9, "title", Pane.DisplayName);
        builder.AddContent(10, Pane.DisplayName);
        builder.CloseElement();
        if (IsFocused)
            builder.AddMarkupContent(11, "<span class=\"split-pane-focus-label\">Active</span>");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "split-pane-title-actions");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "split-pane-title-action");
        builder.AddAttribute(17, "title", "Refresh pane");
        builder.AddAttribute(18, "aria-label", $"Refresh {Pane.Side} pane");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
        // The refresh button stops the click from bubbling, so refreshing does not also focus the
        // pane.
        builder.AddEventStopPropagationAttribute(20, "onclick", true);
        builder.OpenComponent<Icons>(21);
        builder.AddComponentParameter(22, "Name", "rotate-ccw");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "type", "button");
        builder.AddAttribute(26, "class", "split-pane-title-action");
        builder.AddAttribute(27, "title", "Open panes as tabs");
        builder.AddAttribute(28, "aria-label", "Open panes as tabs");
        // Disabled unless both panes of the active split have a location, matching
        // CanPromotePanes.
        builder.AddAttribute(29, "disabled", !CanPromotePanes);
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PromotePanesToTabsAsync));
        builder.AddEventStopPropagationAttribute(31, "onclick", true);
        builder.AddMarkupContent(32,
            "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"5\" width=\"18\" height=\"15\" rx=\"1\"></rect>\n" +
            "<path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M3 9h18M8 5v4M13 5v4\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "split-pane-navigation");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        builder.AddAttribute(38, "aria-label", "Back");
        // Back and Forward are disabled when their history stacks are empty.
        builder.AddAttribute(39, "disabled", Pane.Navigation.Back.Count == 0);
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBackAsync));
        builder.AddEventStopPropagationAttribute(41, "onclick", true);
        builder.AddMarkupContent(42, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "aria-label", "Forward");
        builder.AddAttribute(47, "disabled", Pane.Navigation.Forward.Count == 0);
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoForwardAsync));
        builder.AddEventStopPropagationAttribute(49, "onclick", true);
        builder.AddMarkupContent(50, "›");
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n");

        builder.OpenElement(52, "nav");
        builder.AddAttribute(53, "class", "split-pane-breadcrumbs");
        builder.AddAttribute(54, "aria-label", $"{Pane.Side} pane location");
        // Computed once here because PathSegments splits the path again on every access.
        var segments = PathSegments;
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "type", "button");
        builder.AddAttribute(57, "class", segments.Length == 0 ? "current" : "");
        // A null attribute value makes the renderer omit aria-current, so only the current crumb
        // carries it.
        builder.AddAttribute(58, "aria-current", segments.Length == 0 ? "page" : null);
        // Depth -1 means the library root; NavigateToAsync turns it into a null path.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToAsync(-1)));
        builder.AddEventStopPropagationAttribute(60, "onclick", true);
        // Labels the root crumb with the library name, or the site name when there is no library.
        builder.AddContent(61, Pane.LibraryName ?? Pane.SiteName);
        builder.CloseElement();
        for (var index = 0; index < segments.Length; index++)
        {
            // The lambda captures this per-iteration copy because a for loop has a single shared
            // index variable. Capturing index directly would make every crumb navigate with depth
            // equal to segments.Length once the loop finishes.
            var depth = index;
            var isLast = index == segments.Length - 1;
            builder.AddMarkupContent(62, "<span aria-hidden=\"true\">/</span>\n");
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", isLast ? "current" : "");
            builder.AddAttribute(66, "aria-current", isLast ? "page" : null);
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToAsync(depth)));
            builder.AddEventStopPropagationAttribute(68, "onclick", true);
            builder.AddContent(69, segments[index]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n");

        RenderTools(builder);
        builder.CloseElement();
    }

    private void RenderTools(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "split-pane-tools");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "split-pane-transfer-tools");
        builder.AddAttribute(4, "role", "group");
        builder.AddAttribute(5, "aria-label", $"{Pane.Side} pane clipboard");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySelection));
        builder.AddEventStopPropagationAttribute(9, "onclick", true);
        // Copy and Cut stay disabled while nothing is selected, so Stage is never called with an
        // empty selection from these buttons.
        builder.AddAttribute(10, "disabled", _selectedIds.Count == 0);
        builder.AddAttribute(11, "title", "Copy selected items");
        builder.AddContent(12, "Copy");
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n");
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CutSelection));
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.AddAttribute(18, "disabled", _selectedIds.Count == 0);
        builder.AddAttribute(19, "title", "Cut selected items");
        builder.AddContent(20, "Cut");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PasteAsync));
        builder.AddEventStopPropagationAttribute(25, "onclick", true);
        // Paste is blocked while nothing is staged and while a transfer is being planned or is
        // running.
        builder.AddAttribute(26, "disabled", Transfers.StagedCount == 0 || Transfers.IsPlanning || Transfers.IsRunning);
        builder.AddAttribute(27, "title", PasteTitle);
        builder.AddContent(28, "Paste");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "workspace-view-selector");
        builder.AddAttribute(32, "role", "group");
        builder.AddAttribute(33, "aria-label", $"{Pane.Side} pane file view");
        // One button per FileViewMode value. The foreach variable is fresh on each iteration, so
        // each closure keeps its own mode.
        foreach (var mode in Enum.GetValues<FileViewMode>())
        {
            var active = Pane.Presentation.ViewMode == mode;
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "workspace-view-button " + (active ? "active" : ""));
            builder.AddAttribute(37, "aria-label", $"{mode} view in {Pane.Side} pane");
            builder.AddAttribute(38, "aria-pressed", active ? "true" : "false");
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetViewAsync(mode)));
            builder.AddEventStopPropagationAttribute(40, "onclick", true);
            builder.AddContent(41, ViewGlyph(mode));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n");

        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "type", "search");
        builder.AddAttribute(45, "value", Pane.Presentation.SearchText);
        // Each keystroke sends the text to the store. The displayed value comes back from
        // Pane.Presentation.SearchText on the next render.
        builder.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.AddEventStopPropagationAttribute(47, "onclick", true);
        builder.AddAttribute(48, "aria-label", $"Filter {Pane.Side} pane");
        builder.AddAttribute(49, "placeholder", "Filter this pane…");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\n");

        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "split-pane-count");
        // Counts the full listing, not the search- or filter-reduced VisibleItems.
        builder.AddContent(53, _items.Count.ToString("N0"));
        builder.AddContent(54, " items");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The order of checks decides what shows: unavailable first, then the loading placeholder,
    /// then the error, then the chosen view. The loading and error cases apply only when _items is
    /// empty, so a reload or failed refresh of a populated folder keeps showing the old items.
    /// </summary>
    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "split-pane-content");
        // Renders aria-busy as "true" or "false".
        builder.AddAttribute(2, "aria-busy", _loading.ToString().ToLowerInvariant());
        if (Pane.LoadState == WorkspaceTabLoadState.Unavailable)
        {
            builder.AddMarkupContent(3,
                "<div class=\"split-pane-error\" role=\"alert\"><p>This location is unavailable.</p>\n" +
                "<small>The site may have been removed or your access may have changed.</small></div>");
        }
        else if (_loading && _items.Count == 0)
        {
            builder.OpenComponent<LoadingPlaceholder>(4);
            builder.AddComponentParameter(5, "Label", "Loading " + Pane.DisplayName + "…");
            builder.CloseComponent();
        }
        else if (_error is not null && _items.Count == 0)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "split-pane-error");
            builder.AddAttribute(8, "role", "alert");
            builder.OpenElement(9, "p");
            builder.AddContent(10, _error);
            builder.CloseElement();
            builder.AddMarkupContent(11, "\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddContent(15, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Tree, List and Icons get dedicated views; Details and any other mode fall through to
            // the data grid.
            switch (Pane.Presentation.ViewMode)
            {
                case FileViewMode.Tree:
                    builder.OpenComponent<FileTreeView>(16);
                    builder.AddComponentParameter(17, "Items", VisibleItems);
                    // The tree view receives the pane id, not TabId, as its tab id.
                    builder.AddComponentParameter(18, "TabId", Pane.PaneId);
                    builder.AddComponentParameter(19, "DriveId", Pane.DriveId ?? "");
                    builder.AddComponentParameter(20, "RootPath", Pane.Navigation.CurrentPath);
                    // The casts pass the same mutable set instances typed as read-only, so the
                    // tree sees changes that ExpansionChangedAsync makes to ExpandedTreeItemIds.
                    builder.AddComponentParameter(21, "ExpandedIds", (IReadOnlySet<string>)Pane.Presentation.ExpandedTreeItemIds);
                    builder.AddComponentParameter(22, "SelectedIds", (IReadOnlySet<string>)_selectedIds);
                    builder.AddComponentParameter(23, "FocusedItemId", Pane.Presentation.FocusedItemId);
                    builder.AddComponentParameter(24, "SelectedIdsChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, SelectionChangedAsync));
                    builder.AddComponentParameter(25, "FocusChanged", EventCallback.Factory.Create<string>(this, FocusChangedAsync));
                    builder.AddComponentParameter(26, "ExpansionChanged", EventCallback.Factory.Create<(string, bool)>(this, ExpansionChangedAsync));
                    builder.AddComponentParameter(27, "ActivateOnSingleClick", ActivateOnSingleClick);
                    builder.AddComponentParameter(28, "OnActivate", EventCallback.Factory.Create<DriveItemInfo>(this, ActivateAsync));
                    builder.CloseComponent();
                    break;
                case FileViewMode.List:
                    builder.OpenComponent<FileListView>(29);
                    builder.AddComponentParameter(30, "Items", VisibleItems);
                    builder.AddComponentParameter(31, "SelectedIds", (IReadOnlySet<string>)_selectedIds);
                    builder.AddComponentParameter(32, "ShowSelectionCheckboxes", false);
                    builder.AddComponentParameter(33, "FocusedItemId", Pane.Presentation.FocusedItemId);
                    builder.AddComponentParameter(34, "SelectedIdsChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, SelectionChangedAsync));
                    builder.AddComponentParameter(35, "FocusChanged", EventCallback.Factory.Create<string>(this, FocusChangedAsync));
                    builder.AddComponentParameter(36, "ActivateOnSingleClick", ActivateOnSingleClick);
                    builder.AddComponentParameter(37, "OnActivate", EventCallback.Factory.Create<DriveItemInfo>(this, ActivateAsync));
                    builder.CloseComponent();
                    break;
                case FileViewMode.Icons:
                    builder.OpenComponent<FileIconsView>(38);
                    builder.AddComponentParameter(39, "Items", VisibleItems);
                    builder.AddComponentParameter(40, "TenantId", Pane.Identity?.TenantId ?? "");
                    builder.AddComponentParameter(41, "DriveId", Pane.DriveId ?? "");
                    builder.AddComponentParameter(42, "SelectedIds", (IReadOnlySet<string>)_selectedIds);
                    builder.AddComponentParameter(43, "ShowSelectionCheckboxes", false);
                    builder.AddComponentParameter(44, "FocusedItemId", Pane.Presentation.FocusedItemId);
                    builder.AddComponentParameter(45, "SelectedIdsChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, SelectionChangedAsync));
                    builder.AddComponentParameter(46, "FocusChanged", EventCallback.Factory.Create<string>(this, FocusChangedAsync));
                    builder.AddComponentParameter(47, "ActivateOnSingleClick", ActivateOnSingleClick);
                    builder.AddComponentParameter(48, "OnActivate", EventCallback.Factory.Create<DriveItemInfo>(this, ActivateAsync));
                    builder.CloseComponent();
                    break;
                default:
                    builder.OpenComponent<DataGrid<DriveItemInfo>>(49);
                    builder.AddComponentParameter(50, "Items", VisibleItems);
                    builder.AddComponentParameter(51, "RowId", (Func<DriveItemInfo, string>)(item => item.Id));
                    builder.AddComponentParameter(52, "Columns", Columns);
                    builder.AddComponentParameter(53, "SelectionMode", GridSelectionMode.Multi);
                    builder.AddComponentParameter(54, "SelectionCheckboxPlacement", GridSelectionCheckboxPlacement.HeaderOnlyInFirstColumn);
                    builder.AddComponentParameter(55, "SelectedIds", (IReadOnlyCollection<string>)_selectedIds);
                    builder.AddComponentParameter(56, "SelectedIdsChanged", EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, SelectionChangedAsync));
                    builder.AddComponentParameter(57, "ActiveId", Pane.Presentation.FocusedItemId);
                    builder.AddComponentParameter(58, "OnSelectionCommitted", EventCallback.Factory.Create<IReadOnlyList<DriveItemInfo>>(this, SelectionCommittedAsync));
                    builder.AddComponentParameter(59, "OnActiveItemChanged", EventCallback.Factory.Create<DriveItemInfo>(this, ItemFocusedAsync));
                    // Pointer clicks go through SingleClickActivateAsync, which activates only in
                    // single-click mode on a plain single click.
                    builder.AddComponentParameter(60, "OnRowPointerClick", EventCallback.Factory.Create<(DriveItemInfo, MouseEventArgs)>(this, SingleClickActivateAsync));
                    // In single-click mode the grid's double-click activation is switched off, and
                    // activation comes from the pointer-click path instead.
                    builder.AddComponentParameter(61, "DisableDoubleClickActivation", ActivateOnSingleClick);
                    builder.AddComponentParameter(62, "OnRowActivate", EventCallback.Factory.Create<DriveItemInfo>(this, ActivateAsync));
                    // Folders are grouped ahead of files.
                    builder.AddComponentParameter(63, "GroupFirst", (Func<DriveItemInfo, bool>)(item => item.IsFolder));
                    builder.AddComponentParameter(64, "SortMode", SortMode.Internal);
                    builder.AddComponentParameter(65, "InitialSortKey", Pane.Presentation.SortKey);
                    builder.AddComponentParameter(66, "InitialSortAsc", Pane.Presentation.SortAscending);
                    builder.AddComponentParameter(67, "OnSortChanged", EventCallback.Factory.Create<(string, bool)>(this, SortChangedAsync));
                    builder.AddComponentParameter(68, "Virtualize", true);
                    builder.AddComponentParameter(69, "ItemSize", 32);
                    builder.AddComponentParameter(70, "Loading", _loading);
                    builder.AddComponentParameter(71, "ShowHeader", true);
                    builder.AddComponentParameter(72, "ShowActionToolbar", false);
                    builder.AddComponentParameter(73, "ShowFooter", false);
                    builder.AddComponentParameter(74, "EmptyTitle", "Empty folder");
                    builder.AddComponentParameter(75, "EmptyBody", "This location contains no files or folders.");
                    builder.SetKey(DetailsKey);
                    builder.CloseComponent();
                    break;
            }
        }
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // The selection is reloaded from the store on every parameter set. A local selection
        // change therefore persists only after it has been written back through
        // SetWorkspacePaneSelection.
        _selectedIds = new HashSet<string>(Pane.Presentation.SelectedItemIds, StringComparer.Ordinal);
        // For an unavailable location, any pending browse is cancelled and the state is cleared.
        // Resetting _loadedIdentity makes the next available parameter set reload even if its
        // identity matches the last one.
        if (Pane.LoadState == WorkspaceTabLoadState.Unavailable)
        {
            CancelBrowse();
            _items = Array.Empty<DriveItemInfo>();
            _loading = false;
            _error = null;
            _loadedIdentity = null;
            return;
        }

        // For example "canon|Docs/Reports|item42|3". A change of drive identity, path, item id or
        // RefreshRevision produces a new string and so triggers a load.
        var identity = Pane.HasLocation
            ? $"{Pane.Identity!.Canonical}|{Pane.Navigation.CurrentPath}|{Pane.Navigation.CurrentItemId}|{RefreshRevision}"
            : null;
        // Identical identity means the parameters changed without affecting the location, so no
        // reload is needed.
        if (identity == _loadedIdentity)
            return;

        _loadedIdentity = identity;
        // Without a location the listing is cleared and no request is started.
        if (identity is null)
        {
            _items = Array.Empty<DriveItemInfo>();
            return;
        }

        // A bumped RefreshRevision means a transfer changed the folder, so the cached listing is
        // bypassed; the first load and plain navigation still read the cache.
        var revisionBumped = _loadedRevision is { } loaded && loaded != RefreshRevision;
        _loadedRevision = RefreshRevision;
        await LoadAsync(forceRefresh: revisionBumped);
    }

    /// <summary>
    /// Drag wiring is set up once, after the host element exists. Any failure is logged at Debug
    /// level, and the pane keeps working without cross-pane drag.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        try
        {
            _dragModule = await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-split.js");
            _self = DotNetObjectReference.Create(this);
            // The script receives the host element and the .NET reference, and returns a binding
            // id that DisposeAsync uses to unwire.
            _dragBindingId = await _dragModule.InvokeAsync<string>("wireWorkspacePane", _host, _self);
        }
        catch (Exception exception)
        {
            Log.Debug(exception, "Cross-pane drag support could not be installed");
        }
    }

    private async Task LoadAsync(bool forceRefresh)
    {
        // Claims a new generation before anything is awaited, so every older load still running
        // becomes stale.
        var generation = Interlocked.Increment(ref _loadGeneration);
        // Owner and namespace here must match what CancelBrowse rebuilds, or cancellation would
        // miss this request. A side named Left gives the namespace "split-pane-left".
        var requestOwner = TabId == Guid.Empty ? Pane.PaneId : TabId;
        _browseRequestOwner = requestOwner;
        var namespaceId = $"split-pane-{Pane.Side.ToString().ToLowerInvariant()}";
        // Start returns an operation with an Initial result task and a Refresh task, the latter
        // observed only for non-forced loads.
        var operation = BrowseCoordinator.Start(new WorkspaceBrowseRequest(
            requestOwner,
            namespaceId,
            Pane.PaneId.ToString(),
            Pane.DriveId,
            Pane.Navigation.CurrentPath,
            Pane.Navigation.CurrentItemId), forceRefresh);
        _loading = true;
        _error = null;
        try
        {
            var result = await operation.Initial;
            // A stale or disposed load must not overwrite the listing owned by a newer load.
            if (_disposed || generation != _loadGeneration)
                return;
            ApplyBrowseResult(result);
            // A non-forced load can be answered from the cached listing, so its follow-up refresh
            // is watched in the background. A forced load already fetched fresh data, so it is not
            // watched.
            if (!forceRefresh)
                _ = ObserveBrowseRefreshAsync(operation.Refresh, generation);
        }
        catch (OperationCanceledException) when (_disposed || generation != _loadGeneration)
        {
        }
        catch (Exception exception)
        {
            if (_disposed || generation != _loadGeneration)
                return;
            Log.Warning(exception, "Split pane {Side} could not load {DriveId}", Pane.Side, Pane.DriveId);
            // This message is shown only when no items are loaded; with items present, the old
            // listing stays visible.
            _error = "Couldn't load this location.";
        }
        finally
        {
            // Only the current generation clears _loading, so an older load finishing late cannot
            // hide the spinner of a newer one.
            if (generation == _loadGeneration)
                _loading = false;
            if (!_disposed && generation == _loadGeneration)
                StateHasChanged();
        }
    }

    /// <summary>
    /// Replaces the listing and prunes the local selection to ids still present. For example, {a,
    /// b} with a new listing of a and c leaves {a}. The store's selection is not updated here.
    /// </summary>
    private void ApplyBrowseResult(BrowseResult result)
    {
        _items = result.Items;
        _selectedIds.IntersectWith(_items.Select(item => item.Id));
    }

    private async Task ObserveBrowseRefreshAsync(Task<BrowseResult?> refreshTask, int generation)
    {
        // A null refresh result means there is nothing newer to apply.
        var fresh = await refreshTask;
        if (fresh is null || _disposed || generation != _loadGeneration)
            return;

        // The background continuation is dispatched onto the renderer's context before touching
        // state. Staleness is checked again inside because another load may have started between
        // the await and the dispatch.
        await InvokeAsync(() =>
        {
            if (_disposed || generation != _loadGeneration)
                return;
            ApplyBrowseResult(fresh);
            StateHasChanged();
        });
    }

    private void CancelBrowse()
    {
        // Without a recorded owner no browse was started, so there is nothing to cancel or
        // invalidate.
        if (_browseRequestOwner is not { } owner)
            return;
        // Bumping the generation makes pending continuations of the cancelled load drop their
        // results.
        Interlocked.Increment(ref _loadGeneration);
        var namespaceId = $"split-pane-{Pane.Side.ToString().ToLowerInvariant()}";
        Requests.Cancel(owner, namespaceId, Pane.PaneId.ToString());
        _browseRequestOwner = null;
    }

    /// <summary>
    /// Copy and Cut stage the current selection with the Copy or Move operation; Paste asks the
    /// coordinator to prepare a transfer into this pane using the Ask conflict strategy.
    /// </summary>
    private void CopySelection() => Transfers.Stage(Pane, SelectedItems, WorkspaceTransferOperation.Copy);
    private void CutSelection() => Transfers.Stage(Pane, SelectedItems, WorkspaceTransferOperation.Move);
    private Task PasteAsync() => Transfers.PrepareAsync(Pane, false, WorkspaceConflictStrategy.Ask);

    /// <summary>
    /// Called from the drag script. An unknown id is ignored. Dragging a selected item stages the
    /// whole selection, while dragging an unselected item stages only that item.
    /// </summary>
    [JSInvokable]
    public void BeginWorkspaceDrag(string itemId)
    {
        var item = _items.FirstOrDefault(candidate => candidate.Id == itemId);
        if (item is null)
            return;

        var items = _selectedIds.Contains(itemId) && SelectedItems.Count > 0
            ? SelectedItems
            : new[] { item };
        Transfers.StageDrag(Pane, items);
    }

    /// <summary>
    /// Called from the drag script on drop. When the target id is null, unknown or names a file,
    /// the transfer targets the pane's current folder. When it names a listed folder, a copy of the
    /// pane state pointing into that folder becomes the target.
    /// </summary>
    [JSInvokable]
    public Task DropOnWorkspacePane(string? targetItemId)
    {
        var targetFolder = _items.FirstOrDefault(item => item.Id == targetItemId && item.IsFolder);
        if (targetFolder is null)
            return Transfers.PrepareAsync(Pane, true);

        var target = new WorkspacePaneState
        {
            PaneId = Pane.PaneId,
            Side = Pane.Side,
            Identity = Pane.Identity,
            Kind = Pane.Kind,
            SiteId = Pane.SiteId,
            SiteName = Pane.SiteName,
            SiteUrl = Pane.SiteUrl,
            DriveId = Pane.DriveId,
            ListId = Pane.ListId,
            LibraryName = Pane.LibraryName,
            RootItemId = Pane.RootItemId,
            Navigation = new WorkspaceNavigationState
            {
                CurrentPath = CombinePath(Pane.Navigation.CurrentPath, targetFolder.Name),
                CurrentItemId = targetFolder.Id
            }
        };
        return Transfers.PrepareAsync(target, true);
    }

    /// <summary>
    /// Sends a focus command for this pane's side. Most handlers await this before their own
    /// command.
    /// </summary>
    private Task FocusPane() => Workspace.ExecuteAsync(new FocusWorkspacePane(Pane.Side));

    private async Task SetViewAsync(FileViewMode mode)
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new SetWorkspacePaneViewMode(Pane.Side, mode));
    }

    /// <summary>
    /// The local set is replaced immediately so the next render reflects it. The store receives
    /// items in listing order, and ids not in the listing are left out of that command.
    /// </summary>
    private async Task SelectionChangedAsync(IReadOnlyCollection<string> ids)
    {
        await FocusPane();
        _selectedIds = new HashSet<string>(ids, StringComparer.Ordinal);
        await Workspace.ExecuteAsync(new SetWorkspacePaneSelection(
            Pane.Side,
            _items.Where(item => _selectedIds.Contains(item.Id)).ToArray()));
    }

    /// <summary>
    /// Committed items from the grid go straight to the store, without focusing the pane or
    /// updating the local set.
    /// </summary>
    private Task SelectionCommittedAsync(IReadOnlyList<DriveItemInfo> items)
        => Workspace.ExecuteAsync(new SetWorkspacePaneSelection(Pane.Side, items));

    private async Task ItemFocusedAsync(DriveItemInfo item)
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new SetWorkspacePaneFocus(Pane.Side, item.Id));
    }

    private async Task FocusChangedAsync(string? itemId)
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new SetWorkspacePaneFocus(Pane.Side, itemId));
    }

    /// <summary>
    /// The pane's expanded set is changed in place before the store command, so the tree sees the
    /// change through the shared set. The command itself carries no side.
    /// </summary>
    private async Task ExpansionChangedAsync((string ItemId, bool Expanded) change)
    {
        await FocusPane();
        if (change.Expanded)
            Pane.Presentation.ExpandedTreeItemIds.Add(change.ItemId);
        else
            Pane.Presentation.ExpandedTreeItemIds.Remove(change.ItemId);
        await Workspace.ExecuteAsync(new SetWorkspaceTreeExpansion(change.ItemId, change.Expanded));
    }

    /// <summary>
    /// Only the details grid raises this; the sort command carries no side.
    /// </summary>
    private async Task SortChangedAsync((string Key, bool Ascending) sort)
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new SetWorkspaceSort(sort.Key, sort.Ascending));
    }

    /// <summary>
    /// Folders are opened in this pane by appending their name to the current path. Files are
    /// opened through the explorer behaviour service, and a failure shows an error toast with a
    /// fallback message.
    /// </summary>
    private async Task ActivateAsync(DriveItemInfo item)
    {
        await FocusPane();
        if (item.IsFolder)
        {
            var path = CombinePath(Pane.Navigation.CurrentPath, item.Name);
            await Workspace.ExecuteAsync(new NavigateWorkspacePane(Pane.Side, path, item.Id));
            return;
        }

        var result = await ExplorerBehavior.OpenFileAsync(Pane.DriveId ?? "", item);
        if (!result.Succeeded)
            Toasts.Error(result.Error ?? "The file could not be opened.");
    }

    private Task SingleClickActivateAsync((DriveItemInfo Item, MouseEventArgs Args) pointer)
    {
        if (!ShouldActivateFromSingleClick(pointer.Args))
            return Task.CompletedTask;

        return ActivateAsync(pointer.Item);
    }

    /// <summary>
    /// Ctrl, Meta or Shift toggles the clicked item within the selection (Shift does not select a
    /// range). A plain click in single-click mode selects only this item and then activates it.
    /// Otherwise the click selects only this item.
    /// </summary>
    private async Task DetailsNameClickedAsync(MouseEventArgs args, DriveItemInfo item)
    {
        if (args.CtrlKey || args.MetaKey || args.ShiftKey)
        {
            var ids = new HashSet<string>(_selectedIds, StringComparer.Ordinal);
            if (!ids.Remove(item.Id))
                ids.Add(item.Id);
            await SelectionChangedAsync(ids);
            return;
        }

        if (ShouldActivateFromSingleClick(args))
        {
            var ids = new HashSet<string>(StringComparer.Ordinal) { item.Id };
            await SelectionChangedAsync(ids);
            await ActivateAsync(item);
            return;
        }

        var selected = new HashSet<string>(StringComparer.Ordinal) { item.Id };
        await SelectionChangedAsync(selected);
    }

    /// <summary>
    /// Detail is the browser's click count, so the second click of a double click (Detail 2) does
    /// not activate again.
    /// </summary>
    private bool ShouldActivateFromSingleClick(MouseEventArgs args)
        => ActivateOnSingleClick && !args.CtrlKey && !args.MetaKey && !args.ShiftKey && args.Detail <= 1;

    /// <summary>
    /// With segments ["Docs", "Reports", "Q1"]: depth 1 gives "Docs/Reports" with no item id; depth
    /// 2 gives "Docs/Reports/Q1" and keeps the current item id; depth -1 gives a null path for the
    /// root. Any leading slash is dropped when the segments are rejoined.
    /// </summary>
    private async Task NavigateToAsync(int depth)
    {
        await FocusPane();
        var segments = PathSegments;
        var path = depth < 0 ? null : string.Join('/', segments.Take(depth + 1));
        var itemId = depth == segments.Length - 1 ? Pane.Navigation.CurrentItemId : null;
        await Workspace.ExecuteAsync(new NavigateWorkspacePane(Pane.Side, path, itemId));
    }

    /// <summary>
    /// Focuses this pane first; the back and forward commands themselves name no pane.
    /// </summary>
    private async Task GoBackAsync()
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new NavigateWorkspaceBack());
    }

    private async Task GoForwardAsync()
    {
        await FocusPane();
        await Workspace.ExecuteAsync(new NavigateWorkspaceForward());
    }

    /// <summary>
    /// A forced load skips the cache and, by taking a new generation, discards any earlier load
    /// still in flight.
    /// </summary>
    private Task RefreshAsync() => LoadAsync(forceRefresh: true);

    /// <summary>
    /// Promotion does not focus the pane first.
    /// </summary>
    private async Task PromotePanesToTabsAsync()
    {
        await Workspace.ExecuteAsync(new PromoteWorkspaceSplitToTabs());
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        await FocusPane();
        // A null input value sends a null search text.
        await Workspace.ExecuteAsync(new SetWorkspaceSearch(args.Value?.ToString()));
    }

    /// <summary>
    /// A blank parent yields just the name. "Docs/" with "a.txt" yields "Docs/a.txt", because
    /// trailing slashes are trimmed before joining.
    /// </summary>
    private static string? CombinePath(string? parent, string name)
        => string.IsNullOrWhiteSpace(parent) ? name : parent.TrimEnd('/') + "/" + name;

    /// <summary>
    /// Icons view and any unlisted mode share the default glyph.
    /// </summary>
    private static string ViewGlyph(FileViewMode mode) => mode switch
    {
        FileViewMode.Details => "▤",
        FileViewMode.Tree => "≼",
        FileViewMode.List => "☷",
        _ => "▦"
    };

    public async ValueTask DisposeAsync()
    {
        // Set first so that continuations still in flight see the component as disposed and drop
        // their results.
        _disposed = true;
        CancelBrowse();
        // Unwiring runs only if the first-render wiring completed and returned a binding id. A
        // disconnected circuit is ignored because the browser side is already gone.
        if (_dragModule is not null && _dragBindingId is not null)
        {
            try
            {
                await _dragModule.InvokeVoidAsync("unwireWorkspacePane", _dragBindingId);
                await _dragModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
        // The .NET reference is released whether or not the script was wired.
        _self?.Dispose();
    }
}
