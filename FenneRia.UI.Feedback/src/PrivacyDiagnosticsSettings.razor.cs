/*
 * Renders a privacy and diagnostics panel in one of two modes chosen by FirstLaunch. In
 * first-launch mode it shows consent text and two buttons that only forward to the parent's
 * callbacks, and the settings store is never touched. Otherwise OnInitializedAsync copies five
 * booleans from the injected store into private mirror fields, and BuildRenderTree shows a loading
 * placeholder until that finishes, then any error, the toggle rows and optional link entries. Each
 * checkbox change goes through a per-setting wrapper into ApplyAsync, which updates the mirror
 * first, persists it, and reverts it with an error message if the save throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// The privacy &amp; diagnostics settings surface. It shows either the first-launch consent
/// choice or the telemetry and crash-report opt-in toggles, plus optional feedback/support
/// and data-policy links.
///
/// Toggles write straight through <see cref="IFeedbackSettingsStore"/> and revert on a failed
/// save rather than silently diverging from what was persisted.
/// </summary>
public class PrivacyDiagnosticsSettings : ComponentBase
{
    /// <summary>
    /// Created once per instance by the field initializer, so the heading's id and the group's
    /// aria-labelledby stay matched across re-renders and differ between instances; the "N" format
    /// gives 32 hex digits with no hyphens.
    /// </summary>
    private readonly string _cardTitleId = $"afb-privacy-card-{Guid.NewGuid():N}";

    /// <summary>
    /// When true, renders the first-launch consent state instead of the toggles card: a
    /// transparency note, then "Continue without telemetry" and "Allow anonymous diagnostics"
    /// actions. Settings are neither read nor written by this component in that state.
    /// </summary>
    [Parameter] public bool FirstLaunch { get; set; }

    /// <summary>
    /// Fired from the first-launch "Allow anonymous diagnostics" action.
    /// </summary>
    [Parameter] public EventCallback OnAllowDiagnostics { get; set; }

    /// <summary>
    /// Fired from the first-launch "Continue without telemetry" action.
    /// </summary>
    [Parameter] public EventCallback OnContinueWithoutTelemetry { get; set; }

    /// <summary>
    /// Optional product-owned Feedback and Support URL, opened in a new tab when no custom
    /// action is supplied.
    /// </summary>
    [Parameter] public string? FeedbackAndSupportUrl { get; set; }

    /// <summary>
    /// Optional custom action for the Feedback and Support affordance. When supplied, it is
    /// used instead of <c>FeedbackAndSupportUrl</c>.
    /// </summary>
    [Parameter] public EventCallback OnOpenFeedbackAndSupport { get; set; }

    /// <summary>
    /// Optional product-owned Data Policy URL.
    /// </summary>
    [Parameter] public string? DataPolicyUrl { get; set; }

    /// <summary>
    /// Optional custom action for the Data Policy affordance. When supplied, the UI triggers
    /// the callback rather than relying on <c>DataPolicyUrl</c> external navigation.
    /// </summary>
    [Parameter] public EventCallback OnOpenDataPolicy { get; set; }

    /// <summary>
    /// Gates the whole Feedback &amp; Support section: true when at least one of the two URLs or
    /// two callbacks is supplied.
    /// </summary>
    private bool HasSupportLinks =>
        FeedbackAndSupportUrl is not null ||
        OnOpenFeedbackAndSupport.HasDelegate ||
        DataPolicyUrl is not null ||
        OnOpenDataPolicy.HasDelegate;

    /// <summary>
    /// Assigned by the framework before OnInitializedAsync runs; the default! initializer only
    /// quiets the nullable warning.
    /// </summary>
    [Inject] private IFeedbackSettingsStore SettingsStore { get; set; } = default!;

    /// <summary>
    /// Starts true because the first render can happen while OnInitializedAsync is still awaiting
    /// the store, and that render must show the placeholder.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shown as an alert above the toggles when non-null; set by a failed load or a failed save,
    /// and cleared when a toggle actually changes value.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Mirror fields the checkboxes render from; they stay false for any value the store did not
    /// return.
    /// </summary>
    private bool _telemetry;
    private bool _performanceMetrics;
    private bool _featureUsage;
    private bool _crashAsk;
    private bool _crashIncludeSystemInfo;

    /// <summary>
    /// Sequence numbers here are fixed literals so the renderer can diff renders; ToggleRow and
    /// LinkEntry restart at 0 because each fragment they return is its own region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (FirstLaunch)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "mimetix-feedback-scope afb-consent-list");
            builder.AddAttribute(2, "role", "group");
            builder.AddAttribute(3, "aria-labelledby", _cardTitleId);
            builder.OpenElement(4, "h2");
            builder.AddAttribute(5, "class", "afb-title");
            builder.AddAttribute(6, "id", _cardTitleId);
            builder.AddContent(7, "Help improve Mimetix products");
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n");
            builder.AddMarkupContent(9,
                "<p class=\"afb-message\">You can optionally share anonymous product diagnostics to help improve reliability and performance.</p>\n");
            builder.AddMarkupContent(10,
                "<p class=\"afb-message\">We do not collect file contents, file names, folder paths, tenant structure, SharePoint URLs, " +
                "authentication tokens, or document metadata as part of telemetry.</p>\n");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "afb-footer");
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "class", "afb-btn afb-btn--secondary");
            // Creating the callback with this as receiver makes the component re-render after the
            // handler finishes; the mouse event arguments are ignored.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueWithoutTelemetryAsync));
            builder.AddMarkupContent(17, "\nContinue without telemetry\n");
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "afb-btn afb-btn--primary");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AllowDiagnosticsAsync));
            builder.AddMarkupContent(23, "\nAllow anonymous diagnostics\n");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Stops here so the settings layout is never emitted in first-launch mode.
            return;
        }

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "mimetix-feedback-scope");
        if (_loading)
        {
            builder.AddMarkupContent(26, "<p class=\"afb-hint\" role=\"status\">Loading privacy &amp; diagnostics settings…</p>");
        }
        else
        {
            // The toggles still render under the error, so after a failed load the user sees the
            // message above whatever values the mirrors hold.
            if (_error is not null)
            {
                builder.OpenElement(27, "p");
                builder.AddAttribute(28, "class", "afb-message afb-message--error");
                builder.AddAttribute(29, "role", "alert");
                builder.AddContent(30, _error);
                builder.CloseElement();
            }

            builder.AddMarkupContent(31, "<h3 class=\"afb-title\">Telemetry</h3>\n");
            builder.AddMarkupContent(32,
                "<p class=\"afb-hint\">Share anonymous product and performance data to help us improve reliability, performance, " +
                "and features. We do not collect file contents, names, paths, tenant data, or tokens.</p>\n");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "afb-consent-list");
            // Each row receives the current mirror value, so after a failed save reverts a mirror,
            // the next render unchecks or rechecks the box to match.
            builder.AddContent(35, ToggleRow("Anonymous usage telemetry", "Helps us understand how features are used.", _telemetry, SetTelemetryAsync));
            builder.AddMarkupContent(36, "\n\n");
            builder.AddContent(37, ToggleRow("Performance metrics", "Helps us improve speed and reliability.", _performanceMetrics, SetPerformanceMetricsAsync));
            builder.AddMarkupContent(38, "\n\n");
            builder.AddContent(39, ToggleRow("Feature usage", "Helps us prioritize what matters.", _featureUsage, SetFeatureUsageAsync));
            builder.CloseElement();

            builder.AddMarkupContent(40, "<h3 class=\"afb-title\">Crash Reports</h3>\n");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "afb-consent-list");
            builder.AddContent(43, ToggleRow("Ask before sending crash reports", "When the app recovers from an error, ask before anything is sent.", _crashAsk, SetCrashAskAsync));
            builder.AddMarkupContent(44, "\n\n");
            builder.AddContent(45, ToggleRow("Include system and app info", "Adds non-identifying OS and app-version details to crash reports.", _crashIncludeSystemInfo, SetCrashIncludeSystemInfoAsync));
            builder.CloseElement();

            if (HasSupportLinks)
            {
                builder.AddMarkupContent(46, "<h3 class=\"afb-title\">Feedback &amp; Support</h3>\n");
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "afb-consent-list");
                // Checked per link so a section with only one of the two links shows only that
                // entry.
                if (OnOpenFeedbackAndSupport.HasDelegate || FeedbackAndSupportUrl is not null)
                {
                    builder.AddContent(49, LinkEntry("Feedback & Support", "Report an issue or suggest an improvement.", FeedbackAndSupportUrl, OnOpenFeedbackAndSupport));
                }
                if (OnOpenDataPolicy.HasDelegate || DataPolicyUrl is not null)
                {
                    builder.AddContent(50, LinkEntry("Data Policy", "Learn more about what we collect and how it is used.", DataPolicyUrl, OnOpenDataPolicy));
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// FirstLaunch is read here only once, so settings are loaded only when it was false at
    /// initialization.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (FirstLaunch)
        {
            // The first-launch state never reads or writes settings here -- just don't sit in
            // the "Loading..." placeholder.
            _loading = false;
            return;
        }

        try
        {
            // The reads run one after another; if one throws, earlier fields keep their loaded
            // values and later ones stay false. For example, if the feature-usage read fails,
            // telemetry and performance hold loaded values while feature usage and both crash
            // settings stay false.
            _telemetry = await SettingsStore.GetTelemetryOptInAsync(CancellationToken.None);
            _performanceMetrics = await SettingsStore.GetPerformanceMetricsOptInAsync(CancellationToken.None);
            _featureUsage = await SettingsStore.GetFeatureUsageOptInAsync(CancellationToken.None);
            _crashAsk = await SettingsStore.GetCrashReportAskAsync(CancellationToken.None);
            _crashIncludeSystemInfo = await SettingsStore.GetCrashIncludeSystemInfoAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // The exception is swallowed and replaced by a fixed message; nothing else is
            // recorded.
            _error = "Couldn't load your saved privacy settings. Showing defaults.";
        }
        finally
        {
            // Runs on both success and failure so the placeholder is always replaced.
            _loading = false;
        }
    }

    /// <summary>
    /// With no delegate bound, InvokeAsync completes without doing anything, so the button is
    /// harmless when the parent does not listen.
    /// </summary>
    private async Task AllowDiagnosticsAsync()
    {
        await OnAllowDiagnostics.InvokeAsync();
    }

    private async Task ContinueWithoutTelemetryAsync()
    {
        await OnContinueWithoutTelemetry.InvokeAsync();
    }

    /// <summary>
    /// Each wrapper binds one mirror field through a setter and getter lambda, so ApplyAsync can
    /// revert any setting; the label is inserted into the save-failure message.
    /// </summary>
    private Task SetTelemetryAsync(bool value) => ApplyAsync(
        value,
        v => _telemetry = v,
        () => _telemetry,
        (v, ct) => SettingsStore.SetTelemetryOptInAsync(v, ct),
        "anonymous usage telemetry");

    private Task SetPerformanceMetricsAsync(bool value) => ApplyAsync(
        value,
        v => _performanceMetrics = v,
        () => _performanceMetrics,
        (v, ct) => SettingsStore.SetPerformanceMetricsOptInAsync(v, ct),
        "performance metrics");

    private Task SetFeatureUsageAsync(bool value) => ApplyAsync(
        value,
        v => _featureUsage = v,
        () => _featureUsage,
        (v, ct) => SettingsStore.SetFeatureUsageOptInAsync(v, ct),
        "feature usage");

    private Task SetCrashAskAsync(bool value) => ApplyAsync(
        value,
        v => _crashAsk = v,
        () => _crashAsk,
        (v, ct) => SettingsStore.SetCrashReportAskAsync(v, ct),
        "the crash-report prompt");

    private Task SetCrashIncludeSystemInfoAsync(bool value) => ApplyAsync(
        value,
        v => _crashIncludeSystemInfo = v,
        () => _crashIncludeSystemInfo,
        (v, ct) => SettingsStore.SetCrashIncludeSystemInfoAsync(v, ct),
        "including system and app info");

    /// <summary>
    /// Applies one toggle change optimistically: the mirror holds the new value while the save is
    /// pending and returns to the old one if the save throws.
    /// </summary>
    private async Task ApplyAsync(
        bool newValue,
        Action<bool> setMirror,
        Func<bool> getMirror,
        Func<bool, CancellationToken, ValueTask> persist,
        string settingLabel)
    {
        var previous = getMirror();
        // An unchanged value skips the store write and leaves any existing error in place.
        if (previous == newValue) return;

        // Clears a message from an earlier failure before this attempt so it cannot linger after a
        // later success.
        _error = null;
        // Set before the await so the re-render the framework performs while the save is pending
        // already shows the new state.
        setMirror(newValue);
        try
        {
            // Passing CancellationToken.None means a pending save cannot be cancelled from here.
            await persist(newValue, CancellationToken.None);
        }
        catch (Exception)
        {
            // For example, checking telemetry moves the mirror from false to true; if
            // SetTelemetryOptInAsync throws, the mirror returns to false and the message reads
            // "Couldn't save the change to anonymous usage telemetry. Please try again.", and the
            // re-render after the callback unchecks the box.
            setMirror(previous);
            _error = "Couldn't save the change to " + settingLabel + ". Please try again.";
        }
    }

    /// <summary>
    /// One toggle row: a native checkbox (so keyboard/screen-reader toggling works for
    /// free -- no custom button-emulation needed) labeled with its plain-language title
    /// and transparency sentence.
    /// </summary>
    private RenderFragment ToggleRow(string title, string help, bool value, Func<bool, Task> onChange) => builder =>
    {
        // The id comes from the title's hash, which is stable within one process, so the help
        // span's id and aria-describedby match on every render.
        var helpId = $"afb-toggle-help-{title.GetHashCode():X}";
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "afb-consent-row");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        // A boolean value makes the renderer emit checked when true and omit it when false.
        builder.AddAttribute(4, "checked", value);
        builder.AddAttribute(5, "aria-describedby", helpId);
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this,
            e => onChange(e.Value is bool b && b)));
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "afb-consent-text");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "afb-consent-title");
        builder.AddContent(11, title);
        builder.CloseElement();
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "id", helpId);
        builder.AddAttribute(14, "class", "afb-consent-help");
        builder.AddContent(15, help);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// A bound callback takes precedence over the URL; LinkEntry is called only when one of the two
    /// exists, so the anchor branch receives a non-null URL.
    /// </summary>
    private RenderFragment LinkEntry(string title, string help, string? url, EventCallback onOpen) => builder =>
    {
        var helpId = $"afb-link-help-{title.GetHashCode():X}";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "afb-consent-row");
        if (onOpen.HasDelegate)
        {
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(5, "aria-describedby", helpId);
            // The parent's EventCallback is passed directly, so the click runs in the parent's
            // context.
            builder.AddAttribute(6, "onclick", onOpen);
            builder.AddContent(7, title);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(2, "a");
            builder.AddAttribute(3, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(4, "href", url);
            builder.AddAttribute(5, "target", "_blank");
            // noopener leaves the new tab no reference back to this window, and noreferrer
            // suppresses the Referer header.
            builder.AddAttribute(6, "rel", "noopener noreferrer");
            builder.AddAttribute(7, "aria-describedby", helpId);
            builder.AddContent(8, title);
            builder.CloseElement();
        }
        // This span is the description target named by aria-describedby on the button or anchor
        // above.
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "id", helpId);
        builder.AddAttribute(11, "class", "afb-consent-help");
        builder.AddContent(12, help);
        builder.CloseElement();
        builder.CloseElement();
    };
}
