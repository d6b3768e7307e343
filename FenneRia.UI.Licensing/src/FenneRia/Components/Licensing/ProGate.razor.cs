using System.Collections.Concurrent;
using System.Linq;

using FenneRia.Services.Services.Licensing;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace FenneRia.Components.Licensing;

/// <summary>
/// A Pro-only surface. Wraps feature-gated UI so it renders for an entitled
/// user and a locked fallback renders otherwise:
///
///     &lt;ProGate Feature="@FeatureGate.Pdf" Label="Printable report"&gt;
///       &lt;!-- gated content --&gt;
///     &lt;/ProGate&gt;
///
/// or, when a live result is still worth seeing and only its export is
/// Pro, the pair:
///
///     &lt;ProGate Feature="@FeatureGate.Pdf"&gt;
///       &lt;Result&gt;@_report&lt;/Result&gt;
///       &lt;ChildContent&gt;Export&lt;/ChildContent&gt;
///     &lt;/ProGate&gt;
///
/// When an alternate "view but locked" surface should render in place
/// of the upsell, pass a LockedContent fragment. Result renders for every
/// license state; ChildContent only when the feature is allowed; otherwise
/// LockedContent, or a <see cref="FenneRia.Components.Licensing.ProUpsell"/>
/// when none is given.
///
/// The entitlement flag is re-evaluated on parameter changes and on a
/// license change, so the wrapped content can render or unrender while
/// the page is open.
/// </summary>
public class ProGate : ComponentBase, System.IDisposable
{
    // A misspelled Feature would otherwise hide the wrapped content silently - the one symptom
    // that points straight at it. Gating stays fail-closed; this only ensures it is logged once.
    private static readonly ConcurrentDictionary<string, byte> _reportedDrift =
        new(StringComparer.Ordinal);

    [Inject] private ILogger<ProGate> Logger { get; set; } = null!;

    [Inject] private ILicenseService License { get; set; } = null!;

    private bool _entitled;

    [Parameter, EditorRequired]
    public string Feature { get; set; } = "";

    /// <summary>
    /// Rendered for every license state, above the gated content - the "see the result, pay to
    /// export it" shape. When unset, only the gated content or its locked fallback renders.
    /// </summary>
    [Parameter]
    public RenderFragment? Result { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Optional content rendered in place of the upsell when the
    /// feature is locked. If unset, <see cref="FenneRia.Components.Licensing.ProUpsell"/>
    /// renders. Useful for surfaces like the Content Quality status
    /// view that are designed to be informative even on the Free
    /// plan instead of being walled off entirely.
    /// </summary>
    [Parameter]
    public RenderFragment? LockedContent { get; set; }

    /// <summary>
    /// Short headline for the upsell when the feature is locked.
    /// Forwarded to the inner ProUpsell; when unset the upsell shows
    /// only its Pro badge and button.
    /// </summary>
    [Parameter]
    public string? Label { get; set; }

    /// <summary>
    /// Optional explanation under the Label. Forwarded to ProUpsell;
    /// when unset, no description paragraph renders.
    /// </summary>
    [Parameter]
    public string? Description { get; set; }

    /// <summary>
    /// Route to the upsell page forwarded to the inner ProUpsell.
    /// Defaults to the consumer's upgrade-page route.
    /// </summary>
    [Parameter]
    public string UpgradeRoute { get; set; } = "/settings?tab=about";

    /// <summary>
    /// Button label for the upsell variant. Forwarded to the inner ProUpsell.
    /// </summary>
    [Parameter]
    public string UpgradeText { get; set; } = "Upgrade to unlock";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Result is not null)
        {
            // Result renders before and independent of the entitlement check, so it stays visible
            // while only the gated content is locked.
            builder.AddContent(0, Result);
        }

        // The default "" Feature fails the known-name check, so an unset Feature always reaches
        // the locked branch.
        if (_entitled)
        {
            // A null ChildContent renders nothing, so an entitled gate with no child content is
            // empty rather than falling through.
            builder.AddContent(1, ChildContent);
            return;
        }

        // LockedContent replaces the upsell entirely; Label, Description and the upgrade
        // parameters are then unused.
        if (LockedContent is not null)
        {
            builder.AddContent(2, LockedContent);
            return;
        }

        builder.OpenComponent<ProUpsell>(3);
        builder.AddComponentParameter(4, nameof(ProUpsell.Label), Label);
        builder.AddComponentParameter(5, nameof(ProUpsell.Description), Description);
        builder.AddComponentParameter(6, nameof(ProUpsell.UpgradeText), UpgradeText);
        builder.AddComponentParameter(7, nameof(ProUpsell.UpgradeRoute), UpgradeRoute);
        builder.CloseComponent();
    }

    /// <summary>
    /// Only subscription happens here; the first entitlement read comes from OnParametersSet, which
    /// runs after this before the first render.
    /// </summary>
    protected override void OnInitialized()
    {
        License.StateChanged += OnLicenseChanged;
    }

    /// <summary>
    /// Re-read on every parameter set so a changed Feature takes effect on the next render.
    /// </summary>
    protected override void OnParametersSet()
    {
        _entitled = SafeEntitled();
    }

    /// <summary>
    /// Whether the wrapped content should render - the service's ruling for <see cref="Feature"/>.
    /// Fails closed: any read failure locks the content.
    /// </summary>
    /// <remarks>
    /// A <c>Feature</c> that is not one of the service's <see cref="FeatureGate"/> constants
    /// (including an unset one) is treated as locked and logged once per distinct name, since
    /// an unknown name would otherwise entitle every tier.
    /// </remarks>
    private bool SafeEntitled()
    {
        // Ordinal match: a name differing only in case counts as unknown and locks.
        if (!FeatureGate.AllFeatures.Contains(Feature, StringComparer.Ordinal))
        {
            // Log once per distinct name and lock, so a drifted name is disabled rather than granted.
            if (_reportedDrift.TryAdd(Feature ?? string.Empty, 0))
            {
                Logger.LogError(
                    "ProGate was given '{Feature}', which is not a FeatureGate the service enforces — locking it. Pass a FeatureGate constant; an unknown name would otherwise entitle every tier. This is reported once per distinct name for the life of the process.",
                    Feature);
            }
            return false;
        }

        try
        {
            return License.IsFeatureAllowed(Feature);
        }
        catch (System.Exception ex)
        {
            // The license service itself is best-effort; if the read fails
            // (signing key load error, etc.) we assume locked. Better to
            // show the upsell than crack the gate open. The page should
            // still render normally.
            Logger.LogWarning(ex,
                "License read failed in ProGate — gating feature '{Feature}' to Pro",
                Feature);
            return false;
        }
    }

    private void OnLicenseChanged(LicenseState state)
    {
        // Re-read + re-eval off the synchronous event callback. We
        // fire-and-forget the StateHasChanged but only when the
        // entitlement answer actually flipped, so a Pro user does not
        // see a redundant render on every change.
        var next = SafeEntitled();
        // Skipping equal answers avoids a render when a license change does not affect this
        // feature.
        if (next == _entitled) return;
        _entitled = next;
        // Parameters set between reads may already have changed _entitled; this writes only the
        // latest answer.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        License.StateChanged -= OnLicenseChanged;
    }
}
