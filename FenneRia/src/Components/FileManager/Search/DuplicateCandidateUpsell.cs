/*
 * Shows at most one dismissible suggestion card beneath search results, chosen by heuristics over
 * the result items. OnParametersSet recomputes the suggestion only when Generation or Loading
 * changes, so ordinary host re-renders reuse the cached _currentUpsell, and while Loading is true
 * the card is cleared and nothing renders. DetermineUpsell counts duplicate candidates, stale
 * modification dates, generic file names and policy-like query terms, then returns the first
 * matching headline and body in a fixed priority order. Dismiss records the current Generation, so
 * the card stays hidden for that result set until Generation changes.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using FenneRia.Common.Models.Search;
using FenneRia.Components.Common;
using FenneRia.Services.Services.Settings;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

public class DuplicateCandidateUpsell : ComponentBase
{
    // Thresholds for other hook types
    private const int ManyStaleFilesThreshold = 10;
    private const int ManyPoorlyNamedFilesThreshold = 5;
    /// <summary>
    /// Starts at int.MinValue so that, unless a host passes that exact Generation, nothing counts
    /// as dismissed before Dismiss runs.
    /// </summary>
    private int _dismissedForGeneration = int.MinValue;

    /// <summary>
    /// Cached suggestion that BuildRenderTree reads; null means no card is rendered.
    /// </summary>
    private (string Headline, string Body)? _currentUpsell;
    /// <summary>
    /// The three gate fields hold the previous parameter values so OnParametersSet can tell a new
    /// result set from a plain host re-render.
    /// </summary>
    private bool _recomputeGateInitialized;
    private int _lastGeneration;
    private bool _lastLoading;

    // Where "Learn more" will point once the Content Quality page exists; until then the button shows a
    // "coming soon" toast instead.
    private const string ContentQualityLearnMoreUrl = "https://www.contentquality.example/features/content-quality";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ORG001
        // Hides the card during loading even if a stale _currentUpsell were still set.
        if (!Loading)
        {
            if (_currentUpsell is { } upsell)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "cq-upsell-card");
                __builder.AddAttribute(2, "role", "status");
                __builder.AddAttribute(3, "style", "display:flex;align-items:flex-start;gap:10px;padding:8px var(--sp-3);margin:8px var(--sp-3) 0;border:1px solid var(--accent-border);border-left:3px solid var(--accent);border-radius:6px;background:var(--accent-dim);font-size:12px;flex-shrink:0;");
                __builder.OpenElement(4, "div");
                __builder.AddAttribute(5, "style", "flex:1;min-width:0;");
                __builder.OpenElement(6, "div");
                __builder.AddAttribute(7, "style", "font-weight:600;color:var(--text-primary);");
                // Item1 is the Headline and Item2 the Body of the tuple chosen by DetermineUpsell.
                __builder.AddContent(8, _currentUpsell.Value.Item1);
                __builder.CloseElement();
                __builder.AddMarkupContent(9, "\n            ");
                __builder.OpenElement(ManyStaleFilesThreshold, "div");
                __builder.AddAttribute(11, "style", "color:var(--text-secondary);margin-top:2px;");
                __builder.AddContent(12, _currentUpsell.Value.Item2);
                __builder.CloseElement();
                __builder.AddMarkupContent(13, "\n            ");
                __builder.OpenElement(14, "button");
                __builder.AddAttribute(15, "type", "button");
                __builder.AddAttribute(16, "class", "cq-upsell-learn-more");
                __builder.AddAttribute(17, "aria-label", "About Content Quality — coming soon");
                __builder.AddAttribute(18, "style", "padding:0;margin-top:4px;background:none;border:none;color:var(--accent, var(--text-primary));text-decoration:underline;cursor:pointer;font-size:12px;");
                __builder.AddAttribute(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LearnMore));
                __builder.AddMarkupContent(20, "\n                About Content Quality\n            ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(21, "\n        ");
                __builder.OpenComponent<FenneRia.Components.Common.Button>(22);
                __builder.AddComponentParameter(23, "Variant", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(FenneRia.Components.Common.Button.ButtonVariant.Secondary));
                __builder.AddComponentParameter(24, "Size", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(FenneRia.Components.Common.Button.ButtonSize.Default));
                __builder.AddComponentParameter(25, "Title", (object?)"Dismiss");
                __builder.AddComponentParameter(26, "AriaLabel", (object?)"Dismiss Content Quality suggestion");
                __builder.AddComponentParameter(27, "OnClick", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Dismiss)));
                __builder.AddAttribute(28, "Icon", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddMarkupContent(29, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\" width=\"14\" height=\"14\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
                }
                ));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
#pragma warning restore ORG001
    }
    [Parameter]
    public SearchResultSet? Result { get; set; }

    [Parameter]
    public int Generation { get; set; }

    [Parameter]
    public bool Loading { get; set; }

    protected override void OnParametersSet()
    {
        // Recompute the upsell only when the result set changes, not on every host render (#1093). Keying on
        // (Generation, Loading) skips the per-item scans below on ordinary host renders; the first parameter
        // set always computes.
        var recompute = !_recomputeGateInitialized
            || Generation != _lastGeneration
            || Loading != _lastLoading;
        // The gate is updated before the Loading return, so when Loading later goes from true to
        // false the flip itself forces a recompute.
        _recomputeGateInitialized = true;
        _lastGeneration = Generation;
        _lastLoading = Loading;

        // Clearing the card here means a reload never leaves the previous result set's suggestion
        // showing.
        if (Loading)
        {
            _currentUpsell = null;
            return;
        }
        if (!recompute)
        {
            return;
        }
        // Example: the user dismisses at Generation 4, a reload sets Loading true and then false
        // with Generation still 4, so the recompute runs but yields null. Generation 5 brings
        // DetermineUpsell back.
        _currentUpsell = _dismissedForGeneration == Generation ? null : DetermineUpsell();
    }

    private (string Headline, string Body)? DetermineUpsell()
    {
        // A null or empty result set produces no suggestion.
        if (Result == null || Result.Items.Count == 0) return null;

        var items = Result.Items;
        var hasDuplicateCandidates = items.Any(i => i.IsDuplicateCandidate);
        // The staleness window comes from settings and defaults to 730 days when unset.
        var staleThresholdDays = Settings.GetInt("staleThresholdDays", 730);
        var staleCutoffOffset = DateTimeOffset.UtcNow.AddDays(-staleThresholdDays);
        // Items without a ModifiedAt value are never counted as stale.
        var staleCount = items.Count(i => i.ModifiedAt.HasValue && i.ModifiedAt.Value < staleCutoffOffset);
        // Strictly greater than the threshold, so 10 stale items do not trigger the card and 11
        // do.
        var hasManyStaleFiles = staleCount > ManyStaleFilesThreshold;

        // Only the stem is matched: "Untitled1.docx" is tested as "Untitled1" and "report (1).pdf"
        // as "report (1)", and both match.
        var poorlyNamedCount = items.Count(i => !i.IsFolder && PoorlyNamedPattern.IsMatch(Path.GetFileNameWithoutExtension(i.Name)));
        // Needs at least 6 generically named files, because the threshold of 5 must be exceeded.
        var hasManyPoorlyNamed = poorlyNamedCount > ManyPoorlyNamedFilesThreshold;

        var queryText = Result.Criteria.QueryText;
        // This is a case-insensitive substring test, so "hr" also matches inside longer query
        // words such as "chrome".
        var hasPolicyTerms = !string.IsNullOrWhiteSpace(queryText) &&
            PolicyTermKeywords.Any(term => queryText.Contains(term, StringComparison.OrdinalIgnoreCase));
        // Any single stale file is enough here, unlike the stale-count threshold used on its own.
        var shouldShowPolicyHeuristic = hasPolicyTerms && (hasDuplicateCandidates || staleCount > 0);

        // Pick the strongest signal. Duplicates are the original hook. Condition bodies deliberately avoid
        // checker-specific preview language; this is a lead-in, not a feature pitch.
        if (hasDuplicateCandidates)
        {
            return ("Possible duplicate candidates found.", "FenneRia Content Quality can compare duplicate groups and help teams decide which copies to keep.");
        }
        if (hasManyStaleFiles)
        {
            return ("Many older files found in this search.", "FenneRia Content Quality can flag stale content and assess whether it's ready to use with AI.");
        }
        if (hasManyPoorlyNamed)
        {
            return ("Several generically named files found.", "FenneRia Content Quality can identify naming issues.");
        }
        // Duplicates and heavy staleness return earlier, so this branch is reached only with no
        // duplicate candidates, 1 to 10 stale files and at most 5 generic names.
        if (shouldShowPolicyHeuristic)
        {
            return ("Working with policy or reference documents?", "FenneRia Content Quality can help you identify the current, authoritative version.");
        }

        return null;
    }

    /// <summary>
    /// Hides the card at once and remembers the generation, so OnParametersSet keeps it hidden for
    /// this result set.
    /// </summary>
    private void Dismiss()
    {
        _dismissedForGeneration = Generation;
        _currentUpsell = null;
    }

    /// <summary>
    /// Shows an informational toast and navigates nowhere.
    /// </summary>
    private Task LearnMore()
    {
        // Until the Content Quality page exists, Learn more shows a "coming soon" toast (no dead navigation).
        Toasts.Info("FenneRia Content Quality is coming soon.");
        return Task.CompletedTask;
    }

    [Inject]
    private ToastService Toasts { get; set; } = null!;

    [Inject]
    private ISettingsService Settings { get; set; } = null!;

    // Keywords that suggest policy/HR/legal documents — highlighted when combined with
    // hasDuplicateCandidates or stale files to suggest Content Quality can help identify the current version.
    private static readonly string[] PolicyTermKeywords =
        ["policy", "hr", "human resources", "legal", "compliance", "confidential", "contract"];

    // Default file name patterns that suggest poor naming: Untitled1, New document, Copy of, document1
    // Also matches Windows download duplicate pattern "(1)"
    // Matched against the file name's stem (see DetermineUpsell); folders are skipped.
    private static readonly Regex PoorlyNamedPattern = new(
        @"^(untitled|new |copy of|document\d*|scan\d*|img[_-]?\d+|dsc\d+)|\(\d+\)$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
