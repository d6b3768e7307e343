/*
 * Renders the recycle-bin list by wrapping the generic DataGrid and passing its events on to
 * callbacks from the page. Columns are built once in OnInitialized and handed to the grid on every
 * render. Sorting and selection round-trip through the page: the grid reports header clicks and
 * selection changes, and the page sends the new SortColumn, SortAsc and SelectedIds back in. On
 * right-click, the code adds Restore and purge entries that target either the whole selection or
 * just the clicked row, plus an optional entry that opens the item's web URL through the injected
 * launcher.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Async;
using FenneRia.Common.Models;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Services.Services.Operations;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Recycle-bin list as a host <see cref="DataGrid{RecycleBinItem}"/> instance:
/// the host owns the columns, virtualisation, sort indicator and row
/// selection; the page receives the restore / purge requests, row clicks and
/// sort requests. Rows are keyed by their id and may carry children.
/// </summary>
public class RecycleBinGrid : ComponentBase
{
    /// <summary>Items shown in the grid.</summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<RecycleBinItem> Tree { get; set; } = Array.Empty<RecycleBinItem>();

    /// <summary>Ids of rows that are currently selected.</summary>
    [Parameter]
    public IReadOnlyCollection<string> SelectedIds { get; set; } = Array.Empty<string>();

    /// <summary>Fires with the complete selected id set whenever it changes.</summary>
    [Parameter]
    public EventCallback<IReadOnlyCollection<string>> SelectedIdsChanged { get; set; }

    /// <summary>Fires when a row is clicked.</summary>
    [Parameter]
    public EventCallback<RecycleBinItem> OnRowClick { get; set; }

    /// <summary>Restore request: every id the action applies to.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<string>> OnRestoreRequested { get; set; }

    /// <summary>Purge request: every id the action applies to.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<string>> OnPurgeRequested { get; set; }

    /// <summary>Sort key — the page owns sorting.</summary>
    [Parameter]
    public string SortColumn { get; set; } = "deleted";

    /// <summary>Sort direction.</summary>
    [Parameter]
    public bool SortAsc { get; set; }

    /// <summary>
    /// Header-click request. The new sort state comes back separately through
    /// <see cref="SortColumn"/> / <see cref="SortAsc"/>.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnSortChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants so Blazor's diff can match frames between renders;
        // keep them unique and unchanged when adding parameters.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recycle-bin-grid-host");
        builder.OpenComponent<DataGrid<RecycleBinItem>>(2);
        builder.AddComponentParameter(3, "Items", Tree);
        // Selection entries are these ids, and HandleRowContextMenu checks item.Id against
        // SelectedIds, so both sides must use the same key.
        builder.AddComponentParameter(4, "RowId", new Func<RecycleBinItem, string>(i => i.Id));
        builder.AddComponentParameter(5, "Children", new Func<RecycleBinItem, IReadOnlyList<RecycleBinItem>>(i => i.Children));
        builder.AddComponentParameter(6, "Columns", _columns);
        // With external sorting, the grid is handed SortColumn and SortAsc from the page, and Tree
        // is passed through as it stands.
        builder.AddComponentParameter(7, "SortMode", SortMode.External);
        builder.AddComponentParameter(8, "SortColumn", SortColumn);
        builder.AddComponentParameter(9, "SortAsc", SortAsc);
        builder.AddComponentParameter(10, "OnSortChanged",
            EventCallback.Factory.Create<(string, bool)>(this, HandleSortChanged));
        builder.AddComponentParameter(11, "SelectionMode", GridSelectionMode.Multi);
        builder.AddComponentParameter(12, "SelectedIds", SelectedIds);
        // The page's callback is wrapped directly, so the grid's full selected-id set reaches the
        // page unchanged.
        builder.AddComponentParameter(13, "SelectedIdsChanged",
            EventCallback.Factory.Create<IReadOnlyCollection<string>>(this, SelectedIdsChanged));
        builder.AddComponentParameter(14, "Virtualize", true);
        builder.AddComponentParameter(15, "ItemSize", 32);
        builder.AddComponentParameter(16, "ShowActionToolbar", false);
        builder.AddComponentParameter(17, "ShowFooter", false);
        builder.AddComponentParameter(18, "StickyHeader", true);
        builder.AddComponentParameter(19, "EmptyTitle", "Recycle bin is empty");
        builder.AddComponentParameter(20, "OnRowClick",
            EventCallback.Factory.Create<RecycleBinItem>(this, OnRowClick));
        builder.AddComponentParameter(21, "OnRowContextMenu",
            EventCallback.Factory.Create<(RecycleBinItem, List<ContextMenuItem>)>(this, HandleRowContextMenu));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The grid's requested direction in Item2 is dropped; the page receives only the column key
    /// and chooses the direction itself.
    /// </summary>
    private Task HandleSortChanged((string, bool) sort) => OnSortChanged.InvokeAsync(sort.Item1);

    /// <summary>
    /// This starts as an empty array rather than null, so it is never null; OnInitialized replaces
    /// it before the first render.
    /// </summary>
    private IReadOnlyList<GridColumn<RecycleBinItem>> _columns = Array.Empty<GridColumn<RecycleBinItem>>();

    protected override void OnInitialized()
    {
        // Each column's Key is what OnSortChanged reports; the default SortColumn "deleted"
        // matches the Deleted column below. Where a column has a Format, it receives the object
        // returned by that column's Value.
        _columns = new List<GridColumn<RecycleBinItem>>
        {
            new()
            {
                // Name and Location use Cell for custom markup but still supply Value, which gives
                // the plain value for the column.
                Key = "name", Header = "Name",
                Value = i => i.Name,
                Cell = NameCell,
            },
            new()
            {
                Key = "type", Header = "Type", Width = "72px",
                Value = i => i.IsFolder ? "Folder" : "File",
            },
            new()
            {
                Key = "location", Header = "Original Location",
                Value = i => i.OriginalLocation,
                Cell = LocationCell,
            },
            new()
            {
                Key = "deletedby", Header = "Deleted By", Width = "140px",
                Value = i => i.DeletedByName ?? i.DeletedBy ?? "—",
            },
            new()
            {
                Key = "deleted", Header = "Deleted", Width = "140px", Monospace = true,
                Value = i => i.DeletedDateTime,
                Format = FormatDeleted,
            },
            new()
            {
                Key = "size", Header = "Size", Width = "80px",
                Align = GridColumnAlign.Right, Monospace = true,
                Value = i => i.Size, Format = FormatSize,
            },
        };
    }

    /// <summary>
    /// Anything that is not a DateTime, including null, shows as a dash. DateTime.ToLocalTime
    /// leaves a Local value unchanged and treats Utc or Unspecified values as UTC before
    /// converting.
    /// </summary>
    private static string FormatDeleted(object? v) => v is DateTime dt
        ? dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
        : "—";

    /// <summary>
    /// A boxed long unboxes to long?; null or any other type becomes null before it reaches the
    /// formatter.
    /// </summary>
    private static string FormatSize(object? v) => FileSizeFormatter.Format(v as long?);

    /// <summary>
    /// The folder or file icon + name; folders with children also show their
    /// item count.
    /// </summary>
    private readonly RenderFragment<RecycleBinItem> NameCell = item => b =>
    {
        // This is a field initialiser, so the lambda cannot use instance members; it works only
        // from the item it is given.
        b.OpenElement(0, "span");
        b.AddAttribute(1, "style", "display:inline-flex;align-items:center;gap:8px;min-width:0;");
        if (item.IsFolder)
        {
            // The folder and file icons use distinct sequence numbers (2 and 3), so switching
            // between branches is seen as a different frame rather than an edit.
            b.AddMarkupContent(2,
                "<svg style=\"width:16px;height:16px;color:#f59e0b;flex-shrink:0;\" fill=\"currentColor\" viewBox=\"0 0 24 24\">"
                + "<path d=\"M10 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"></path></svg>");
        }
        else
        {
            b.AddMarkupContent(3,
                "<svg style=\"width:16px;height:16px;color:#ef4444;flex-shrink:0;\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\">"
                + "<path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M7 21h10a2 2 0 002-2V9.414a1 1 0 00-.293-.707l-5.414-5.414A1 1 0 0012.586 3H7a2 2 0 00-2 2v14a2 2 0 002 2z\"></path></svg>");
        }
        b.OpenElement(4, "span");
        b.AddAttribute(5, "style", "overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
        b.AddContent(6, item.Name);
        b.CloseElement();

        // The count appears only when Children is non-null and non-empty, but the number shown is
        // ChildCount. For example, ChildCount 1 renders "(1 item)" and 3 renders "(3 items)".
        if (item.IsFolder && item.Children is { Count: > 0 })
        {
            b.OpenElement(7, "span");
            b.AddAttribute(8, "style", "color:var(--text-muted);font-size:11px;flex-shrink:0;");
            b.AddContent(9, "(");
            b.AddContent(10, item.ChildCount);
            b.AddContent(11, " item");
            b.AddContent(12, item.ChildCount == 1 ? "" : "s");
            b.AddContent(13, ")");
            b.CloseElement();
        }
        b.CloseElement();
    };

    private readonly RenderFragment<RecycleBinItem> LocationCell = item => b =>
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "style", "color:var(--text-secondary);");
        // The tooltip keeps the raw location, while the visible text is the shortened form from
        // DisplayLocation.
        b.AddAttribute(2, "title", item.OriginalLocation);
        b.AddContent(3, DisplayLocation(item.OriginalLocation));
        b.CloseElement();
    };

    private static string DisplayLocation(string? location)
    {
        // Backslashes become slashes and outer slashes are trimmed. For example,
        // "\sites\alpha\Docs\Reports\" becomes "sites/alpha/Docs/Reports", and null or all-slash
        // input gives "—".
        var raw = (location ?? "").Replace('\\', '/').Trim('/');
        if (raw.Length == 0) return "—";

        var segments = raw.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Drive-style roots (sites/<hostname>/<library>, teams/<name>/<library>,
        // personal/.../<drive>) get their base segments elided so the
        // drive/library name shows first — the full path is the cell tooltip.
        int skip = segments.Length > 0 &&
                  (segments[0].Equals("sites",    StringComparison.OrdinalIgnoreCase) ||
                   segments[0].Equals("teams",    StringComparison.OrdinalIgnoreCase) ||
                   segments[0].Equals("personal", StringComparison.OrdinalIgnoreCase))
                    ? 3 : 0;
        // A path made only of the three root segments, such as "sites/alpha/Docs", has Length 3 <=
        // skip 3 and shows "/". Paths without a recognised prefix have skip 0 and at least one
        // segment, so they never reach this return.
        if (segments.Length <= skip) return "/";

        // Continuing the example, segments[3..] leaves "Reports". The prefix match ignores case,
        // so "Sites/..." is shortened too.
        return string.Join('/', segments[skip..]);
    }

    private void HandleRowContextMenu((RecycleBinItem item, List<ContextMenuItem> menu) ctx)
    {
        // The grid supplies the menu list, and entries are appended to it in place rather than
        // returned.
        var (item, items) = ctx;
        // Multi-select target rule: a right-click on a row that is
        // part of the selection acts on the whole selection.
        var targets = SelectedIds.Contains(item.Id) && SelectedIds.Count > 1
            ? (IReadOnlyList<string>)SelectedIds.ToList()
            : new[] { item.Id };

        // targets is captured when the menu is built, so changing the selection after the
        // right-click does not change which ids a menu action sends.
        items.Add(new ContextMenuItem("Restore", () => OnRestoreRequested.InvokeAsync(targets)));
        items.Add(new ContextMenuItem("Delete permanently", () => OnPurgeRequested.InvokeAsync(targets), Danger: true));

        // With a null or empty WebUrl, neither the separator nor the open entry is added, so the
        // menu holds only Restore and Delete permanently.
        if (!string.IsNullOrEmpty(item.WebUrl))
        {
            items.Add(ContextMenuItem.Sep());
            items.Add(new ContextMenuItem(
                "Open in SharePoint",
                () => OpenInSharePointAsync(item.WebUrl!)));
        }
    }

    /// <summary>
    /// Opens a recycle-bin item's SharePoint URL through the injected
    /// external URL launcher.
    /// </summary>
    private Task OpenInSharePointAsync(string url)
    {
        return UrlLauncher.CallAsync(l => l.Open(url));
    }

    /// <summary>
    /// The framework sets this injected property before any lifecycle method runs, so it is
    /// available whenever a menu action calls it.
    /// </summary>
    [Inject] private IExternalUrlLauncher UrlLauncher { get; set; } = default!;
}
