/*
 * Renders the no-results panel for a search: a heading that quotes the query, a fixed list of
 * search tips and a primary button that opens Advanced Search. The component keeps no state of its
 * own and only reflects its two parameters.
 */
using Microsoft.AspNetCore.Components;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Explicit no-results CTA shown beneath the standard empty state, with search tips and an Advanced Search button.
/// </summary>
public class SearchEmptyState : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ORG001
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "empty-state-cta");
        __builder.AddAttribute(2, "role", "status");
        __builder.AddAttribute(3, "aria-live", "polite");
        __builder.OpenElement(4, "h2");
        __builder.AddAttribute(5, "class", "empty-state-cta-title");
        // The query goes in through AddContent as text, so Blazor encodes it and does not parse it
        // as markup.
        __builder.AddContent(6, "No results found for \"");
        __builder.AddContent(7, Query);
        __builder.AddContent(8, "\"");
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\n    ");
        // The tips are static markup and do not change with the query or the current surface.
        __builder.AddMarkupContent(10, "<div class=\"empty-state-cta-body\"><p style=\"margin:0 0 var(--sp-2);\">Try:</p>\n        <ul style=\"margin:0;padding-left:1.2em;text-align:left;\"><li>Searching the current library</li>\n            <li>Expanding to the current site</li>\n            <li>Checking spelling</li>\n            <li>Using Advanced Search</li></ul></div>\n    ");
        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "empty-state-cta-action");
        __builder.OpenComponent<FenneRia.Components.Common.Button>(13);
        __builder.AddComponentParameter(14, "Variant", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(FenneRia.Components.Common.Button.ButtonVariant.Primary));
        __builder.AddComponentParameter(15, "Size", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(FenneRia.Components.Common.Button.ButtonSize.Default));
        // The click is forwarded to the host's OnAdvancedSearch callback, and this component does
        // nothing else with it.
        __builder.AddComponentParameter(16, "OnClick", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnAdvancedSearch)));
        __builder.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(18, "Open Advanced Search");
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
#pragma warning restore ORG001
    }

    /// <summary>
    /// Defaults to an empty string, which renders the heading as No results found for "" when no
    /// query is passed.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string Query { get; set; } = "";

    /// <summary>
    /// If the host leaves this unset, the default EventCallback has no delegate, so clicking the
    /// button does nothing.
    /// </summary>
    [Parameter]
    public EventCallback OnAdvancedSearch { get; set; }
}
