/*
 * Renders a virtualized, keyboard-navigable tree of drive items and loads each folder's children
 * on demand through the browse coordinator, caching them by item id. The parent owns expansion,
 * selection and focus: the component reads ExpandedIds, SelectedIds and FocusedItemId and reports
 * changes only through its callbacks. Each render rebuilds the visible rows by walking Items
 * depth-first through expanded branches whose children are cached, and adds an error row with a
 * Retry button under a branch whose load failed. Loaded branches sit in an LRU list capped at
 * BranchCacheLimit, and an expanded branch trimmed from it shows as collapsed. A change of DriveId
 * or RootPath cancels pending loads and clears every cache.
 */
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Serilog;

namespace FenneRia.Components.FileBrowser;

public class FileTreeView : ComponentBase, IDisposable
{
    /// <summary>
    /// Number of branch ids kept in _lru; with 129 loaded branches, TrimCache drops the children of
    /// the least recently touched one.
    /// </summary>
    private const int BranchCacheLimit = 128;
    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = null!;
    [Inject] private WorkspaceBrowseCoordinator BrowseCoordinator { get; set; } = null!;
    [Parameter] public IReadOnlyList<DriveItemInfo> Items { get; set; } = Array.Empty<DriveItemInfo>();
    [Parameter] public string DriveId { get; set; } = "";
    [Parameter] public string? RootPath { get; set; }
    [Parameter] public IReadOnlySet<string> ExpandedIds { get; set; } = new HashSet<string>();
    [Parameter] public IReadOnlySet<string> SelectedIds { get; set; } = new HashSet<string>();
    [Parameter] public Guid TabId { get; set; }
    [Parameter] public EventCallback<IReadOnlyCollection<string>> SelectedIdsChanged { get; set; }
    [Parameter] public EventCallback<(string Id, bool Expanded)> ExpansionChanged { get; set; }
    [Parameter] public EventCallback<DriveItemInfo> OnActivate { get; set; }
    [Parameter] public bool ActivateOnSingleClick { get; set; }
    [Parameter] public EventCallback<(DriveItemInfo Item, MouseEventArgs Args)> OnContextMenu { get; set; }
    [Parameter] public string? FocusedItemId { get; set; }
    [Parameter] public EventCallback<string?> FocusChanged { get; set; }

    private readonly Dictionary<string, IReadOnlyList<DriveItemInfo>> _children = new(StringComparer.Ordinal);
    /// <summary>
    /// In-flight operation per folder id; the stored instance marks the current load, so results
    /// from an operation replaced or removed here are discarded by IsCurrentLoad.
    /// </summary>
    private readonly Dictionary<string, WorkspaceBrowseOperation> _loads = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids still waiting for their first result; drives the spinner and is cleared once Initial is
    /// applied, so a background Refresh shows no spinner.
    /// </summary>
    private readonly HashSet<string> _foregroundLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// Message for each folder whose last load failed; VirtualRows places an error row after that
    /// folder, and a new load or a trim removes it.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);
    /// <summary>
    /// Branch ids ordered from least to most recently touched; TrimCache removes from the head.
    /// </summary>
    private readonly LinkedList<string> _lru = new();
    /// <summary>
    /// Expanded ids whose children were trimmed; IsExpanded treats them as collapsed and
    /// OnAfterRenderAsync does not reload them, until a collapse or a new result clears the flag.
    /// </summary>
    private readonly HashSet<string> _evicted = new(StringComparer.Ordinal);
    /// <summary>
    /// Request owner used when TabId is Guid.Empty.
    /// </summary>
    private readonly Guid _componentRequestId = Guid.NewGuid();
    private string? _focusedId;
    /// <summary>
    /// Last seen DriveId and RootPath, compared in OnParametersSet to detect navigation.
    /// </summary>
    private string? _lastDriveId;
    private string? _lastRootPath;
    private bool _disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-tree-view");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "file-tree-toolbar");
        builder.AddAttribute(4, "aria-label", "Tree controls");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExpandLoadedAsync()));
        builder.AddAttribute(8, "title", "Expand branches whose children are already loaded");
        builder.AddContent(9, "Expand loaded");
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CollapseAllAsync()));
        builder.AddContent(14, "Collapse all");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "file-tree-rows explorer-scroll-surface");
        builder.AddAttribute(18, "role", "tree");
        builder.AddAttribute(19, "aria-label", "Files in tree view");
        builder.AddAttribute(20, "aria-multiselectable", "true");
        // Points assistive technology at the focused row's DOM id while keyboard focus stays on
        // the container.
        builder.AddAttribute(21, "aria-activedescendant", ActiveDescendant);
        builder.AddAttribute(22, "tabindex", "0");
        builder.AddAttribute(23, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleKeyDown(args)));
        // The keys HandleKeyDown takes (Right only on a folder row): app.js prevents their browser
        // default as each is pressed, while other keys pass through.
        builder.AddAttribute(24, "data-prevent-keys", VisibleRows is { Count: > 0 } rows
            ? "ArrowDown|ArrowUp|ArrowLeft|Enter| |Home|End" + ((rows.FirstOrDefault(row => row.Item.Id == _focusedId) ?? rows[0]).Item.IsFolder ? "|ArrowRight" : "")
            : null);
        // Only rows in view are rendered; ItemSize gives 32 pixels as the row height, and error
        // rows are counted at the same size.
        builder.OpenComponent<Virtualize<TreeDisplayRow>>(25);
        builder.AddComponentParameter(26, "Items", VirtualRows);
        builder.AddComponentParameter(27, "ItemSize", 32f);
        builder.AddAttribute(28, "ChildContent", (RenderFragment<TreeDisplayRow>)RenderEntry);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one virtual row: an error entry renders as an alert with Retry, any other entry as a
    /// treeitem with expander, icon, name and meta text.
    /// </summary>
    private RenderFragment RenderEntry(TreeDisplayRow entry) => content =>
    {
        var row = entry.Row;
        if (entry.Error is { } error)
        {
            content.OpenElement(29, "div");
            content.AddAttribute(30, "class", "file-tree-branch-error");
            content.AddAttribute(31, "role", "alert");
            // Depth + 1 indents the error to the level of the folder's children.
            content.AddAttribute(32, "style", $"--tree-depth:{row.Depth + 1}");
            content.OpenElement(33, "span");
            content.AddContent(34, error);
            content.CloseElement();
            content.OpenElement(36, "button");
            content.AddAttribute(37, "type", "button");
            content.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryAsync(row)));
            content.AddContent(39, "Retry");
            content.CloseElement();
            content.CloseElement();
            return;
        }

        var selected = SelectedIds.Contains(row.Item.Id);
        var focused = string.Equals(_focusedId, row.Item.Id, StringComparison.Ordinal);
        content.OpenElement(40, "div");
        content.AddAttribute(41, "id", RowDomId(row.Item.Id));
        content.AddAttribute(42, "data-workspace-item-id", row.Item.Id);
        content.AddAttribute(43, "class", "file-tree-row " + (selected ? "selected" : "") + " " + (focused ? "focused" : ""));
        content.AddAttribute(44, "role", "treeitem");
        content.AddAttribute(45, "aria-level", row.Depth + 1);
        content.AddAttribute(46, "aria-selected", selected ? "true" : "false");
        // A null value omits aria-expanded, so only folders carry it.
        content.AddAttribute(47, "aria-expanded", row.Item.IsFolder ? IsExpanded(row.Item.Id).ToString().ToLowerInvariant() : null);
        content.AddAttribute(48, "style", $"--tree-depth:{row.Depth}");
        content.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => SelectAsync(row.Item, e)));
        content.AddAttribute(50, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDoubleClick(row.Item)));
        content.AddAttribute(51, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnContextMenu.InvokeAsync((row.Item, e))));
        // Suppresses the browser's own menu so the OnContextMenu handler can show the app's menu.
        content.AddEventPreventDefaultAttribute(52, "oncontextmenu", true);
        if (row.Item.IsFolder)
        {
            content.OpenElement(53, "button");
            content.AddAttribute(54, "type", "button");
            content.AddAttribute(55, "class", "file-tree-expander");
            content.AddAttribute(56, "aria-label", (IsExpanded(row.Item.Id) ? "Collapse" : "Expand") + " " + row.Item.Name);
            content.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleAsync(row)));
            // Stops the click from also reaching the row's onclick, so toggling a folder doesn't
            // change the selection.
            content.AddEventStopPropagationAttribute(58, "onclick", true);
            if (IsLoading(row.Item.Id))
            {
                content.AddMarkupContent(59, "<span class=\"file-tree-spinner\" aria-hidden=\"true\"></span>");
            }
            else
            {
                content.OpenElement(60, "span");
                content.AddAttribute(61, "aria-hidden", "true");
                content.AddContent(62, IsExpanded(row.Item.Id) ? "▾" : "▸");
                content.CloseElement();
            }
            content.CloseElement();
        }
        else
        {
            content.AddMarkupContent(63, "<span class=\"file-tree-expander-spacer\" aria-hidden=\"true\"></span>");
        }
        content.OpenComponent<Icons>(64);
        content.AddComponentParameter(65, "Name", row.Item.IsFolder ? "folder" : "document");
        content.CloseComponent();
        content.OpenElement(67, "span");
        content.AddAttribute(68, "class", "file-tree-name");
        content.AddAttribute(69, "title", row.Item.Name);
        content.AddContent(70, row.Item.Name);
        content.CloseElement();
        content.OpenElement(72, "span");
        content.AddAttribute(73, "class", "file-tree-meta");
        // Folders show ChildCount with group separators; files show a formatted size, with zero
        // still shown.
        content.AddContent(74, row.Item.IsFolder ? $"{row.Item.ChildCount:N0} items" : FileSizeFormatter.FormatAllowZero(row.Item.Size));
        content.CloseElement();
        content.CloseElement();
    };

    /// <summary>
    /// Rebuilt on every access from Items and the current caches, so it always reflects the latest
    /// expansion and loads.
    /// </summary>
    private IReadOnlyList<TreeRow> VisibleRows
    {
        get
        {
            var target = new List<TreeRow>();
            foreach (var item in Items) AppendVisible(target, item, 0, RootPath);
            return target;
        }
    }

    private string? ActiveDescendant => string.IsNullOrEmpty(_focusedId) ? null : RowDomId(_focusedId);
    /// <summary>
    /// Each visible row, followed by an error row when _errors has an entry for its id.
    /// </summary>
    private ICollection<TreeDisplayRow> VirtualRows
    {
        get
        {
            var rows = new List<TreeDisplayRow>();
            foreach (var row in VisibleRows)
            {
                rows.Add(new TreeDisplayRow(row, null));
                if (_errors.TryGetValue(row.Item.Id, out var error)) rows.Add(new TreeDisplayRow(row, error));
            }
            return rows;
        }
    }

    /// <summary>
    /// Resets all caches on a drive or root change, then chooses focus: the parent's FocusedItemId
    /// if that row is visible, else the current focus if still visible, else the first row, or null
    /// when the tree is empty.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.Equals(_lastDriveId, DriveId, StringComparison.Ordinal) || !string.Equals(_lastRootPath, RootPath, StringComparison.Ordinal))
        {
            CancelAllLoads();
            _children.Clear();
            _errors.Clear();
            _lru.Clear();
            _evicted.Clear();
            _lastDriveId = DriveId;
            _lastRootPath = RootPath;
        }
        if (!string.IsNullOrWhiteSpace(FocusedItemId) && VisibleRows.Any(row => row.Item.Id == FocusedItemId))
        {
            _focusedId = FocusedItemId;
            return;
        }
        if (_focusedId is null || !VisibleRows.Any(row => row.Item.Id == _focusedId))
            _focusedId = VisibleRows.FirstOrDefault()?.Item.Id;
    }

    /// <summary>
    /// Only root-level Items are scanned, with RootPath as their parent path. Items already
    /// loading, loaded, trimmed or failed are skipped, so a failed branch is not retried on every
    /// render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Continue restored expansion one branch at a time. Each completion
        // triggers a render, then the next missing branch is requested.
        var missing = Items.Where(item => item.IsFolder && ExpandedIds.Contains(item.Id) &&
                                          !_children.ContainsKey(item.Id) && !_loads.ContainsKey(item.Id) && !_evicted.Contains(item.Id) &&
                                          !_errors.ContainsKey(item.Id)).ToArray();
        foreach (var item in missing)
        {
            var row = new TreeRow(item, 0, RootPath);
            await LoadBranchAsync(row);
        }
    }

    /// <summary>
    /// Depth-first pre-order walk: with folder A expanded and cached children b and c, it yields A
    /// at depth 0, then b and c at depth 1, each child's ParentPath being CombinePath(A's parent,
    /// "A").
    /// </summary>
    private void AppendVisible(List<TreeRow> target, DriveItemInfo item, int depth, string? parentPath)
    {
        var current = new TreeRow(item, depth, parentPath);
        target.Add(current);
        if (!item.IsFolder || !IsExpanded(item.Id) || !_children.TryGetValue(item.Id, out var children)) return;
        var childPath = CombinePath(parentPath, item.Name);
        foreach (var child in children) AppendVisible(target, child, depth + 1, childPath);
    }

    /// <summary>
    /// Collapse cancels any pending load and clears the trimmed flag, while expand asks the parent
    /// first and then loads. IsExpanded still reads the ExpandedIds from before the callback.
    /// </summary>
    private async Task ToggleAsync(TreeRow row)
    {
        _focusedId = row.Item.Id;
        await FocusChanged.InvokeAsync(_focusedId);
        if (IsExpanded(row.Item.Id))
        {
            // Removing the entry before cancelling makes the load no longer current, so its
            // cancellation is swallowed by the filtered catch.
            if (_loads.Remove(row.Item.Id)) Requests.Cancel(RequestOwner, "tree-branch", row.Item.Id);
            _evicted.Remove(row.Item.Id);
            await ExpansionChanged.InvokeAsync((row.Item.Id, false));
            return;
        }
        await ExpansionChanged.InvokeAsync((row.Item.Id, true));
        await LoadBranchAsync(row);
    }

    /// <summary>
    /// Applies the Initial result first and clears the spinner, then, unless forced, awaits Refresh
    /// and applies it when it is non-null. Each step checks the load is still current.
    /// </summary>
    private async Task LoadBranchAsync(TreeRow row, bool force = false)
    {
        if (_disposed || string.IsNullOrWhiteSpace(DriveId) || !row.Item.IsFolder) return;
        // Cache hit: only marks the branch as recently used.
        if (!force && _children.ContainsKey(row.Item.Id)) { Touch(row.Item.Id); return; }

        var path = CombinePath(row.ParentPath, row.Item.Name);
        var operation = BrowseCoordinator.Start(new WorkspaceBrowseRequest(RequestOwner, "tree-branch",
            row.Item.Id, DriveId, path, row.Item.Id), force);
        // Overwriting the entry makes any earlier operation for this id stale.
        _loads[row.Item.Id] = operation;
        _foregroundLoads.Add(row.Item.Id);
        _errors.Remove(row.Item.Id);
        // Renders the spinner before the first await.
        StateHasChanged();
        try
        {
            var cached = await operation.Initial;
            if (_disposed || !IsCurrentLoad(row.Item.Id, operation)) return;
            ApplyBranchResult(row.Item.Id, cached);
            _foregroundLoads.Remove(row.Item.Id);
            StateHasChanged();

            // A forced retry applies only Initial; a null Refresh means there is nothing newer.
            if (!force && await operation.Refresh is { } fresh &&
                !_disposed && IsCurrentLoad(row.Item.Id, operation))
            {
                ApplyBranchResult(row.Item.Id, fresh);
                StateHasChanged();
            }
        }
        catch (OperationCanceledException) when (_disposed || !IsCurrentLoad(row.Item.Id, operation))
        {
            // Navigation/collapse invalidated this branch; stale rows are ignored.
        }
        catch (Exception ex)
        {
            // Failures of stale loads are dropped. A cancellation of the still-current load is not
            // matched by the filtered catch and ends here, showing the error row.
            if (_disposed || !IsCurrentLoad(row.Item.Id, operation)) return;
            Log.Warning(ex, "Failed to load tree branch {ItemId}", row.Item.Id);
            _errors[row.Item.Id] = "Couldn't load this branch.";
        }
        finally
        {
            // Removes the entry only if it is still this operation, so a newer load for the same
            // id stays tracked.
            if (_loads.TryGetValue(row.Item.Id, out var current) && ReferenceEquals(current, operation)) _loads.Remove(row.Item.Id);
            _foregroundLoads.Remove(row.Item.Id);
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Compares by reference: the operation stored for the id must be this exact instance.
    /// </summary>
    private bool IsCurrentLoad(string itemId, WorkspaceBrowseOperation operation) => _loads.TryGetValue(itemId, out var current) && ReferenceEquals(current, operation);

    /// <summary>
    /// Stores the children, clears the trimmed flag and moves the id to the LRU tail before
    /// trimming, so the branch just applied is never the one evicted.
    /// </summary>
    private void ApplyBranchResult(string itemId, BrowseResult result)
    {
        _children[itemId] = result.Items;
        _evicted.Remove(itemId);
        Touch(itemId);
        TrimCache();
    }

    /// <summary>
    /// Forcing bypasses the cache check and is passed on to BrowseCoordinator.Start.
    /// </summary>
    private Task RetryAsync(TreeRow row) => LoadBranchAsync(row, force: true);

    /// <summary>
    /// Asks the parent to expand every branch with cached children and loads nothing new. The key
    /// snapshot keeps loads completing during the awaited callbacks from breaking the enumeration.
    /// </summary>
    private async Task ExpandLoadedAsync()
    {
        foreach (var id in _children.Keys.ToArray()) await ExpansionChanged.InvokeAsync((id, true));
    }

    /// <summary>
    /// Cancels pending loads first so no branch fills in while the parent collapses each expanded
    /// id.
    /// </summary>
    private async Task CollapseAllAsync()
    {
        CancelAllLoads();
        foreach (var id in ExpandedIds.ToArray()) await ExpansionChanged.InvokeAsync((id, false));
    }

    /// <summary>
    /// Ctrl or Meta toggles the item within the selection, and any other click, including Shift,
    /// replaces the selection with it. Single-click activation needs no modifiers and Detail &lt;=
    /// 1, so the second click of a double-click doesn't activate again.
    /// </summary>
    private async Task SelectAsync(DriveItemInfo item, MouseEventArgs args)
    {
        _focusedId = item.Id;
        await FocusChanged.InvokeAsync(_focusedId);
        var next = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
        if (args.CtrlKey || args.MetaKey) { if (!next.Remove(item.Id)) next.Add(item.Id); }
        else { next.Clear(); next.Add(item.Id); }
        await SelectedIdsChanged.InvokeAsync(next);
        if (ActivateOnSingleClick && !args.CtrlKey && !args.MetaKey && !args.ShiftKey && args.Detail <= 1) await OnActivate.InvokeAsync(item);
    }

    /// <summary>
    /// Activates on double-click only when single-click activation is off, so an item is not
    /// activated twice.
    /// </summary>
    private Task HandleDoubleClick(DriveItemInfo item) => ActivateOnSingleClick ? Task.CompletedTask : OnActivate.InvokeAsync(item);

    /// <summary>
    /// Moves focus, expands, collapses, activates or toggles selection for the focused row.
    /// FocusChanged is raised at the end only if focus moved, since ToggleAsync raises its own.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        var rows = VisibleRows;
        if (rows.Count == 0) return;
        // A missing or null focus gives -1, which Math.Max turns into the first row.
        var index = Math.Max(0, rows.ToList().FindIndex(a => a.Item.Id == _focusedId));
        var row = rows[index];
        var before = _focusedId;
        switch (args.Key)
        {
            case "ArrowDown": _focusedId = rows[Math.Min(rows.Count - 1, index + 1)].Item.Id; break;
            case "ArrowUp": _focusedId = rows[Math.Max(0, index - 1)].Item.Id; break;
            case "ArrowRight" when row.Item.IsFolder:
                if (!IsExpanded(row.Item.Id)) await ToggleAsync(row);
                else if (index + 1 < rows.Count && rows[index + 1].Depth > row.Depth) _focusedId = rows[index + 1].Item.Id;
                break;
            case "ArrowLeft":
                if (row.Item.IsFolder && IsExpanded(row.Item.Id)) await ToggleAsync(row);
                else if (rows.Take(index).LastOrDefault(candidate => candidate.Depth < row.Depth) is { } parent) _focusedId = parent.Item.Id;
                break;
            case "Enter": await OnActivate.InvokeAsync(row.Item); break;
            case " ":
                var next = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
                // Space toggles only the focused row in the selection and leaves focus unchanged.
                if (!next.Remove(row.Item.Id)) next.Add(row.Item.Id);
                await SelectedIdsChanged.InvokeAsync(next);
                break;
            case "Home": _focusedId = rows[0].Item.Id; break;
            case "End": _focusedId = rows[^1].Item.Id; break;
        }
        if (!string.Equals(before, _focusedId, StringComparison.Ordinal)) await FocusChanged.InvokeAsync(_focusedId);
    }

    /// <summary>
    /// A branch counts as expanded only if the parent lists it and it wasn't trimmed from the
    /// cache.
    /// </summary>
    private bool IsExpanded(string id) => ExpandedIds.Contains(id) && !_evicted.Contains(id);
    private bool IsLoading(string id) => _foregroundLoads.Contains(id);
    /// <summary>
    /// Moves the id to the tail of the list, making it the most recently used.
    /// </summary>
    private void Touch(string id) { _lru.Remove(id); _lru.AddLast(id); }
    /// <summary>
    /// Evicts from the head until the count fits. Trimmed ids that are still expanded are flagged
    /// so they render collapsed.
    /// </summary>
    private void TrimCache()
    {
        while (_lru.Count > BranchCacheLimit)
        {
            var id = _lru.First!.Value; _lru.RemoveFirst();
            _children.Remove(id); _errors.Remove(id);
            if (ExpandedIds.Contains(id)) _evicted.Add(id);
        }
    }
    /// <summary>
    /// Cancels each pending load under this component's owner, then clears tracking, so completions
    /// still in flight fail IsCurrentLoad.
    /// </summary>
    private void CancelAllLoads()
    {
        foreach (var id in _loads.Keys) Requests.Cancel(RequestOwner, "tree-branch", id);
        _loads.Clear(); _foregroundLoads.Clear();
    }
    /// <summary>
    /// Prefers the tab id, so requests are grouped per tab when one is given.
    /// </summary>
    private Guid RequestOwner => TabId == Guid.Empty ? _componentRequestId : TabId;
    /// <summary>
    /// Parent "docs/" with name "a" gives "docs/a"; a null or blank parent gives just "a".
    /// </summary>
    private static string CombinePath(string? parent, string name) => string.IsNullOrWhiteSpace(parent) ? name : parent.TrimEnd('/') + "/" + name;
    /// <summary>
    /// Replaces every character that isn't a letter or digit with '-', so id "a.b c" becomes
    /// "tree-a-b-c".
    /// </summary>
    private static string RowDomId(string id)
    {
        var safe = new string(id.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        return "tree-" + safe;
    }
    /// <summary>
    /// Sets _disposed before cancelling so results arriving afterwards are ignored and trigger no
    /// render.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        CancelAllLoads();
    }
    /// <summary>
    /// ParentPath is the path of the containing folder; joined with the item's Name, it gives the
    /// path sent in the browse request.
    /// </summary>
    private sealed record TreeRow(DriveItemInfo Item, int Depth, string? ParentPath);
    /// <summary>
    /// A null Error marks an ordinary item row; a non-null one marks the error row shown under Row.
    /// </summary>
    private sealed record TreeDisplayRow(TreeRow Row, string? Error);
}
