/*
 * Renders drive items as a virtualized listbox that can be driven by the keyboard. Each row has an
 * optional checkbox, an icon or extension badge, the item's name and metadata, and an Open button.
 * Selection is never changed in place: each click, checkbox change or Space key builds a new set
 * from SelectedIds and passes it to SelectedIdsChanged, so the parent must feed the new set back.
 * Focus lives in _focusedId. OnParametersSet seeds it from FocusedItemId, clicks and keys move it
 * through SetFocus, and FocusChanged reports it. The focused row is announced through
 * aria-activedescendant, which points at the element id built by RowDomId.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
namespace FenneRia.Components.FileBrowser;

public class FileListView : ComponentBase
{
    [Parameter] public IReadOnlyList<DriveItemInfo> Items { get; set; } = Array.Empty<DriveItemInfo>();
    [Parameter] public IReadOnlySet<string> SelectedIds { get; set; } = new HashSet<string>();
    [Parameter] public EventCallback<IReadOnlyCollection<string>> SelectedIdsChanged { get; set; }
    [Parameter] public EventCallback<DriveItemInfo> OnActivate { get; set; }
    [Parameter] public bool ShowSelectionCheckboxes { get; set; } = true;
    [Parameter] public bool ActivateOnSingleClick { get; set; }
    [Parameter] public EventCallback<(DriveItemInfo Item, MouseEventArgs Args)> OnContextMenu { get; set; }
    [Parameter] public string? FocusedItemId { get; set; }
    [Parameter] public EventCallback<string?> FocusChanged { get; set; }

    /// <summary>
    /// Virtualize needs an ICollection. A list that already is one is passed through, but any other
    /// Items value is copied to a new array each time this is read.
    /// </summary>
    private ICollection<DriveItemInfo> VirtualItems => Items as ICollection<DriveItemInfo> ?? Items.ToArray();

    private string? _focusedId;
    /// <summary>
    /// This is null when nothing has focus, for example when the list is empty, so Blazor leaves
    /// the aria-activedescendant attribute off.
    /// </summary>
    private string? ActiveDescendant => !string.IsNullOrEmpty(_focusedId) ? RowDomId(_focusedId) : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-list-view explorer-scroll-surface");
        builder.AddAttribute(2, "role", "listbox");
        builder.AddAttribute(3, "aria-label", "Files in list view");
        builder.AddAttribute(4, "aria-multiselectable", "true");
        builder.AddAttribute(5, "aria-activedescendant", ActiveDescendant);
        builder.AddAttribute(6, "tabindex", "0");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // The keys HandleKeyDown takes: app.js prevents their browser default as each is pressed,
        // while other keys, such as Tab, keep working.
        builder.AddAttribute(8, "data-prevent-keys", Items.Count == 0 ? null : "ArrowDown|ArrowUp|Home|End|Enter| ");

        builder.OpenComponent<Virtualize<DriveItemInfo>>(9);
        builder.AddComponentParameter(10, "Items", VirtualItems);
        // Virtualize uses this pixel height per row to work out how many rows to render and how
        // large the spacers above and below them are.
        builder.AddComponentParameter(11, "ItemSize", 58f);
        builder.AddComponentParameter(12, "ChildContent",
            (RenderFragment<DriveItemInfo>)(item => rowBuilder => BuildRow(rowBuilder, item)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildRow(RenderTreeBuilder builder, DriveItemInfo item)
    {
        // Selection is read from the parameter on every render, so a row only shows as selected
        // once the parent passes back the new set.
        var isSelected = SelectedIds.Contains(item.Id);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", RowDomId(item.Id));
        builder.AddAttribute(2, "data-workspace-item-id", item.Id);
        builder.AddAttribute(3, "class", "file-list-row " + (isSelected ? "selected" : "") + " " + (item.Id == _focusedId ? "focused" : ""));
        builder.AddAttribute(4, "role", "option");
        builder.AddAttribute(5, "aria-selected", isSelected ? "true" : "false");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => Select(item, e)));
        builder.AddAttribute(7, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => HandleDoubleClick(item)));
        builder.AddAttribute(8, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OnContextMenu.InvokeAsync((item, e))));
        // This suppresses the browser's own context menu, so it doesn't appear alongside whatever
        // OnContextMenu shows.
        builder.AddEventPreventDefaultAttribute(9, "oncontextmenu", true);

        if (ShowSelectionCheckboxes)
        {
            builder.OpenElement(10, "input");
            builder.AddAttribute(11, "type", "checkbox");
            builder.AddAttribute(12, "aria-label", "Select " + item.Name);
            builder.AddAttribute(13, "checked", isSelected);
            // Stopping propagation keeps the row's onclick from also running Select, which would
            // replace the whole selection with this one item. The onchange handler toggles the
            // item instead.
            builder.AddEventStopPropagationAttribute(14, "onclick", true);
            builder.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => Toggle(item)));
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "file-list-preview " + (item.IsFolder ? "folder" : "file"));
        builder.AddAttribute(18, "aria-hidden", "true");
        if (item.IsFolder)
        {
            builder.OpenComponent<Icons>(19);
            builder.AddComponentParameter(20, "Name", "folder");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<Icons>(21);
            builder.AddComponentParameter(22, "Name", "document");
            builder.CloseComponent();
            builder.AddMarkupContent(23, "\n");
            builder.OpenElement(24, "span");
            builder.AddContent(25, Extension(item.Name));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "file-list-copy");
        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "file-list-name");
        builder.AddContent(31, item.Name);
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "file-list-meta");
        builder.OpenElement(35, "span");
        // Folders show their child count with group separators, for example 1234 becomes "1,234
        // items" in an English culture. Files show their size.
        builder.AddContent(36, item.IsFolder ? $"{item.ChildCount:N0} items" : FileSizeFormatter.FormatAllowZero(item.Size));
        builder.CloseElement();
        if (item.LastModified.HasValue)
        {
            builder.AddMarkupContent(37, "<span aria-hidden=\"true\">·</span>\n");
            builder.OpenElement(38, "span");
            builder.AddContent(39, "Modified ");
            builder.AddContent(40, item.LastModified.Value.ToString("yyyy-MM-dd"));
            builder.CloseElement();
        }
        if (!string.IsNullOrWhiteSpace(item.LastModifiedBy))
        {
            builder.AddMarkupContent(41, "<span aria-hidden=\"true\">·</span>\n");
            builder.OpenElement(42, "span");
            builder.AddContent(43, item.LastModifiedBy);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "type", "button");
        builder.AddAttribute(47, "class", "file-list-quick");
        builder.AddAttribute(48, "aria-label", "Open " + item.Name);
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActivate.InvokeAsync(item)));
        // Without this, the click would reach the row and run Select, so pressing Open would also
        // replace the selection.
        builder.AddEventStopPropagationAttribute(50, "onclick", true);
        builder.AddContent(51, "Open");
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The parent's FocusedItemId wins only when it names an item that is in the list.
        if (!string.IsNullOrWhiteSpace(FocusedItemId) && Items.Any(item => item.Id == FocusedItemId))
        {
            _focusedId = FocusedItemId;
            return;
        }

        // Otherwise the current focus is kept while its item still exists. If not, focus falls
        // back to the first item, or to null when the list is empty.
        if (_focusedId is null || Items.All(item => item.Id != _focusedId))
            _focusedId = Items.FirstOrDefault()?.Id;
    }

    private async Task Select(DriveItemInfo item, MouseEventArgs e)
    {
        await SetFocus(item.Id);
        // The copy uses ordinal comparison, whatever comparer the incoming set has, and the
        // parent's set object is left untouched.
        var next = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
        // Ctrl-click or Cmd-click toggles just this item. Any other click, Shift-click included,
        // replaces the selection with this item alone.
        if (e.CtrlKey || e.MetaKey)
        {
            // Remove returns false when the id was absent, so this one line toggles membership.
            if (!next.Remove(item.Id)) next.Add(item.Id);
        }
        else
        {
            next.Clear();
            next.Add(item.Id);
        }

        await SelectedIdsChanged.InvokeAsync(next);
        // Detail is the browser's click count. Limiting activation to the first click stops the
        // second click of a double click from activating again, and clicks with a modifier key
        // only change the selection.
        if (ActivateOnSingleClick && !e.CtrlKey && !e.MetaKey && !e.ShiftKey && e.Detail <= 1)
            await OnActivate.InvokeAsync(item);
    }

    /// <summary>
    /// When a single click already activates, a double click does nothing, so the item isn't
    /// activated twice.
    /// </summary>
    private Task HandleDoubleClick(DriveItemInfo item)
        => ActivateOnSingleClick ? Task.CompletedTask : OnActivate.InvokeAsync(item);

    private async Task Toggle(DriveItemInfo item)
    {
        await SetFocus(item.Id);
        var next = new HashSet<string>(SelectedIds, StringComparer.Ordinal);
        if (!next.Remove(item.Id)) next.Add(item.Id);
        await SelectedIdsChanged.InvokeAsync(next);
    }

    private async Task HandleKeyDown(KeyboardEventArgs args)
    {
        if (Items.Count == 0) return;
        // FindIndex gives -1 when _focusedId is null or missing, and the clamp turns that into 0,
        // so Enter and Space then act on the first item. For example, with three items and focus
        // at index 2, ArrowDown picks Min(2, 3), which is 2, so focus stays on the last row.
        var currentIdx = Math.Max(0, Items.ToList().FindIndex(item => item.Id == _focusedId));
        switch (args.Key)
        {
            case "ArrowDown":
                await SetFocus(Items[Math.Min(Items.Count - 1, currentIdx + 1)].Id);
                break;
            case "ArrowUp":
                await SetFocus(Items[Math.Max(0, currentIdx - 1)].Id);
                break;
            case "Home":
                await SetFocus(Items[0].Id);
                break;
            case "End":
                await SetFocus(Items[Items.Count - 1].Id);
                break;
            case "Enter":
                await OnActivate.InvokeAsync(Items[currentIdx]);
                break;
            case " ":
                // Space toggles the focused item and keeps the rest of the selection, the same as
                // the checkbox does.
                await Toggle(Items[currentIdx]);
                break;
        }
    }

    private async Task SetFocus(string itemId)
    {
        // The local field is set before awaiting the callback, so the render that follows the
        // event already marks the new row as focused.
        _focusedId = itemId;
        await FocusChanged.InvokeAsync(itemId);
    }

    private static string RowDomId(string id)
    {
        // Every character that is not a letter or digit becomes a hyphen, so an id such as "a.b c"
        // gives "file-list-a-b-c".
        var safe = new string(id.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray());
        return "file-list-" + safe;
    }

    private static string Extension(string name)
    {
        var extension = Path.GetExtension(name).TrimStart('.');
        // The badge shows at most four characters in upper case: "report.docx" gives "DOCX",
        // "notes.markdown" gives "MARK", and "README", which has no extension, gives "FILE".
        return extension.Length == 0 ? "FILE" : extension[..Math.Min(extension.Length, 4)].ToUpperInvariant();
    }
}
