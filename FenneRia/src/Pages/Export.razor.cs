/*
 * Renders the /export route as a static page with a heading and an EmptyState prompt. It has no
 * injected services or state, so it always shows the same "No library selected" message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Common;

namespace FenneRia.Pages;

[Route("/export")]
public class Export : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "export-page flex-1 flex flex-col min-h-0");
        // Raw markup is emitted as-is and is not diffed element by element.
        __builder.AddMarkupContent(2, "<h1>Export</h1>\r\n    ");
        __builder.OpenComponent<EmptyState>(3);
        __builder.AddComponentParameter(4, "Title", "No library selected");
        __builder.AddComponentParameter(5, "Body", "Select a library from the sidebar to export its data.");
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}
