using System.Collections.Generic;

using FenneRia.Licensing.Common;
using FenneRia.Services.Services.Licensing;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace FenneRia.Components.Licensing;

/// <summary>
/// The Free vs Pro capability matrix on the Settings About tab: a read-only table showing
/// which Content Quality capabilities each plan includes. The column of the plan the user is
/// on is highlighted, and a Pro-only row the current license does not unlock carries a
/// "PRO" badge.
///
/// The matrix subscribes to license changes, so the highlighted plan and the badges follow
/// the license while the page is open.
/// </summary>
public class CapabilityMatrix : ComponentBase, System.IDisposable
{
    /// <summary>
    /// Label column first with minmax(0,1fr) so a long capability label wraps instead of pushing
    /// the Free and Pro columns out of their fixed 8rem widths.
    /// </summary>
    private const string ColumnTemplate = "minmax(0,1fr) 8rem 8rem";

    /// <summary>
    /// One row in the Free vs Pro capability matrix.
    /// </summary>
    /// <param name="Key">Stable identifier for the row (used as part of the testid hooks).</param>
    /// <param name="Label">Human-readable label for the capability.</param>
    /// <param name="FreeIncluded">Whether Free users get this capability.</param>
    /// <param name="RequiredTier">The minimum tier that unlocks the capability.</param>
    /// <param name="Feature">
    /// The <see cref="FeatureGate"/> name this row represents. Optional: capabilities the service
    /// does not gate by feature carry none and unlock by tier.
    /// </param>
    public sealed record CapRow(
        string Key,
        string Label,
        bool FreeIncluded,
        LicenseTier RequiredTier,
        string? Feature = null);

    /// <summary>
    /// Default Free vs Pro mapping, rendered when the caller supplies no
    /// <see cref="Capabilities"/>.
    /// </summary>
    public static readonly IReadOnlyList<CapRow> ContentQualityRows = new List<CapRow>
    {
        // Free on every plan.
        new("run-assessments", "Run content assessments", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("dimensions", "All five quality dimensions", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("findings", "Findings & evidence", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("duplicate-preview", "Duplicate review (exact copies)", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("plan-preview", "Build, preview and export a remediation plan", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("export", "Export findings (CSV) and a printable report", FreeIncluded: true, RequiredTier: LicenseTier.Free),

        // 30-day history is Free; applying a plan is gated by the service.
        new("history-30d", "30-day score history", FreeIncluded: true, RequiredTier: LicenseTier.Free),
        new("remediation", "Apply a plan — run, retry and undo", FreeIncluded: false, RequiredTier: LicenseTier.Pro, Feature: "deep-cleanup"),

        // No FeatureGate constant exists for this one, so it unlocks by tier.
        new("history-extended", "Score history beyond 30 days (up to 12 months)", FreeIncluded: false, RequiredTier: LicenseTier.Pro),
    };

    /// <summary>
    /// The rows to render: <see cref="Capabilities"/> when the caller supplied one, the canonical
    /// set otherwise.
    /// </summary>
    [Parameter]
    public IReadOnlyList<CapRow>? Capabilities { get; set; }

    /// <summary>
    /// Optional one line explaining why this plan sees the Pro column locked - "You're on the
    /// <b>Free</b> plan" alone leaves a locked table unexplained. When unset, the note points
    /// at license activation below.
    /// </summary>
    [Parameter]
    public string? UpgradeHint { get; set; }

    /// <summary>
    /// A supplied empty list is not null, so it renders an empty table rather than falling back to
    /// the default rows.
    /// </summary>
    private IReadOnlyList<CapRow> VisibleRows => Capabilities ?? ContentQualityRows;

    /// <summary>
    /// The plan the column headers and the upgrade note are drawn against, resolved once and
    /// kept current by <see cref="OnLicenseChanged"/>.
    /// </summary>
    private LicenseTier _current;

    [Inject] private ILogger<CapabilityMatrix> Logger { get; set; } = null!;

    [Inject] private ILicenseService License { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every row, header and data alike, shares this grid so the label column and the two 8rem
        // plan columns line up; changing ColumnTemplate moves all rows together.
        const string RowLayout = "display:grid;grid-template-columns:" + ColumnTemplate
            + ";gap:var(--sp-3);align-items:center;padding:var(--sp-2) var(--sp-4);";
        const string HeaderStyle = "font-size:var(--fs-xs);font-weight:var(--fw-semibold);text-align:center;color:";
        // Any tier other than Free counts as the paid plan here, so the Pro column is highlighted
        // for every non-Free tier.
        var onFree = _current == LicenseTier.Free;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "data-testid", "capability-matrix");
        builder.AddAttribute(2, "role", "table");
        builder.AddAttribute(3, "aria-label", "Free and Pro capabilities");
        builder.AddAttribute(4, "style", "border:1px solid var(--border-primary);border-radius:var(--r-lg);overflow:hidden;background:var(--bg-card);");

        // Header row.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "role", "rowgroup");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "role", "row");
        builder.AddAttribute(9, "style", RowLayout + "background:var(--bg-panel-inset);border-bottom:1px solid var(--border-primary);");
        builder.AddMarkupContent(10, "<span role=\"columnheader\" style=\"font-size:var(--fs-xs);font-weight:var(--fw-semibold);color:var(--text-secondary);\">Capability</span> ");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "role", "columnheader");
        builder.AddAttribute(13, "data-testid", "capability-col-free");
        builder.AddAttribute(14, "style", HeaderStyle + (onFree ? "var(--accent)" : "var(--text-secondary)") + ";");
        builder.AddMarkupContent(15, "<span>Free</span>");
        if (onFree)
        {
            builder.AddMarkupContent(16, "<span data-testid=\"capability-current-free\"> · your plan</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(17, " ");

        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "role", "columnheader");
        builder.AddAttribute(20, "data-testid", "capability-col-pro");
        builder.AddAttribute(21, "style", HeaderStyle + (!onFree ? "var(--accent)" : "var(--text-secondary)") + ";");
        builder.AddMarkupContent(22, "<span>Pro</span>");
        if (!onFree)
        {
            builder.AddMarkupContent(23, "<span data-testid=\"capability-current-pro\"> · your plan</span>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(24, " ");

        // One row per capability.
        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "role", "rowgroup");
        // Sequence numbers inside the loop repeat per row; rows carry no key, so the renderer
        // matches them by position when the list or its order changes.
        foreach (var row in VisibleRows)
        {
            // Any tier above Free counts as Pro-only, so only those rows can show the locked
            // badge.
            var proOnly = row.RequiredTier != LicenseTier.Free;
            var entitled = Entitled(row);

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "role", "row");
            builder.AddAttribute(29, "data-testid", "capability-row-" + row.Key);
            // The tier renders as its enum name, which tests can match on.
            builder.AddAttribute(30, "data-required-tier", row.RequiredTier);
            // An empty attribute marks a row that unlocks by tier rather than by feature.
            builder.AddAttribute(31, "data-feature", row.Feature ?? string.Empty);
            builder.AddAttribute(32, "style", RowLayout + "border-top:1px solid var(--border-primary);");

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "role", "cell");
            builder.AddAttribute(35, "style", "font-size:var(--fs-sm);color:var(--text-primary);");
            builder.AddContent(36, row.Label);
            builder.CloseElement();
            builder.AddMarkupContent(37, " ");

            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "role", "cell");
            builder.AddAttribute(40, "data-testid", "capability-" + row.Key + "-free");
            builder.AddAttribute(41, "aria-label", row.FreeIncluded ? "Included on Free" : "Not on Free");
            builder.AddAttribute(42, "style", "text-align:center;font-size:var(--fs-sm);color:" + (row.FreeIncluded ? "var(--tier-good)" : "var(--text-muted)") + ";");
            builder.AddContent(43, row.FreeIncluded ? "✓" : "—");
            builder.CloseElement();
            builder.AddMarkupContent(44, " ");

            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "role", "cell");
            builder.AddAttribute(47, "data-testid", "capability-" + row.Key + "-pro");
            // The Pro cell always shows a tick, since every capability is included on Pro; locking
            // is signalled only by the badge below.
            builder.AddAttribute(48, "aria-label", "Included on Pro");
            builder.AddAttribute(49, "style", "position:relative;text-align:center;font-size:var(--fs-sm);color:var(--tier-good);");
            builder.AddMarkupContent(50, " ✓ ");
            // A Free row never locks, because Entitled returns true for it before touching the
            // license service.
            if (proOnly && !entitled)
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "data-testid", "capability-" + row.Key + "-locked");
                builder.AddAttribute(53, "style", "position:absolute;left:calc(50% + var(--sp-3));top:50%;transform:translateY(-50%);font-size:10px;font-weight:600;letter-spacing:0.04em;padding:1px 6px;border-radius:3px;background:var(--bg-input);color:var(--accent);border:1px solid var(--border-primary);");
                builder.AddContent(54, "PRO");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Upgrade note, only for the Free plan.
        if (onFree)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "data-testid", "capability-upgrade");
            builder.AddAttribute(57, "role", "note");
            builder.AddAttribute(58, "style", "padding:var(--sp-3) var(--sp-4);border-top:1px solid var(--border-primary);font-size:var(--fs-xs);color:var(--text-muted);");
            builder.AddMarkupContent(59, " You're on the ");
            builder.AddMarkupContent(60, "<strong style=\"color:var(--text-secondary);\">Free</strong> plan. ");
            // UpgradeHint is added as text, not markup, so any HTML in it is escaped; the default
            // note is fixed markup.
            if (UpgradeHint is null)
            {
                builder.AddMarkupContent(61, "A paid license unlocks the Pro column — see ");
                builder.AddMarkupContent(62, "<strong style=\"color:var(--text-secondary);\">Activate a license</strong> below.");
            }
            else
            {
                builder.AddContent(63, UpgradeHint);
            }
            builder.AddMarkupContent(64, " Everything you can do on Free stays free. ");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The tier is read once before subscribing, so the first render already has a plan; later
    /// reads come only from OnLicenseChanged.
    /// </summary>
    protected override void OnInitialized()
    {
        _current = SafeTier();
        // Dispose removes this handler; without that the service would keep the disposed component
        // alive and call it.
        License.StateChanged += OnLicenseChanged;
    }

    /// <summary>
    /// Whether <paramref name="r"/> is unlocked on the current plan - the single place that turns
    /// a row's <c>Feature</c>/<c>RequiredTier</c> into the locked badge of the Pro column.
    /// </summary>
    /// <remarks>
    /// Rows without a <c>Feature</c> (e.g. extended history) still carry a tier, so
    /// they unlock by tier here.
    /// </remarks>
    private bool Entitled(CapRow r)
    {
        // Free rows short-circuit, so they render as unlocked even when the license service is
        // failing.
        if (r.RequiredTier == LicenseTier.Free) return true;

        try
        {
            // A feature-gated row asks the service about the feature; others compare tiers, which
            // relies on LicenseTier values ascending with the plan.
            return r.Feature is not null
                ? License.IsFeatureAllowed(r.Feature)
                : License.GetCurrentState().Tier >= r.RequiredTier;
        }
        catch (System.Exception ex)
        {
            // Assume locked and let the page render - the row is informational either way.
            Logger.LogWarning(ex,
                "License read failed in CapabilityMatrix — treating '{Row}' as locked",
                r.Key);
            // Each failing row logs its own warning, so one outage yields one warning per Pro-only
            // row per render.
            return false;
        }
    }

    private LicenseTier SafeTier()
    {
        try { return License.GetCurrentState().Tier; }
        catch (System.Exception ex)
        {
            // Fail toward the locked plan: a Pro column shaded for a user who does not need it is
            // a nuisance, one unlocked for a user who does not pay is worse.
            Logger.LogWarning(ex,
                "License read failed in CapabilityMatrix — treating the plan as Free");
            return LicenseTier.Free;
        }
    }

    /// <summary>
    /// Raised by the license service, possibly off the renderer's thread; InvokeAsync marshals the
    /// re-render back to it.
    /// </summary>
    private void OnLicenseChanged(LicenseState state)
    {
        var next = SafeTier();
        _current = next;
        // Re-renders on every change, even when the tier is unchanged, because row entitlements
        // can change without the tier changing.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        License.StateChanged -= OnLicenseChanged;
    }
}
