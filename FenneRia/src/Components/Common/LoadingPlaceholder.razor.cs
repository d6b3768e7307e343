/*
 * Renders a status region, announced politely to screen readers, that holds a square spinner and,
 * only when Label is non-empty, a small muted caption below it.
 */
using Microsoft.AspNetCore.Components;

namespace FenneRia.Components.Common;

public class LoadingPlaceholder : ComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public int SpinnerSize { get; set; } = 24;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    __builder.OpenElement(0, "div");
    __builder.AddAttribute(1, "class", "empty-state");
    __builder.AddAttribute(2, "role", "status");
    __builder.AddAttribute(3, "aria-live", "polite");
    __builder.OpenElement(4, "div");
    __builder.AddAttribute(5, "class", "auth-splash-spinner mb-3");
    // SpinnerSize sets both width and height in pixels, so the default of 24 gives a 24px by 24px
    // spinner with a 2px border.
    __builder.AddAttribute(6, "style", "width:" + SpinnerSize + "px;height:" + SpinnerSize + "px;border-width:2px;");
    __builder.CloseElement();
    // When Label is null or empty, only the spinner is rendered.
    if (!string.IsNullOrEmpty(Label))
    {
    __builder.OpenElement(7, "div");
    __builder.AddAttribute(8, "class", "text-xs");
    __builder.AddAttribute(9, "style", "color: var(--text-muted);");
    __builder.AddContent(10, Label);
    __builder.CloseElement();
    }
    __builder.CloseElement();}
}
