/*
 * Renders four consent checkboxes (app logs, screenshot, contact email, follow-up) and a
 * contact-email text box, and reports every change to the parent through ConsentChanged and
 * ContactEmailChanged. Each toggle makes a modified copy of Consent with a `with` expression,
 * stores it locally, then invokes the callback. The email box does the same with its raw text on
 * every keystroke. The email box is disabled unless IncludeContactEmail is on. Its shape check
 * sets aria-invalid at once, but the visible error waits for ShowValidationErrors. The static
 * ConsentStepValid lets the parent apply the same rule when deciding whether the step may proceed.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// File-first feedback framework: the privacy/consent controls
/// (include app logs, include a screenshot, include contact email, allow follow-up).
///
/// Pure Blazor, no host-specific references; all state is owned by the parent and
/// passed in via Parameter with EventCallback updates. UI-only — delivery is never
/// this component's job.
/// </summary>
public class FeedbackPrivacyOptions : ComponentBase
{
    // Unique per instance, so the DOM ids referenced via aria-describedby never collide.
    private readonly string _diagnosticsHelpId = $"afb-diag-help-{Guid.NewGuid():N}";
    /// <summary>
    /// Each instance gets fresh ids, so two copies of this component on one page still point their
    /// aria-describedby at their own help text.
    /// </summary>
    private readonly string _screenshotHelpId = $"afb-shot-help-{Guid.NewGuid():N}";
    private readonly string _emailHelpId = $"afb-email-help-{Guid.NewGuid():N}";
    /// <summary>
    /// This id is only referenced while the inline error is shown. Otherwise the email box has no
    /// aria-describedby.
    /// </summary>
    private readonly string _emailErrorId = $"afb-email-err-{Guid.NewGuid():N}";

    /// <summary>
    /// The default instance gives the flag reads and the `with` copies an object to work from when
    /// the parent does not supply one.
    /// </summary>
    [Parameter]
    public FeedbackConsent Consent { get; set; } = new();

    [Parameter]
    public EventCallback<FeedbackConsent> ConsentChanged { get; set; }

    /// <summary>
    /// The optional follow-up contact email — entered only here.
    /// </summary>
    [Parameter]
    public string? ContactEmail { get; set; }

    /// <summary>
    /// This fires with the raw text, which may be null, on each input event, not only when focus
    /// leaves the box.
    /// </summary>
    [Parameter]
    public EventCallback<string?> ContactEmailChanged { get; set; }

    /// <summary>
    /// When true, an invalid email (non-empty, wrong shape) is surfaced as an inline error.
    /// The parent sets it once the user has tried to continue with the step incomplete, so
    /// no error is shown while someone is still typing.
    /// </summary>
    [Parameter]
    public bool ShowValidationErrors { get; set; }

    /// <summary>
    /// <c>true</c> when the consent step is complete: either the email has a valid shape,
    /// or the user gives none (empty email, or <c>IncludeContactEmail</c> off — optional by design).
    /// </summary>
    public static bool ConsentStepValid(FeedbackConsent consent, string? contactEmail) =>
        !consent.IncludeContactEmail || string.IsNullOrWhiteSpace(contactEmail) || IsValidEmail(contactEmail);

    private static bool IsValidEmail(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var at = value.IndexOf('@');
        // A result of at <= 0 covers both a missing '@' (-1) and one in the first position.
        if (at <= 0 || at != value.LastIndexOf('@') || at == value.Length - 1)
        {
            return false;
        }

        var domain = value[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    /// <summary>
    /// A blank email is not invalid, because it is optional. For the same inputs, this is exactly
    /// the negation of ConsentStepValid.
    /// </summary>
    private bool EmailInvalid => Consent.IncludeContactEmail && !string.IsNullOrWhiteSpace(ContactEmail) && !IsValidEmail(ContactEmail);

    /// <summary>
    /// Gating on ShowValidationErrors keeps the visible error and its describedby link hidden until
    /// the parent asks for them.
    /// </summary>
    private bool _showEmailError => ShowValidationErrors && EmailInvalid;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "afb-consent-list");

        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "class", "afb-consent-row");
        __builder.OpenElement(4, "input");
        __builder.AddAttribute(5, "type", "checkbox");
        __builder.AddAttribute(6, "checked", Consent.IncludeDiagnostics);
        __builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleDiagnosticsAsync));
        __builder.AddAttribute(8, "aria-describedby", _diagnosticsHelpId);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n        ");
        __builder.OpenElement(10, "span");
        __builder.AddAttribute(11, "class", "afb-consent-text");
        __builder.AddMarkupContent(12, "<span class=\"afb-consent-title\">Include app logs (recommended)</span>\r\n            ");
        __builder.OpenElement(13, "span");
        __builder.AddAttribute(14, "id", _diagnosticsHelpId);
        __builder.AddAttribute(15, "class", "afb-consent-help");
        __builder.AddMarkupContent(16, "\r\n                Adds a sanitized diagnostic bundle — recent job history and system information\r\n                (OS, app version). No file names, paths, URLs, or tenant data.\r\n            ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "\r\n\r\n    ");

        __builder.OpenElement(18, "label");
        __builder.AddAttribute(19, "class", "afb-consent-row");
        __builder.OpenElement(20, "input");
        __builder.AddAttribute(21, "type", "checkbox");
        __builder.AddAttribute(22, "checked", Consent.IncludeScreenshot);
        __builder.AddAttribute(23, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleScreenshotAsync));
        __builder.AddAttribute(24, "aria-describedby", _screenshotHelpId);
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n        ");
        __builder.OpenElement(26, "span");
        __builder.AddAttribute(27, "class", "afb-consent-text");
        __builder.AddMarkupContent(28, "<span class=\"afb-consent-title\">Include screenshot</span>\r\n            ");
        __builder.OpenElement(29, "span");
        __builder.AddAttribute(30, "id", _screenshotHelpId);
        __builder.AddAttribute(31, "class", "afb-consent-help");
        __builder.AddMarkupContent(32, "\r\n                Visual context you can review before sending. Off unless you choose it.\r\n            ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(33, "\r\n\r\n    ");

        __builder.OpenElement(34, "label");
        __builder.AddAttribute(35, "class", "afb-consent-row");
        __builder.OpenElement(36, "input");
        __builder.AddAttribute(37, "type", "checkbox");
        __builder.AddAttribute(38, "checked", Consent.IncludeContactEmail);
        __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleContactEmailAsync));
        __builder.AddAttribute(40, "aria-describedby", _emailHelpId);
        __builder.CloseElement();
        __builder.AddMarkupContent(41, "\r\n        ");
        __builder.OpenElement(42, "span");
        __builder.AddAttribute(43, "class", "afb-consent-text");
        __builder.AddMarkupContent(44, "<span class=\"afb-consent-title\">Include my email (optional)</span>\r\n            ");
        __builder.OpenElement(45, "span");
        __builder.AddAttribute(46, "id", _emailHelpId);
        __builder.AddAttribute(47, "class", "afb-consent-help");
        __builder.AddMarkupContent(48, "\r\n                Only used to follow up if we need more information. You can send without it.\r\n            ");
        __builder.CloseElement();
        __builder.AddMarkupContent(49, "\r\n            ");
        __builder.OpenElement(50, "input");
        __builder.AddAttribute(51, "class", "afb-input");
        __builder.AddAttribute(52, "type", "email");
        __builder.AddAttribute(53, "placeholder", "you@example.com");
        __builder.AddAttribute(54, "value", ContactEmail);
        // Unchecking the email option only disables the box. ContactEmail keeps its text, and
        // ConsentStepValid then ignores it.
        __builder.AddAttribute(55, "disabled", !Consent.IncludeContactEmail);
        __builder.AddAttribute(56, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEmailInput));
        __builder.AddAttribute(57, "aria-label", "Contact email for follow-up");
        // This is evaluated even before ShowValidationErrors is set. Lowercasing turns bool's
        // "True"/"False" into the "true"/"false" tokens that ARIA expects.
        __builder.AddAttribute(58, "aria-invalid", EmailInvalid.ToString().ToLowerInvariant());
        // A null value makes Blazor leave the attribute out, so the box points at the error only
        // while the error span exists.
        __builder.AddAttribute(59, "aria-describedby", _showEmailError ? _emailErrorId : null);
        __builder.CloseElement();
        if (_showEmailError)
        {
            __builder.OpenElement(60, "span");
            __builder.AddAttribute(61, "id", _emailErrorId);
            __builder.AddAttribute(62, "class", "afb-message afb-message--error");
            __builder.AddAttribute(63, "role", "alert");
            __builder.AddMarkupContent(64, "\r\n                    Enter a valid email address, or clear the option.\r\n                ");
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(65, "\r\n\r\n    ");

        __builder.OpenElement(66, "label");
        __builder.AddAttribute(67, "class", "afb-consent-row");
        __builder.OpenElement(68, "input");
        __builder.AddAttribute(69, "type", "checkbox");
        __builder.AddAttribute(70, "checked", Consent.AllowFollowUp);
        // Unlike the other three rows, this checkbox has no aria-describedby. Its help text is
        // static markup with no id.
        __builder.AddAttribute(71, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleFollowUpAsync));
        __builder.CloseElement();
        __builder.AddMarkupContent(72, "\r\n        ");
        __builder.AddMarkupContent(73, "<span class=\"afb-consent-text\"><span class=\"afb-consent-title\">Allow follow-up about this report</span>\r\n            <span class=\"afb-consent-help\">\r\n                We may reach out about this specific report. Off unless you choose it.\r\n            </span></span>");
        __builder.CloseElement();

        __builder.CloseElement();
    }

    private Task ToggleDiagnosticsAsync(ChangeEventArgs e) => UpdateConsentAsync(Consent with { IncludeDiagnostics = AsBool(e) });

    private Task ToggleScreenshotAsync(ChangeEventArgs e) => UpdateConsentAsync(Consent with { IncludeScreenshot = AsBool(e) });

    private Task ToggleFollowUpAsync(ChangeEventArgs e) => UpdateConsentAsync(Consent with { AllowFollowUp = AsBool(e) });

    private Task ToggleContactEmailAsync(ChangeEventArgs e) => UpdateConsentAsync(Consent with { IncludeContactEmail = AsBool(e) });

    /// <summary>
    /// The new value is assigned before the callback, so this component's next render shows the
    /// change even if the parent does not pass Consent back. A later parent render with an older
    /// Consent overwrites it.
    /// </summary>
    private async Task UpdateConsentAsync(FeedbackConsent updated)
    {
        Consent = updated;
        await ConsentChanged.InvokeAsync(Consent);
    }

    private async Task OnEmailInput(ChangeEventArgs e)
    {
        // A null event value clears ContactEmail to null rather than an empty string.
        ContactEmail = e.Value?.ToString();
        await ContactEmailChanged.InvokeAsync(ContactEmail);
    }

    /// <summary>
    /// A checkbox change arrives as a bool. Any other value type, or null, counts as unchecked.
    /// </summary>
    private static bool AsBool(ChangeEventArgs e) => e.Value is bool b && b;
}
