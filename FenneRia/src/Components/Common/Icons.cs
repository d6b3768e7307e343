using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenneRia.Components.Common;

/// <summary>
/// Small inline stroke icons on a 24×24 grid, picked by <see cref="Name"/>. The svg carries no
/// size of its own: it is 1em unless the surrounding element's CSS sizes it, and it draws in
/// currentColor. An unknown name renders nothing.
/// </summary>
public class Icons : ComponentBase
{
    /// <summary>
    /// The icon is hidden from assistive technology. Any accessible text must come from the
    /// surrounding element.
    /// </summary>
    private const string SvgOpen =
        "<svg aria-hidden=\"true\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">";

    /// <summary>
    /// Ordinal lookup, so names must match exactly. "Folder" renders nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Shapes = new(StringComparer.Ordinal)
    {
        ["folder"] = "<path d=\"M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z\"/>",
        ["document"] = "<path d=\"M14 3H7a2 2 0 0 0-2 2v14a2 2 0 0 0 2 2h10a2 2 0 0 0 2-2V8z\"/><path d=\"M14 3v5h5M9 13h6M9 17h6\"/>",
        ["globe"] = "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M3 12h18M12 3a14 14 0 0 1 0 18a14 14 0 0 1 0-18z\"/>",
        ["gear"] = "<circle cx=\"12\" cy=\"12\" r=\"3\"/><circle cx=\"12\" cy=\"12\" r=\"6.5\"/><path d=\"M12 2v3M12 19v3M2 12h3M19 12h3M4.9 4.9l2.1 2.1M17 17l2.1 2.1M4.9 19.1L7 17M17 7l2.1-2.1\"/>",
        ["chart"] = "<path d=\"M21 12a9 9 0 1 1-9-9v9z\"/><path d=\"M15 3.5A9 9 0 0 1 20.5 9H15z\"/>",
        ["trash"] = "<path d=\"M3 6h18M8 6V4h8v2M6 6l1 14a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1l1-14M10 11v6M14 11v6\"/>",
        ["compare"] = "<path d=\"M4 8h13M14 5l3 3-3 3M20 16H7M10 13l-3 3 3 3\"/>",
        ["pin"] = "<path d=\"M9 3h6l-1 6 4 4H6l4-4zM12 13v8\"/>",
        ["chevron-up"] = "<path d=\"M6 15l6-6 6 6\"/>",
        ["external-link"] = "<path d=\"M14 4h6v6M20 4l-9 9M18 14v5a1 1 0 0 1-1 1H5a1 1 0 0 1-1-1V7a1 1 0 0 1 1-1h5\"/>",
        ["rotate-ccw"] = "<path d=\"M3 3v6h6\"/><path d=\"M3.5 15a9 9 0 1 0 2.1-9.4L3 9\"/>",
        ["check"] = "<path d=\"M5 12l5 5 9-10\"/>",
        ["alert-triangle"] = "<path d=\"M12 3l10 18H2z\"/><path d=\"M12 10v4M12 17.5v.5\"/>",
        ["dollar-sign"] = "<path d=\"M12 2v20M17 6H9.5a3.5 3.5 0 0 0 0 7h5a3.5 3.5 0 0 1 0 7H6\"/>",
        ["activity"] = "<path d=\"M22 12h-4l-3 9L9 3l-3 9H2\"/>",
        ["info"] = "<circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M12 11v6M12 7.5v.5\"/>",
        ["bell"] = "<path d=\"M6 8a6 6 0 0 1 12 0c0 7 3 9 3 9H3s3-2 3-9\"/><path d=\"M10 21a2 2 0 0 0 4 0\"/>",
        ["message-square"] = "<path d=\"M21 15a2 2 0 0 1-2 2H7l-4 4V5a2 2 0 0 1 2-2h14a2 2 0 0 1 2 2z\"/>",
        ["log-out"] = "<path d=\"M9 21H5a2 2 0 0 1-2-2V5a2 2 0 0 1 2-2h4M16 17l5-5-5-5M21 12H9\"/>",
    };

    /// <summary>Icon name, such as "folder", "trash" or "external-link".</summary>
    [Parameter] public string? Name { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A null or unknown name renders nothing, not a placeholder.
        if (Name is null || !Shapes.TryGetValue(Name, out var shape)) return;
        // The markup comes only from the fixed strings above. Name only selects a key and never
        // reaches the output.
        builder.AddMarkupContent(0, SvgOpen + shape + "</svg>");
    }
}
