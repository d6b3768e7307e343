/*
 * Renders a clickable name cell for one drive item: an icon, the item's name and, during an
 * upload, a progress bar sized by the given percentage. The lower-cased extension of the name
 * picks both the icon colour and the tooltip label. The render tree is built by hand, so each
 * element carries a fixed sequence number that lets the renderer match it between renders.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Models;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// File/folder name cell for the details view:
///   - Folder icon, or file icon colour-coded by file type
///   - File type label on hover (native title tooltip)
///   - Inline upload-progress bar
/// </summary>
public class DriveItemDetailsName : ComponentBase
{
    /// <summary>
    /// Folder icons always use one amber colour, so the whole SVG can be a constant markup string.
    /// </summary>
    private const string FolderIconMarkup =
        "<svg class=\"file-icon\" style=\"width:18px;height:18px;flex-shrink:0;color:#f59e0b\" fill=\"currentColor\" viewBox=\"0 0 24 24\" aria-hidden=\"true\">" +
        "<path d=\"M10 4H4c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"></path></svg>";

    /// <summary>
    /// Only the path is constant; the svg element around it is built in code because its colour
    /// depends on the file type.
    /// </summary>
    private const string FileIconPathMarkup =
        "<path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" " +
        "d=\"M7 21h10a2 2 0 002-2V9.414a1 1 0 00-.293-.707l-5.414-5.414A1 1 0 0012.586 3H7a2 2 0 00-2 2v14a2 2 0 002 2z\"></path>";

    // ── Parameters ───────────────────────────────────────────────────────────

    [Parameter, EditorRequired] public DriveItemInfo Item { get; set; } = default!;

    /// <summary>Click handler.</summary>
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>Upload progress percentage, or null when not in progress.</summary>
    [Parameter] public double? ProgressPercent { get; set; }

    // ── Rendering ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-name");
        // The tooltip is the type label, e.g. "report.PDF" gives "PDF Document" and a folder gives
        // "Folder".
        builder.AddAttribute(2, "title", TypeLabel);
        builder.AddAttribute(3, "style", "position:relative;display:flex;align-items:center;gap:8px;width:100%;cursor:pointer;");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, OnClick));
        // Keeps a click on the name from bubbling up to handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        // The branches use separate sequence numbers (6 versus 7 to 14), so an item changing
        // between folder and file is diffed as a different element.
        if (Item.IsFolder)
        {
            builder.AddMarkupContent(6, FolderIconMarkup);
        }
        else
        {
            builder.OpenElement(7, "svg");
            builder.AddAttribute(8, "class", "file-icon");
            builder.AddAttribute(9, "style", "width:18px;height:18px;flex-shrink:0;color:" + FileColor);
            builder.AddAttribute(10, "fill", "none");
            builder.AddAttribute(11, "stroke", "currentColor");
            builder.AddAttribute(12, "viewBox", "0 0 24 24");
            builder.AddAttribute(13, "aria-hidden", "true");
            builder.AddMarkupContent(14, FileIconPathMarkup);
            builder.CloseElement();
        }

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "style", "overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
        // AddContent writes the name as text, so markup inside a file name is shown literally.
        builder.AddContent(17, Item.Name);
        builder.CloseElement();

        // A null percentage renders no bar; any value, 0 included, renders one.
        if (ProgressPercent is double percent)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "upload-progress-bar");
            // Invariant culture keeps a dot as the decimal separator, e.g. 12.345 becomes
            // "width:12.3%", where a German culture would give "12,3" and break the CSS.
            builder.AddAttribute(20, "style", "width:" + percent.ToString("F1", CultureInfo.InvariantCulture) + "%");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    private string Extension => Path.GetExtension(Item.Name).TrimStart('.').ToLowerInvariant();
    /// <summary>
    /// The extension is the text after the last dot, so "archive.tar.gz" counts as "gz" and
    /// ".gitignore" as "gitignore".
    /// </summary>
    private string TypeLabel => Item.IsFolder ? "Folder" : FileTypeLabel(Extension);

    /// <summary>Per-type consistent tint used for the file icon.</summary>
    private string FileColor => Extension switch
    {
        "pdf"                          => "#ef4444",
        "doc" or "docx"                => "#2563eb",
        "xls" or "xlsx" or "csv"       => "#16a34a",
        "ppt" or "pptx"                => "#ea580c",
        "png" or "jpg" or "jpeg" or "gif" or "svg" => "#8b5cf6",
        "mp4" or "mp3"                 => "#ec4899",
        "zip" or "rar"                 => "#64748b",
        "json" or "js"                 => "#f59e0b",
        _                              => "#94a3b8",
    };

    /// <summary>
    /// Covers more types than the colour table, so ".txt" is labelled "Plain Text" but keeps the
    /// default grey icon; no extension gives "File", and unknown ones are echoed, e.g. "data.xyz"
    /// gives ".xyz File".
    /// </summary>
    private static string FileTypeLabel(string extension) => extension switch
    {
        "pdf"                    => "PDF Document",
        "doc" or "docx"          => "Word Document",
        "xls" or "xlsx"          => "Excel Spreadsheet",
        "csv"                    => "CSV / Data",
        "ppt" or "pptx"          => "PowerPoint",
        "txt"                    => "Plain Text",
        "md"                     => "Markdown",
        "jpg" or "jpeg"          => "JPEG Image",
        "png"                    => "PNG Image",
        "gif"                    => "Animated Image",
        "svg"                    => "Vector Graphic",
        "mp4" or "mov"           => "Video",
        "mp3" or "wav"           => "Audio",
        "zip" or "rar"           => "Archive",
        "json"                   => "JSON Data",
        "js"                     => "JavaScript",
        "ts"                     => "TypeScript",
        "py"                     => "Python",
        "cs"                     => "C# Source",
        "sql"                    => "SQL",
        ""                       => "File",
        _                        => $".{extension} File"
    };

}
