using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// Visible, keyboard-focusable report-a-problem launcher for the file-first feedback
/// framework, styled with the shared <c>afb-btn</c> button classes.
///
/// Accessibility: the launcher names itself with <see cref="AriaLabel"/>, or falls back to
/// <see cref="Label"/> (or a generic "Send feedback") when omitted. The optional
/// <see cref="Icon"/> render fragment is expected to be decorative (e.g. an inline
/// <c>&lt;svg&gt;</c>), and is hidden from assistive technology (<c>aria-hidden</c>).
/// </summary>
public class FeedbackLauncherButton : ComponentBase
{
    [Parameter]
    public string? Label { get; set; }

    /// <summary>Optional inline SVG icon content, rendered to the left of <see cref="Label"/>.</summary>
    [Parameter]
    public RenderFragment? Icon { get; set; }

    [Parameter]
    public EventCallback OnClick { get; set; }

    /// <summary>Renders the accent/primary button variant instead of the neutral/secondary one.</summary>
    [Parameter]
    public bool Primary { get; set; }

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Extra CSS classes, in addition to the caller's own button-size class (e.g. <c>afb-btn--sm</c>).</summary>
    [Parameter]
    public string? CssClass { get; set; }

    [Parameter]
    public string? AriaLabel { get; set; }

    private string AccessibleLabel =>
        string.IsNullOrWhiteSpace(AriaLabel) ? string.IsNullOrWhiteSpace(Label) ? "Send feedback" : Label : AriaLabel;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed literals that Blazor's diff uses to match frames between
        // renders; keep each one constant and unique in this method when adding elements.
        __builder.OpenElement(0, "button");
        // Without type="button", a launcher placed inside a form would submit that form on click.
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", $"afb-btn {(Primary ? "afb-btn--primary" : "afb-btn--secondary")} {CssClass}");
        __builder.AddAttribute(3, "aria-label", AccessibleLabel);
        __builder.AddAttribute(4, "title", Label);
        // Blazor omits a boolean attribute whose value is false, so disabled is present only when
        // Disabled is true.
        __builder.AddAttribute(5, "disabled", Disabled);
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
        if (Icon is not null)
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "aria-hidden", "true");
            __builder.AddContent(9, Icon);
            __builder.CloseElement();
        }

        // With no Label the button shows only the icon, and the aria-label set above still names
        // it.
        if (!string.IsNullOrEmpty(Label))
        {
            __builder.OpenElement(10, "span");
            __builder.AddContent(11, Label);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
