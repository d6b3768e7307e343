/*
 * Shows a confirmation panel for one feedback submission result. The panel is built by hand in a
 * render tree rather than from Razor markup. The host supplies a Result and optional callbacks.
 * BuildRenderTree picks a glyph, heading, optional reference or file path, and message by Outcome,
 * then adds a footer of buttons. Each button appears only when its outcome rule holds and the host
 * has bound the matching callback. Clicks go through small private wrappers to the host's
 * callbacks, and the component keeps no state of its own beyond these parameters.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// Replaces the form with a calm, unambiguous confirmation of what happened to a send — never a
/// bare "Success". Each <see cref="FeedbackSubmitResult.Outcome"/> gets distinct, honest copy:
/// sent, sent-with-caveat, saved locally (with the path), queued, or refused (with the reason).
/// The alternative-path buttons offered depend on the outcome.
/// </summary>
public class FeedbackSubmitResultView : ComponentBase
{
    /// <summary>The outcome to confirm. Null renders nothing.</summary>
    [Parameter]
    public FeedbackSubmitResult? Result { get; set; }

    /// <summary>"Send another report" — start a fresh report. Only surfaced when it still has meaning.</summary>
    [Parameter]
    public EventCallback OnSendAnother { get; set; }

    /// <summary>"Close" — the host dismisses/routes its own way.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Reveal the backup file's containing folder. Only surfaced when a saved path is known.</summary>
    [Parameter]
    public EventCallback OnOpenFolder { get; set; }

    /// <summary>Save the reviewed report locally instead of sending (a refused report's main alternative). Surfaced only for a refusal.</summary>
    [Parameter]
    public EventCallback OnSaveLocally { get; set; }

    /// <summary>Whether "Send another report" makes sense (the report was sent or saved locally).</summary>
    private bool ShowSendAnother => Result is not null
        && Result.Outcome is FeedbackSubmitOutcome.Accepted
            or FeedbackSubmitOutcome.AcceptedWithAttachmentErrors
            or FeedbackSubmitOutcome.SavedLocally;

    /// <summary>
    /// Each message property returns Result.Message whenever it is non-null, whatever the outcome.
    /// The fixed copy shows only when the result carries no message of its own.
    /// </summary>
    private string AcceptedMessage => Result?.Message ?? "We received your report. Thanks for helping us improve.";

    private string AcceptedWithAttachmentErrorsMessage =>
        Result?.Message ?? "Your report was sent and is safe. Some attachments couldn't be uploaded, so they weren't included.";

    private string SavedLocallyMessage =>
        Result?.Message ?? "Your report was saved on this device. You can attach or send it later — nothing was transmitted.";

    private string QueuedMessage =>
        Result?.Message ?? "We couldn't send it right now, so it's queued and will be retried automatically. Nothing was lost.";

    /// <summary>
    /// When there is no Message, the refusal text depends on RefusalReason. For example, a null
    /// Message with ReviewNotConfirmed yields the "hasn't been reviewed yet" sentence.
    /// </summary>
    private string RefusedMessage => Result?.Message ?? RefusalFallback(Result?.RefusalReason);

    /// <summary>
    /// A null reason, or any reason not listed here, falls to the discard arm and gets the generic
    /// save-locally sentence.
    /// </summary>
    private static string RefusalFallback(FeedbackRefusalReason? reason) => reason switch
    {
        FeedbackRefusalReason.HighAssuranceEnforced => "High-assurance mode is on, so reports aren't sent over the network. You can save this report locally instead.",
        FeedbackRefusalReason.NoDestinationConfigured => "There's no feedback destination configured, so it couldn't be sent. You can save it locally instead.",
        FeedbackRefusalReason.ModuleDisabled => "Sending feedback is turned off here. You can save this report locally instead.",
        FeedbackRefusalReason.ReviewNotConfirmed => "This report hasn't been reviewed yet, so it wasn't sent. Review the preview and confirm before sending.",
        _ => "This report couldn't be sent. You can save it locally instead.",
    };

    /// <summary>
    /// Sequence numbers are hard-coded per source position so Blazor's diff can match frames
    /// between renders. Every branch uses its own range, so new frames need new unique constants
    /// rather than computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no result, not even the wrapper or footer is emitted, so the host sees an empty
        // region.
        if (Result is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "afb-result");
        builder.AddAttribute(2, "role", "status");
        // role=status with aria-live=polite lets screen readers announce the confirmation when it
        // appears without interrupting the user.
        builder.AddAttribute(3, "aria-live", "polite");

        // The switch has no default arm, so an Outcome value not listed here renders only the
        // wrapper and the footer buttons.
        switch (Result.Outcome)
        {
            case FeedbackSubmitOutcome.Accepted:
                // AddMarkupContent inserts raw HTML, so only constant strings go through it.
                // Values from the result are added with AddContent, which text-encodes them.
                builder.AddMarkupContent(4, "<span class=\"afb-result-check\" aria-hidden=\"true\">&#10003;</span>\n");
                builder.AddMarkupContent(5, "<h3 class=\"afb-result-title\">Thanks — your report was sent</h3>");
                // The reference line is skipped when RemoteReportId is null, empty or whitespace.
                if (!string.IsNullOrWhiteSpace(Result.RemoteReportId))
                {
                    builder.OpenElement(6, "p");
                    builder.AddAttribute(7, "class", "afb-result-ref");
                    builder.AddContent(8, "Reference: ");
                    builder.AddContent(9, Result.RemoteReportId);
                    builder.CloseElement();
                }
                builder.OpenElement(10, "p");
                builder.AddAttribute(11, "class", "afb-message");
                builder.AddContent(12, AcceptedMessage);
                builder.CloseElement();
                break;

            case FeedbackSubmitOutcome.AcceptedWithAttachmentErrors:
                // This case uses the same layout as Accepted but with a warning glyph and its own
                // sequence range, 13 to 21.
                builder.AddMarkupContent(13, "<span class=\"afb-result-check\" aria-hidden=\"true\">&#9888;</span>\n");
                builder.AddMarkupContent(14, "<h3 class=\"afb-result-title\">Your report was sent — some attachments weren't included</h3>");
                if (!string.IsNullOrWhiteSpace(Result.RemoteReportId))
                {
                    builder.OpenElement(15, "p");
                    builder.AddAttribute(16, "class", "afb-result-ref");
                    builder.AddContent(17, "Reference: ");
                    builder.AddContent(18, Result.RemoteReportId);
                    builder.CloseElement();
                }
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "afb-message");
                builder.AddContent(21, AcceptedWithAttachmentErrorsMessage);
                builder.CloseElement();
                break;

            case FeedbackSubmitOutcome.SavedLocally:
                builder.AddMarkupContent(22, "<span class=\"afb-result-check\" aria-hidden=\"true\">&#128190;</span>\n");
                builder.AddMarkupContent(23, "<h3 class=\"afb-result-title\">Saved on this device</h3>");
                // The same non-blank test on SavedFilePath also gates the "Open containing folder"
                // button below, so the button never appears without a visible path.
                if (!string.IsNullOrWhiteSpace(Result.SavedFilePath))
                {
                    builder.OpenElement(24, "p");
                    builder.AddAttribute(25, "class", "afb-result-ref");
                    builder.AddContent(26, Result.SavedFilePath);
                    builder.CloseElement();
                }
                builder.OpenElement(27, "p");
                builder.AddAttribute(28, "class", "afb-message");
                builder.AddContent(29, SavedLocallyMessage);
                builder.CloseElement();
                break;

            // A queued report has no remote id or saved path yet, so only the heading and message
            // are shown.
            case FeedbackSubmitOutcome.Queued:
                builder.AddMarkupContent(30, "<span class=\"afb-result-check\" aria-hidden=\"true\">&#8635;</span>\n");
                builder.AddMarkupContent(31, "<h3 class=\"afb-result-title\">Queued to send later</h3>\n");
                builder.OpenElement(32, "p");
                builder.AddAttribute(33, "class", "afb-message");
                builder.AddContent(34, QueuedMessage);
                builder.CloseElement();
                break;

            case FeedbackSubmitOutcome.Refused:
                builder.AddMarkupContent(35, "<h3 class=\"afb-result-title\">This report wasn't sent</h3>\n");
                builder.OpenElement(36, "p");
                // Only the refusal message carries the error class and role=alert. It is also the
                // only outcome without a leading glyph.
                builder.AddAttribute(37, "class", "afb-message afb-message--error");
                builder.AddAttribute(38, "role", "alert");
                builder.AddContent(39, RefusedMessage);
                builder.CloseElement();
                break;
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "afb-footer");

        // HasDelegate is false when the parent did not bind OnSaveLocally, so the main alternative
        // for a refusal is hidden instead of showing a button that does nothing.
        if (Result.Outcome == FeedbackSubmitOutcome.Refused && OnSaveLocally.HasDelegate)
        {
            builder.OpenElement(42, "button");
            builder.AddAttribute(43, "type", "button");
            builder.AddAttribute(44, "class", "afb-btn afb-btn--primary");
            // The click's MouseEventArgs is dropped because SaveLocallyAsync takes no arguments.
            // Passing this as receiver makes the component re-render after the handler finishes.
            builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveLocallyAsync));
            builder.AddContent(46, "Save locally instead");
            builder.CloseElement();
        }

        // All three conditions must hold: a local save, a bound host callback, and a non-blank
        // path.
        if (Result.Outcome == FeedbackSubmitOutcome.SavedLocally
            && OnOpenFolder.HasDelegate
            && !string.IsNullOrWhiteSpace(Result.SavedFilePath))
        {
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFolderAsync));
            builder.AddContent(51, "Open containing folder");
            builder.CloseElement();
        }

        // ShowSendAnother is true only for Accepted, AcceptedWithAttachmentErrors and
        // SavedLocally. A queued or refused report still needs attention, so no fresh report is
        // offered.
        if (ShowSendAnother && OnSendAnother.HasDelegate)
        {
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "type", "button");
            builder.AddAttribute(54, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendAnotherAsync));
            builder.AddContent(56, "Send another report");
            builder.CloseElement();
        }

        // Close is offered for every rendered outcome whenever the host binds it.
        if (OnClose.HasDelegate)
        {
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "type", "button");
            builder.AddAttribute(59, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
            builder.AddContent(61, "Close");
            builder.CloseElement();
        }

        // The first CloseElement ends the footer div opened at sequence 40, and the second ends
        // the afb-result wrapper. Removing either leaves the tree unbalanced.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each wrapper just forwards to the host's EventCallback. The host then decides what a fresh
    /// report, closing, opening a folder or saving locally actually does.
    /// </summary>
    private async Task SendAnotherAsync() => await OnSendAnother.InvokeAsync();

    private async Task CloseAsync() => await OnClose.InvokeAsync();

    private async Task OpenFolderAsync() => await OnOpenFolder.InvokeAsync();

    /// <summary>
    /// Save locally is only reachable from the refusal footer. This component does not update
    /// Result itself, so the host must pass a new result to show the outcome of the save.
    /// </summary>
    private async Task SaveLocallyAsync() => await OnSaveLocally.InvokeAsync();
}
