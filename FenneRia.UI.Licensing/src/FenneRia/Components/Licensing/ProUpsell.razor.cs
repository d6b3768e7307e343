using FenneRia.Services.Services.Licensing;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Licensing;

/// <summary>
/// The per-surface "this is Pro" affordance: a Pro badge, an optional
/// label and description, and an upgrade button that navigates to the
/// upgrade route.
///
/// <para>
/// <see cref="FenneRia.Components.Licensing.ProGate"/> renders this
/// component when its <c>Feature</c> is locked and no locked content is
/// given; a page may also drop a <c>&lt;ProUpsell /&gt;</c> directly
/// into a panel above its primary button.
/// </para>
///
/// <para>
/// <see cref="Description"/> is optional. ProUpsell suppresses the
/// description paragraph when Description is null/empty/whitespace and
/// lets the Label + Pro badge carry the message.
/// </para>
/// </summary>
public class ProUpsell : ComponentBase
{
    /// <summary>
    /// Short headline rendered next to the Pro badge. Optional - when
    /// omitted the row collapses to just the badge + button.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Optional one-paragraph explanation under the Label.
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// Button label (e.g. "Upgrade to unlock").
    /// </summary>
    [Parameter]
    public string UpgradeText { get; set; } = "Upgrade to unlock";

    /// <summary>
    /// Route to navigate to when the upsell is clicked. Defaults to the
    /// upgrade-page route.
    /// </summary>
    [Parameter]
    public string UpgradeRoute { get; set; } = "/settings?tab=about";

    /// <summary>
    /// Stable testid on the outer container; the badge and button derive
    /// their testids from it.
    /// </summary>
    [Parameter]
    public string TestId { get; set; } = "pro-gate";

    /// <summary>
    /// Accessibility: ARIA label so SR users get the upsell
    /// context without sighting the "PRO" badge / Label / Description.
    /// Falls back to "{Label} (Pro capability)", or "Pro capability"
    /// without a Label, when unset.
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    private string ResolvedAriaLabel
    {
        get
        {
            // An explicit AriaLabel wins even if Label is set; whitespace-only values count as
            // unset.
            if (!string.IsNullOrWhiteSpace(AriaLabel)) return AriaLabel!;
            // For example, Label "Printable report" gives "Printable report (Pro capability)".
            return !string.IsNullOrWhiteSpace(Label) ? $"{Label} (Pro capability)" : "Pro capability";
        }
    }

    [Inject] private NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Badge and button ids derive from this, so the default "pro-gate" yields "pro-gate-badge"
        // and "pro-gate-upgrade"; two upsells on a page with the default share ids.
        builder.AddAttribute(1, "data-testid", TestId);
        builder.AddAttribute(2, "role", "note");
        builder.AddAttribute(3, "aria-label", ResolvedAriaLabel);
        // flex-wrap lets the button drop below the text once the text block's 14rem minimum width
        // no longer fits.
        builder.AddAttribute(4, "style", "border:1px solid var(--border-primary);border-radius:var(--r-lg);background:var(--bg-card);padding:var(--sp-4);display:flex;flex-wrap:wrap;align-items:center;gap:var(--sp-3);");

        // Badge, label and description.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "display:flex;flex-direction:column;gap:2px;min-width:14rem;flex:1;");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "display:flex;align-items:center;gap:var(--sp-2);");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "data-testid", TestId + "-badge");
        builder.AddAttribute(11, "style", "font-size:10px;font-weight:600;letter-spacing:0.04em;padding:1px 6px;border-radius:3px;background:var(--bg-input);color:var(--accent);border:1px solid var(--border-primary);");
        builder.AddContent(12, "PRO");
        builder.CloseElement();
        // Null, empty or whitespace-only labels render no span, leaving just the badge beside the
        // button.
        if (!string.IsNullOrWhiteSpace(Label))
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "style", "font-size:var(--fs-sm);font-weight:var(--fw-semibold);color:var(--text-primary);");
            builder.AddContent(15, Label);
            builder.CloseElement();
        }
        builder.CloseElement();
        // Description sits outside the badge row so it stacks under the label in the column
        // layout.
        if (!string.IsNullOrWhiteSpace(Description))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "style", "font-size:var(--fs-xs);color:var(--text-muted);");
            builder.AddContent(18, Description);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(19, " ");

        // Upgrade button.
        builder.OpenElement(20, "button");
        // An explicit type="button" keeps the click from submitting a surrounding form.
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "data-testid", TestId + "-upgrade");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoToUpgrade));
        builder.AddAttribute(24, "title", "This is a Pro capability — open Settings to upgrade");
        builder.AddAttribute(25, "style", "font-size:var(--fs-xs);padding:var(--sp-1) var(--sp-3);border-radius:var(--r);cursor:pointer;border:1px solid var(--accent);background:var(--accent);color:var(--accent-text);font-weight:var(--fw-semibold);");
        builder.AddContent(26, UpgradeText);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Hand the click off to the in-page nav, so the user can click
    /// straight through to the licence entry form.
    /// </summary>
    private void GoToUpgrade()
    {
        // forceLoad false keeps navigation inside the running app instead of a full page reload,
        // so component state and the license service survive.
        Nav.NavigateTo(UpgradeRoute, forceLoad: false);
    }
}
