/*
 * Renders the /analysis route as a full-height flex column that holds one tab panel, labelled
 * Storage for assistive technology, which hosts a StorageView with no parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Intelligence;

namespace FenneRia.Pages;

[Route("/analysis")]
public class Analysis : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "intelligence-panel");
        // min-height:0 lets this flex child shrink below its content height, so the nested view
        // fits the available space instead of overflowing the panel.
        __builder.AddAttribute(2, "style", "display:flex;flex-direction:column;flex:1;min-height:0;");
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "id", "intelligence-content");
        __builder.AddAttribute(5, "role", "tabpanel");
        __builder.AddAttribute(6, "aria-label", "Storage");
        __builder.AddAttribute(7, "class", "intel-split-layout");
        __builder.AddAttribute(8, "style", "flex:1;min-height:0;");
        __builder.OpenComponent<StorageView>(9);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
