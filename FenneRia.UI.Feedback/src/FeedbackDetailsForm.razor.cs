/*
 * Builds the feedback form's text fields directly into the Blazor render tree and passes each edit
 * back to the host through paired value and ...Changed parameters. Host flags decide which
 * optional blocks are emitted and when required-field errors appear. Element ids are created once
 * per instance and tie labels, inputs and error messages together. The static completeness check
 * applies the same whitespace rule the form uses to mark fields invalid, so the host can gate
 * Submit on it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// User-answered fields for a feedback report, shared by the bug and suggestion
/// reports. Reproduction steps and the contact email render only for the bug report —
/// a suggestion does not need them.
///
/// Validation: a required field shows its error only once <see cref="ShowValidationErrors"/>
/// is set (after a Submit attempt), never as the user types. Each invalid field is marked
/// with aria-invalid, and once the error shows it points at the failing message through
/// <c>aria-describedby</c>; the message is rendered with role="alert".
/// </summary>
public class FeedbackDetailsForm : ComponentBase
{
    /// <summary>
    /// Emitted only as the inputs' maxlength attributes, which limit what the browser lets the user
    /// type; nothing in this class checks the length of bound values.
    /// </summary>
    public const int MaxTitleLength = 200;
    public const int MaxDescriptionLength = 10_000;

    [Parameter] public string? Title { get; set; }
    [Parameter] public EventCallback<string?> TitleChanged { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public EventCallback<string?> DescriptionChanged { get; set; }
    [Parameter] public string? ReproSteps { get; set; }
    [Parameter] public EventCallback<string?> ReproStepsChanged { get; set; }
    [Parameter] public string? ExpectedBehavior { get; set; }
    [Parameter] public EventCallback<string?> ExpectedBehaviorChanged { get; set; }
    [Parameter] public string? ActualBehavior { get; set; }
    [Parameter] public EventCallback<string?> ActualBehaviorChanged { get; set; }
    [Parameter] public string? ContactEmail { get; set; }
    [Parameter] public EventCallback<string?> ContactEmailChanged { get; set; }

    /// <summary>
    /// When true, renders the reproduction-steps / expected / actual fields. Bug report
    /// only; defaults true to preserve the form's original (bug) behaviour.
    /// </summary>
    [Parameter] public bool ShowReproFields { get; set; } = true;

    /// <summary>When true, renders the optional contact email field. Bug report only.</summary>
    [Parameter] public bool ShowContactEmail { get; set; }

    /// <summary>
    /// When true, required fields that are still invalid show their error. The host sets
    /// this once the user has attempted to submit so validation never nags mid-typing.
    /// </summary>
    [Parameter] public bool ShowValidationErrors { get; set; }

    /// <summary>
    /// A fresh GUID per component instance keeps ids unique when more than one form is on the page.
    /// Being readonly fields, they are set once at construction, so label "for" and
    /// aria-describedby links stay stable across re-renders.
    /// </summary>
    private readonly string _titleId = $"afb-title-{Guid.NewGuid():N}";
    private readonly string _descriptionId = $"afb-desc-{Guid.NewGuid():N}";
    private readonly string _reproId = $"afb-repro-{Guid.NewGuid():N}";
    private readonly string _expectedId = $"afb-expected-{Guid.NewGuid():N}";
    private readonly string _actualId = $"afb-actual-{Guid.NewGuid():N}";
    private readonly string _emailId = $"afb-suggest-email-{Guid.NewGuid():N}";
    private readonly string _titleErrorId = $"afb-title-err-{Guid.NewGuid():N}";
    private readonly string _descriptionErrorId = $"afb-desc-err-{Guid.NewGuid():N}";

    /// <summary>
    /// The Title and Description are the only fields the backend requires (title + body).
    /// They are treated as required here, and the Submit button is gated on them.
    /// </summary>
    public static bool RequiredFieldsComplete(string? title, string? description) =>
        !string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(description);

    /// <summary>
    /// Drives the invalid CSS class and aria-invalid on every render, independent of
    /// ShowValidationErrors; only the visible message and the aria-describedby link wait for that
    /// flag.
    /// </summary>
    private bool TitleInvalid => string.IsNullOrWhiteSpace(Title);
    private bool DescriptionInvalid => string.IsNullOrWhiteSpace(Description);

    private bool _showTitleError => ShowValidationErrors && TitleInvalid;
    private bool _showDescriptionError => ShowValidationErrors && DescriptionInvalid;

    /// <summary>
    /// Sequence numbers are fixed literals, unique and increasing through the method, and Blazor's
    /// diff matches elements by them. Blocks inside the if statements keep their numbers whether or
    /// not they render. Renumbering must keep them hard-coded and ordered, and must not compute
    /// them at runtime.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Title (required)
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "afb-field");
        AddLabel(builder, 2, _titleId, "Title");
        builder.AddMarkupContent(3, "\r\n    ");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "id", _titleId);
        // When the field is valid, concatenating null gives "afb-input " with a trailing space,
        // which the browser ignores in a class list.
        builder.AddAttribute(6, "class", "afb-input " + (TitleInvalid ? "afb-input--invalid" : null));
        builder.AddAttribute(7, "type", "text");
        builder.AddAttribute(8, "maxlength", MaxTitleLength);
        builder.AddAttribute(9, "placeholder", "A short summary");
        // The value flows in one way; oninput below carries changes back on every keystroke
        // instead of on blur.
        builder.AddAttribute(10, "value", Title);
        builder.AddAttribute(11, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnTitleInput));
        builder.AddAttribute(12, "aria-required", "true");
        // bool.ToString() yields "True"/"False", so it is lowered to the "true"/"false" tokens
        // ARIA expects.
        builder.AddAttribute(13, "aria-invalid", TitleInvalid.ToString().ToLowerInvariant());
        // A null attribute value makes Blazor omit aria-describedby entirely, rather than point it
        // at an error span that is not rendered.
        builder.AddAttribute(14, "aria-describedby", _showTitleError ? _titleErrorId : null);
        builder.CloseElement();
        if (_showTitleError)
        {
            // The single sequence 15 covers the whole error span, because AddError wraps its
            // contents in a region.
            AddError(builder, 15, _titleErrorId, "A title is required.");
        }
        builder.CloseElement();

        // Literal whitespace between the field divs, kept so the rendered spacing matches what
        // markup would produce.
        builder.AddMarkupContent(16, "\r\n\r\n");

        // Description (required)
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "afb-field");
        AddLabel(builder, 19, _descriptionId, "Tell us what happened");
        builder.AddMarkupContent(20, "\r\n    ");
        builder.OpenElement(21, "textarea");
        builder.AddAttribute(22, "id", _descriptionId);
        builder.AddAttribute(23, "class", "afb-input " + (DescriptionInvalid ? "afb-input--invalid" : null));
        builder.AddAttribute(24, "rows", "4");
        builder.AddAttribute(25, "maxlength", MaxDescriptionLength);
        builder.AddAttribute(26, "placeholder", "Describe the issue or suggestion");
        builder.AddAttribute(27, "value", Description);
        builder.AddAttribute(28, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnDescriptionInput));
        builder.AddAttribute(29, "aria-required", "true");
        builder.AddAttribute(30, "aria-invalid", DescriptionInvalid.ToString().ToLowerInvariant());
        builder.AddAttribute(31, "aria-describedby", _showDescriptionError ? _descriptionErrorId : null);
        builder.CloseElement();
        if (_showDescriptionError)
        {
            AddError(builder, 32, _descriptionErrorId, "A description is required.");
        }
        builder.CloseElement();

        // Contact email (optional, bug report only)
        if (ShowContactEmail)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "afb-field");
            AddLabel(builder, 35, _emailId, "Your email (optional)");
            builder.AddMarkupContent(36, "\r\n        ");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "id", _emailId);
            builder.AddAttribute(39, "class", "afb-input");
            builder.AddAttribute(40, "type", "email");
            builder.AddAttribute(41, "placeholder", "you@example.com");
            builder.AddAttribute(42, "value", ContactEmail);
            builder.AddAttribute(43, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEmailInput));
            builder.CloseElement();
            builder.AddMarkupContent(44, "\r\n        ");
            // AddMarkupContent inserts this constant string as raw HTML, so the span tags render
            // as elements.
            builder.AddMarkupContent(45, "<span class=\"afb-hint\">Only used to follow up if we need more information. You can send without it.</span>");
            builder.CloseElement();
        }

        // Reproduction details (optional, bug report only)
        if (ShowReproFields)
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "afb-field");
            AddLabel(builder, 48, _reproId, "Steps to reproduce (optional)");
            builder.AddMarkupContent(49, "\r\n        ");
            builder.OpenElement(50, "textarea");
            builder.AddAttribute(51, "id", _reproId);
            builder.AddAttribute(52, "class", "afb-input");
            builder.AddAttribute(53, "rows", "4");
            // The \n escapes become real line breaks in the textarea placeholder, showing a
            // numbered list.
            builder.AddAttribute(54, "placeholder", "1. …\n2. …\n3. …");
            builder.AddAttribute(55, "value", ReproSteps);
            builder.AddAttribute(56, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnReproInput));
            builder.CloseElement();
            builder.AddMarkupContent(57, "\r\n        ");
            builder.AddMarkupContent(58, "<span class=\"afb-hint\">Number each step so we can follow along.</span>");
            builder.CloseElement();

            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "afb-field");
            AddLabel(builder, 61, _expectedId, "What did you expect to happen? (optional)");
            builder.AddMarkupContent(62, "\r\n        ");
            builder.OpenElement(63, "textarea");
            builder.AddAttribute(64, "id", _expectedId);
            builder.AddAttribute(65, "class", "afb-input");
            builder.AddAttribute(66, "rows", "2");
            builder.AddAttribute(67, "value", ExpectedBehavior);
            builder.AddAttribute(68, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnExpectedInput));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "afb-field");
            AddLabel(builder, 71, _actualId, "What actually happened? (optional)");
            builder.AddMarkupContent(72, "\r\n        ");
            builder.OpenElement(73, "textarea");
            builder.AddAttribute(74, "id", _actualId);
            builder.AddAttribute(75, "class", "afb-input");
            builder.AddAttribute(76, "rows", "2");
            builder.AddAttribute(77, "value", ActualBehavior);
            builder.AddAttribute(78, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnActualInput));
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// OpenRegion gives the helper its own sequence space, so its internal 0–3 cannot clash with
    /// the caller's numbers; each call uses exactly one caller sequence.
    /// </summary>
    private static void AddLabel(RenderTreeBuilder builder, int sequence, string forId, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "afb-label");
        builder.AddAttribute(2, "for", forId);
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddError(RenderTreeBuilder builder, int sequence, string id, string message)
    {
        // Same region pattern as AddLabel. The id here must equal the one passed to the input's
        // aria-describedby, or screen readers lose the link to the message.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", id);
        builder.AddAttribute(2, "class", "afb-message afb-message--error");
        // role="alert" makes assistive technology announce the message as soon as it appears,
        // which here is on the render after the host sets ShowValidationErrors.
        builder.AddAttribute(3, "role", "alert");
        builder.AddContent(4, message);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The parameter is written before the callback fires, so the component's own re-render after
    /// the event shows the typed text even if the host does not bind the value back. A null e.Value
    /// leaves Title null, which TitleInvalid treats as missing.
    /// </summary>
    private async Task OnTitleInput(ChangeEventArgs e)
    {
        Title = e.Value?.ToString();
        // With no host handler attached the callback does nothing. With one, the host re-renders
        // and passes Title back down as a parameter.
        await TitleChanged.InvokeAsync(Title);
    }

    /// <summary>
    /// Same write-then-notify order as the title handler, feeding DescriptionInvalid on the next
    /// render.
    /// </summary>
    private async Task OnDescriptionInput(ChangeEventArgs e)
    {
        Description = e.Value?.ToString();
        await DescriptionChanged.InvokeAsync(Description);
    }

    /// <summary>
    /// Repro, expected and actual values are optional, so these handlers only relay text and affect
    /// no validation state.
    /// </summary>
    private async Task OnReproInput(ChangeEventArgs e)
    {
        ReproSteps = e.Value?.ToString();
        await ReproStepsChanged.InvokeAsync(ReproSteps);
    }

    private async Task OnExpectedInput(ChangeEventArgs e)
    {
        ExpectedBehavior = e.Value?.ToString();
        await ExpectedBehaviorChanged.InvokeAsync(ExpectedBehavior);
    }

    private async Task OnActualInput(ChangeEventArgs e)
    {
        ActualBehavior = e.Value?.ToString();
        await ActualBehaviorChanged.InvokeAsync(ActualBehavior);
    }

    /// <summary>
    /// The email is relayed exactly as typed. The type="email" input attribute is the only format
    /// hint, and this class performs no further checks.
    /// </summary>
    private async Task OnEmailInput(ChangeEventArgs e)
    {
        ContactEmail = e.Value?.ToString();
        await ContactEmailChanged.InvokeAsync(ContactEmail);
    }
}
