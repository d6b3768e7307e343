/*
 * Shows drive items as a keyboard-navigable, multi-select listbox of icon cards, virtualized by
 * row. Items are cut into rows of _columns cards. The column count starts at one and is updated by
 * a JS width observer that is installed after the first render and calls IconGridColumnsChanged.
 * Selection belongs to the parent: each change builds a new set from SelectedIds and reports it
 * through SelectedIdsChanged. Focus is kept locally in _focusedId, reconciled with FocusedItemId
 * on each parameter set, and reported through FocusChanged. Arrow keys move over the flat Items
 * index, using _columns as the vertical stride.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using FenneRia.Helpers;
using FenneRia.Models;
using Serilog;

namespace FenneRia.Components.FileBrowser;

public class FileIconsView : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public IReadOnlyList<DriveItemInfo> Items { get; set; } = [];
    [Parameter] public string TenantId { get; set; } = "";
    [Parameter] public string DriveId { get; set; } = "";
    [Parameter] public IReadOnlySet<string> SelectedIds { get; set; } = new HashSet<string>();
    [Parameter] public EventCallback<IReadOnlyCollection<string>> SelectedIdsChanged { get; set; }
    [Parameter] public EventCallback<DriveItemInfo> OnActivate { get; set; }
    [Parameter] public bool ShowSelectionCheckboxes { get; set; } = true;
    [Parameter] public bool ActivateOnSingleClick { get; set; }
    [Parameter] public EventCallback<(DriveItemInfo Item, MouseEventArgs Event)> OnContextMenu { get; set; }
    [Parameter] public string? FocusedItemId { get; set; }
    [Parameter] public EventCallback<string?> FocusChanged { get; set; }

    private ElementReference _host;
    private IJSObjectReference? _module;
    private DotNetObjectReference<FileIconsView>? _self;
    /// <summary>
    /// Local focus, set before FocusChanged fires, so the highlight moves even if the parent never
    /// echoes FocusedItemId back.
    /// </summary>
    private string? _focusedId;
    /// <summary>
    /// Stays at 1 until the JS observer reports a width, and is never below 1.
    /// </summary>
    private int _columns = 1;
    private string? ActiveDescendant => string.IsNullOrEmpty(_focusedId) ? null : CardDomId(_focusedId);
    /// <summary>
    /// Rebuilt on every access, e.g. 7 items with 3 columns give rows of 3, 3 and 1.
    /// </summary>
    private ICollection<IReadOnlyList<DriveItemInfo>> Rows => Items.Chunk(Math.Max(1, _columns)).Select(chunk => (IReadOnlyList<DriveItemInfo>)chunk).ToArray();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-icons-view explorer-scroll-surface");
        builder.AddAttribute(2, "role", "listbox");
        builder.AddAttribute(3, "aria-label", "Files in icons view");
        builder.AddAttribute(4, "aria-multiselectable", "true");
        builder.AddAttribute(5, "aria-activedescendant", ActiveDescendant);
        builder.AddAttribute(6, "tabindex", "0");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // The keys HandleKeyDown takes: app.js prevents their browser default (scrolling) as each
        // is pressed, while other keys pass through.
        builder.AddAttribute(8, "data-prevent-keys", Items.Count == 0 ? null : "ArrowRight|ArrowLeft|ArrowDown|ArrowUp|Home|End|Enter| ");
        builder.AddElementReferenceCapture(9, value => _host = value);
        // Virtualizing rows rather than cards lets each virtual entry have one fixed height of 142
        // pixels, whatever the column count.
        builder.OpenComponent<Virtualize<IReadOnlyList<DriveItemInfo>>>(10);
        builder.AddComponentParameter(11, "Items", Rows);
        builder.AddComponentParameter(12, "ItemSize", 142f);
        builder.AddAttribute(13, "ChildContent", (RenderFragment<IReadOnlyList<DriveItemInfo>>)(row => rowBuilder => RenderRow(rowBuilder, row)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, IReadOnlyList<DriveItemInfo> row)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-icons-row");
        // Hands the current column count to CSS, so the row lays out the same number of cards that
        // Rows chunked.
        builder.AddAttribute(2, "style", $"--icon-columns:{_columns}");
        foreach (var item in row)
        {
            var selected = SelectedIds.Contains(item.Id);
            builder.OpenElement(3, "div");
            // Built by CardDomId so it matches the aria-activedescendant value on the host.
            builder.AddAttribute(4, "id", CardDomId(item.Id));
            builder.AddAttribute(5, "data-workspace-item-id", item.Id);
            builder.AddAttribute(6, "class", $"file-icon-card {(selected ? "selected" : "")} {(item.Id == _focusedId ? "focused" : "")}");
            builder.AddAttribute(7, "role", "option");
            builder.AddAttribute(8, "aria-selected", selected ? "true" : "false");
            builder.AddAttribute(9, "title", item.Name);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => Select(item, e)));
            builder.AddAttribute(11, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDoubleClick(item)));
            builder.AddAttribute(12, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnContextMenu.InvokeAsync((item, e))));
            // Suppresses the browser's own menu, so only OnContextMenu, with the item and the
            // mouse event, handles right-clicks.
            builder.AddEventPreventDefaultAttribute(13, "oncontextmenu", true);
            if (ShowSelectionCheckboxes)
            {
                builder.OpenElement(14, "input");
                builder.AddAttribute(15, "type", "checkbox");
                builder.AddAttribute(16, "aria-label", $"Select {item.Name}");
                builder.AddAttribute(17, "checked", selected);
                // Stops the click reaching the card, whose Select would otherwise replace the
                // whole selection with this one item.
                builder.AddEventStopPropagationAttribute(18, "onclick", true);
                builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(item)));
                builder.CloseElement();
            }
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", $"file-icon-card-visual {(item.IsFolder ? "folder" : "file")}");
            builder.AddAttribute(22, "aria-hidden", "true");
            builder.OpenComponent<FileIconThumbnail>(23);
            builder.AddComponentParameter(24, "Item", item);
            builder.AddComponentParameter(25, "TenantId", TenantId);
            builder.AddComponentParameter(26, "DriveId", DriveId);
            builder.AddComponentParameter(27, "ExtensionLabel", Extension(item.Name));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "file-icon-card-name");
            builder.AddContent(30, item.Name);
            builder.CloseElement();
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "file-icon-card-meta");
            // Folders show their child count with thousands separators; files show a formatted
            // size, zero included.
            builder.AddContent(33, item.IsFolder ? $"{item.ChildCount:N0} items" : FileSizeFormatter.FormatAllowZero(item.Size));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs only on the first render, when _host is bound. If the import or the observer setup
    /// fails, the error is logged and the grid keeps its current column count.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-layout.js");
            _self = DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("observeIconGridWidth", _host, _self);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Icons view resize observation could not be installed");
        }
    }

    /// <summary>
    /// FocusedItemId wins when it names an item in the list. Otherwise the current focus is kept if
    /// it is still present, and else moves to the first item, or to null for an empty list.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!string.IsNullOrWhiteSpace(FocusedItemId) && Items.Any(item => item.Id == FocusedItemId))
        {
            _focusedId = FocusedItemId;
        }
        else if (_focusedId is null || Items.All(item => item.Id != _focusedId))
        {
            _focusedId = Items.FirstOrDefault()?.Id;
        }
    }

    /// <summary>
    /// Called from JS; zero or negative counts become 1, and a re-render happens only when the
    /// count actually changes.
    /// </summary>
    [JSInvokable]
    public void IconGridColumnsChanged(int columns)
    {
        var normalized = Math.Max(1, columns);
        if (_columns == normalized) return;
        _columns = normalized;
        StateHasChanged();
    }

    /// <summary>
    /// Ctrl or Meta toggles the item in the selection; any other click, Shift included, selects
    /// just this item. Single-click activation needs no modifiers and Detail of at most 1, so the
    /// second click of a double-click does not activate again.
    /// </summary>
    private async Task Select(DriveItemInfo item, MouseEventArgs e)
    {
        await SetFocus(item.Id);
        var selection = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
        if (e.CtrlKey || e.MetaKey)
        {
            if (!selection.Remove(item.Id)) selection.Add(item.Id);
        }
        else { selection.Clear(); selection.Add(item.Id); }
        await SelectedIdsChanged.InvokeAsync(selection);
        if (ActivateOnSingleClick && !e.CtrlKey && !e.MetaKey && !e.ShiftKey && e.Detail <= 1)
            await OnActivate.InvokeAsync(item);
    }
    /// <summary>
    /// Double-click activates only when single-click activation is off, so one gesture never
    /// activates twice.
    /// </summary>
    private Task HandleDoubleClick(DriveItemInfo item) => ActivateOnSingleClick ? Task.CompletedTask : OnActivate.InvokeAsync(item);
    private async Task Toggle(DriveItemInfo item)
    {
        await SetFocus(item.Id);
        var selection = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
        if (!selection.Remove(item.Id)) selection.Add(item.Id);
        await SelectedIdsChanged.InvokeAsync(selection);
    }

    /// <summary>
    /// An unfound focus id makes FindIndex give -1, which is clamped to 0. With 10 items and 4
    /// columns: focus 2 plus ArrowDown gives 6, focus 8 plus ArrowDown gives min(9, 12) = 9, and
    /// focus 1 plus ArrowUp gives max(0, -3) = 0. Enter activates the focused item and Space
    /// toggles its selection.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        if (Items.Count == 0) return;
        var currentIndex = Math.Max(0, Items.ToList().FindIndex(item => item.Id == _focusedId));
        switch (args.Key)
        {
            case "ArrowRight": await SetFocus(Items[Math.Min(Items.Count - 1, currentIndex + 1)].Id); break;
            case "ArrowLeft": await SetFocus(Items[Math.Max(0, currentIndex - 1)].Id); break;
            case "ArrowDown": await SetFocus(Items[Math.Min(Items.Count - 1, currentIndex + _columns)].Id); break;
            case "ArrowUp": await SetFocus(Items[Math.Max(0, currentIndex - _columns)].Id); break;
            case "Home": await SetFocus(Items[0].Id); break;
            case "End": await SetFocus(Items[^1].Id); break;
            case "Enter": await OnActivate.InvokeAsync(Items[currentIndex]); break;
            case " ": await Toggle(Items[currentIndex]); break;
        }
    }

    private async Task SetFocus(string itemId)
    {
        _focusedId = itemId;
        await FocusChanged.InvokeAsync(itemId);
    }

    /// <summary>
    /// Any character that is not a letter or digit becomes '-', e.g. "a!b.c" gives
    /// "file-icon-a-b-c".
    /// </summary>
    private static string CardDomId(string id)
    {
        var safe = new string(id.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        return $"file-icon-{safe}";
    }

    /// <summary>
    /// "report.docx" gives "DOCX", "a.tar.gz" gives "GZ" and "x.jsonld" gives "JSON"; a name with
    /// no extension gives "FILE".
    /// </summary>
    private static string Extension(string name)
    {
        var extension = Path.GetExtension(name).TrimStart('.');
        return extension.Length == 0 ? "FILE" : extension[..Math.Min(extension.Length, 4)].ToUpperInvariant();
    }

    /// <summary>
    /// Errors from disconnecting the observer or disposing the module are ignored so that disposal
    /// always reaches releasing _self.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            try { await _module.InvokeVoidAsync("disconnectIconGridWidth", _host); } catch { }
            try { await _module.DisposeAsync(); } catch { }
        }
        _self?.Dispose();
    }
}
