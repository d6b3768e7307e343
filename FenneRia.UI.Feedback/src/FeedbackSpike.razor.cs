/*
 * Renders one fixed div carrying the class and text "feedback-rcl-spike", with no parameters,
 * state or event handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// Deliberately trivial, dependency-free marker component.
/// </summary>
public class FeedbackSpike : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<div class=\"feedback-rcl-spike\">feedback-rcl-spike</div>");
    }
}
