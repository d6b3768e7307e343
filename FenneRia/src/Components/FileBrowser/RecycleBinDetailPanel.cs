/*
 * Renders the detail drawer for a single recycle bin entry and forwards its actions to the parent.
 * The parent drives it through the Item parameter: OnParametersSet caches every non-null item, and
 * BuildRenderTree draws from the live item or that cache while the "open" class follows only the
 * live one. The Restore and Delete buttons hand the current Item back through OnRestore or
 * OnPurge, with the _busy flag blocking overlapping clicks. The web-link button sends the item's
 * WebUrl to the injected launcher.
 */
using FenneRia.Async;
using FenneRia.Common;
using FenneRia.Common.Models;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Services.Services.Operations;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Recycle Bin-specific detail drawer. Shows item details, exposes
/// Restore + Purge action buttons, and only materializes the underlying
/// content when an item is selected.
/// </summary>
public class RecycleBinDetailPanel : ComponentBase
{
    /// <summary>
    /// Guards HandleRestore and HandlePurge and feeds the Disabled parameter of both action
    /// buttons. Because their callbacks target this component, Blazor re-renders once the handler
    /// first yields and again when it finishes, so the buttons show disabled for the whole await.
    /// </summary>
    private bool _busy;

    // The last RecycleBinItem that was rendered. Used during the dismiss
    // animation so the drawer content doesn't go blank before the CSS
    // transition completes — once Item flips to null we keep rendering
    // from this cached instance for the duration of the close animation.
    private RecycleBinItem? _lastRenderedItem;

    /// <summary>
    /// Null means the drawer is closed: BuildRenderTree drops the "open" class but keeps drawing
    /// content from _lastRenderedItem.
    /// </summary>
    [Parameter] public RecycleBinItem? Item { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Both action callbacks receive the live Item at click time, never the cached one.
    /// </summary>
    [Parameter] public EventCallback<RecycleBinItem> OnRestore { get; set; }
    [Parameter] public EventCallback<RecycleBinItem> OnPurge { get; set; }

    /// <summary>
    /// A null Item never clears the cache, so after the first selection the drawer always has
    /// content to show.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Item is not null)
        {
            _lastRenderedItem = Item;
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // Content comes from drawerItem, but the "open" class below checks Item alone, which is
        // what lets content outlive a close.
        var drawerItem = Item ?? _lastRenderedItem;
        // Folders never get an extension. For example, "Report.PDF" gives "pdf" and the label
        // ".pdf · File"; "README" gives "" and the label "File"; a folder with ChildCount 3 gives
        // "Folder · 3 items".
        var fileExt = drawerItem is null ? "" : (drawerItem.IsFolder ? "" : GetExtension(drawerItem.Name));
        var typeLabel = drawerItem is null
            ? ""
            : drawerItem.IsFolder
                ? $"Folder · {drawerItem.ChildCount} items"
                : (string.IsNullOrEmpty(fileExt) ? "File" : "." + fileExt + " · File");

        #region Component Construction
        // Sequence numbers are fixed literals that the renderer uses to diff frames. When editing,
        // give new frames unused numbers and do not renumber existing ones.
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "id", "rb-detail-drawer");
        builder.AddAttribute(2, "class", "detail-drawer " + (Item is not null ? "open" : ""));

        // Before any item has been selected, the aside renders empty with no "open" class.
        if (drawerItem is not null)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "dd-header");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dd-header-icon");
            if (drawerItem.IsFolder)
            {
                builder.AddMarkupContent(7, @"<svg class=""file-icon"" style=""width:18px;height:18px;color:#f59e0b"" fill=""currentColor"" viewBox=""0 0 24 24""><path d=""M10 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z""></path></svg>");
            }
            else
            {
                builder.AddMarkupContent(8, @"<svg class=""file-icon"" style=""width:18px;height:18px;color:#ef4444"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M7 21h10a2 2 0 002-2V9.414a1 1 0 00-.293-.707l-5.414-5.414A1 1 0 0012.586 3H7a2 2 0 00-2 2v14a2 2 0 002 2z""></path></svg>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(9, @"
            ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "dd-header-meta");
            builder.AddMarkupContent(12, @"<div class=""dd-header-label"">Recycle Bin Item</div>
                ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "dd-header-filename");
            builder.AddAttribute(15, "title", drawerItem.Name);
            builder.AddContent(16, drawerItem.Name);
            builder.CloseElement();
            builder.AddMarkupContent(17, @"
                ");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "dd-header-ext");
            builder.AddContent(20, typeLabel);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, @"
            ");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "dd-close");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "title", "Close");
            // The close button only raises OnClose. The drawer does not close until the parent
            // passes a null Item.
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
            builder.AddMarkupContent(27, "✕");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "dd-actions");
            builder.AddAttribute(30, "id", "dd-actions");
            builder.OpenComponent<Button>(31);
            builder.AddComponentParameter(32, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(33, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(34, "AriaLabel", "Open in SharePoint");
            builder.AddComponentParameter(35, "data-tooltip", "Open in SharePoint");
            // This button is enabled by WebUrl being present and does not depend on _busy.
            builder.AddComponentParameter(36, "Disabled", string.IsNullOrEmpty(drawerItem.WebUrl));
            builder.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInSharePoint));
            builder.AddAttribute(38, "Icon", (RenderFragment)((builder2) =>
            {
                builder2.AddMarkupContent(39, @"<svg width=""14"" height=""14"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M10 6H6a2 2 0 00-2 2v10a2 2 0 002 2h10a2 2 0 002-2v-4M14 4h6m0 0v6m0-6L10 14""></path></svg>");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(40, @"
            ");
            builder.OpenComponent<Button>(41);
            builder.AddComponentParameter(42, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(43, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(44, "AriaLabel", "Restore");
            builder.AddComponentParameter(45, "data-tooltip", "Restore");
            // Restore and Delete share the same _busy flag, so a running restore also disables
            // purge and the reverse.
            builder.AddComponentParameter(46, "Disabled", _busy);
            builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleRestore));
            builder.AddAttribute(48, "Icon", (RenderFragment)((builder2) =>
            {
                builder2.AddMarkupContent(49, @"<svg width=""14"" height=""14"" fill=""none"" stroke=""currentColor"" stroke-width=""2"" stroke-linecap=""round"" stroke-linejoin=""round"" viewBox=""0 0 24 24""><polyline points=""23 4 23 10 17 10""></polyline><path d=""M3.51 9a9 9 0 0 1 14.85-3.36L23 10""></path></svg>");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(50, @"
            ");
            builder.OpenComponent<Button>(51);
            builder.AddComponentParameter(52, "Variant", Button.ButtonVariant.Danger);
            builder.AddComponentParameter(53, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(54, "AriaLabel", "Delete permanently");
            builder.AddComponentParameter(55, "data-tooltip", "Delete permanently");
            builder.AddComponentParameter(56, "Disabled", _busy);
            builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandlePurge));
            builder.AddAttribute(58, "Icon", (RenderFragment)((builder2) =>
            {
                builder2.AddMarkupContent(59, @"<svg width=""14"" height=""14"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M19 7l-.867 12.142A2 2 0 0116.138 21H7.862a2 2 0 01-1.995-1.858L5 7m5 4v6m4-6v6m1-10V4a1 1 0 00-1-1h-4a1 1 0 00-1 1v3M4 7h16""></path></svg>");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "dd-body");
            builder.AddAttribute(62, "id", "rb-dd-body");
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "dd-section");
            builder.AddMarkupContent(65, @"<div class=""dd-section-title"">Item info</div>
                ");
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "style", "display:grid;grid-template-columns:1fr 1fr;gap:8px 16px;");
            builder.OpenElement(68, "div");
            builder.AddMarkupContent(69, @"<div style=""font-size:10px;text-transform:uppercase;letter-spacing:.04em;color:var(--text-muted);margin-bottom:2px;"">Size</div>
                        ");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "style", "font-size:12px;color:var(--text-primary);");
            builder.AddContent(72, FileSizeFormatter.Format(drawerItem.Size));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(73, @"
                    ");
            builder.OpenElement(74, "div");
            builder.AddMarkupContent(75, @"<div style=""font-size:10px;text-transform:uppercase;letter-spacing:.04em;color:var(--text-muted);margin-bottom:2px;"">Type</div>
                        ");
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "style", "font-size:12px;color:var(--text-primary);");
            // Unlike the header label, this cell omits the " · File" suffix for files and the
            // child count for folders.
            builder.AddContent(78, drawerItem.IsFolder ? "Folder" : (string.IsNullOrEmpty(fileExt) ? "File" : "." + fileExt));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(79, @"

            ");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "dd-section");
            builder.AddMarkupContent(82, @"<div class=""dd-section-title"">Deleted</div>
                ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "dd-meta-block");
            builder.OpenElement(85, "div");
            // Converts to local time and formats with the current culture: abbreviated month,
            // unpadded day, four-digit year and a 12-hour clock with AM/PM. A null timestamp shows
            // an em dash.
            builder.AddContent(86, drawerItem.DeletedDateTime?.ToLocalTime().ToString("MMM d, yyyy · h:mm tt") ?? "—");
            builder.CloseElement();
            // The "by" line appears when either field is non-empty. It prefers DeletedByName and
            // falls back to DeletedBy only when the name is null.
            if (!string.IsNullOrEmpty(drawerItem.DeletedByName) || !string.IsNullOrEmpty(drawerItem.DeletedBy))
            {
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "style", "color:var(--text-muted);font-size:12px;");
                builder.AddContent(89, "by ");
                builder.AddContent(90, drawerItem.DeletedByName ?? drawerItem.DeletedBy);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(91, @"

            ");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "dd-section");
            builder.AddMarkupContent(94, @"<div class=""dd-section-title"">Original location</div>
                ");
            builder.OpenElement(95, "div");
            builder.AddAttribute(96, "class", "dd-meta-block");
            builder.AddAttribute(97, "style", "font-family:'JetBrains Mono',monospace;font-size:12px;word-break:break-all;");
            // Both null and empty locations show an em dash instead of an empty block.
            builder.AddContent(98, string.IsNullOrEmpty(drawerItem.OriginalLocation) ? "—" : drawerItem.OriginalLocation);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        #endregion
    }

    /// <summary>
    /// Used only by OpenInSharePoint.
    /// </summary>
    [Inject]
    private IExternalUrlLauncher UrlLauncher { get; set; } = default!;

    /// <summary>
    /// Returns the lowercase text after the last dot, or "". For example, "archive.tar.gz" gives
    /// "gz". A name with no dot (index -1), a leading-dot name such as ".env" (index 0) and a name
    /// ending in a dot such as "file." all give "".
    /// </summary>
    private static string GetExtension(string name)
    {
        var lastDot = name.LastIndexOf('.');
        if (lastDot <= 0 || lastDot >= name.Length - 1)
            return "";
        return name.Substring(lastDot + 1).ToLowerInvariant();
    }

    private async Task HandleClose()
    {
        await OnClose.InvokeAsync();
    }

    private async Task HandleRestore()
    {
        // During the close animation the buttons are still drawn from the cached item while Item
        // is null, so clicks in that window are ignored here. A second click while a callback is
        // awaiting also returns early.
        if (_busy || Item is null) return;
        _busy = true;
        try
        {
            await OnRestore.InvokeAsync(Item);
        }
        finally
        {
            // Runs even when the parent's callback throws, so the buttons cannot stay disabled
            // after a failed restore.
            _busy = false;
        }
    }

    private async Task HandlePurge()
    {
        // Same guard and reset pattern as HandleRestore. Any change to one should be mirrored in
        // the other.
        if (_busy || Item is null) return;
        _busy = true;
        try
        {
            await OnPurge.InvokeAsync(Item);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task OpenInSharePoint()
    {
        // Reads the live Item rather than the cache, so the button does nothing once the drawer is
        // closing or when the item has no URL.
        if (string.IsNullOrEmpty(Item?.WebUrl)) return;
        // Copies the URL into a local before the lambda, so the launcher call uses the value seen
        // at click time even if Item changes while it runs.
        var url = Item.WebUrl;
        // The launch is routed through the launcher's CallAsync wrapper instead of calling Open
        // directly.
        await UrlLauncher.CallAsync(launcher => launcher.Open(url));
    }
}
