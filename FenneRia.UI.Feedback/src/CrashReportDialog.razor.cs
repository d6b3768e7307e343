using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// The next-launch crash prompt: shows the sanitized summary of the crash and offers to send it,
/// save it on this device or discard it. The host does the work and closes the dialog; while its
/// handler runs, every button is disabled so one press cannot act twice.
/// </summary>
public class CrashReportDialog : ComponentBase
{
    private readonly string _titleId = $"afb-crash-title-{Guid.NewGuid():N}";
    private readonly string _messageId = $"afb-crash-msg-{Guid.NewGuid():N}";

    /// <summary>The crash to report. Null renders nothing.</summary>
    [Parameter] public CrashSummary? Summary { get; set; }

    [Parameter] public bool IsOpen { get; set; }

    [Parameter] public EventCallback OnSend { get; set; }

    [Parameter] public EventCallback OnSaveLocally { get; set; }

    [Parameter] public EventCallback OnDiscard { get; set; }

    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen || Summary is null)
        {
            return;
        }

        // Sequence numbers are fixed literals rising in source order, as in the other feedback
        // components; the buttons each open their own region.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mimetix-feedback-scope afb-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "afb-dialog");
        builder.AddAttribute(4, "role", "alertdialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", _titleId);
        builder.AddAttribute(7, "aria-describedby", _messageId);

        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "class", "afb-title");
        builder.AddAttribute(10, "id", _titleId);
        builder.AddContent(11, "The app closed unexpectedly last time");
        builder.CloseElement();

        builder.OpenElement(12, "p");
        builder.AddAttribute(13, "class", "afb-message");
        builder.AddAttribute(14, "id", _messageId);
        builder.AddContent(15, "Send a crash report to help us fix it? It holds the sanitized summary below — no file names, paths, URLs, or tenant data.");
        builder.CloseElement();

        builder.OpenElement(16, "dl");
        builder.AddAttribute(17, "class", "afb-crash-summary");
        builder.AddMarkupContent(18, "<dt>Error</dt>");
        builder.OpenElement(19, "dd");
        builder.AddContent(20, Summary.ExceptionType);
        builder.CloseElement();
        builder.AddMarkupContent(21, "<dt>Message</dt>");
        builder.OpenElement(22, "dd");
        builder.AddContent(23, Summary.MessageSanitized);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(Summary.FeatureArea))
        {
            builder.AddMarkupContent(24, "<dt>Area</dt>");
            builder.OpenElement(25, "dd");
            builder.AddContent(26, Summary.FeatureArea);
            builder.CloseElement();
        }
        // An unset time (default) is left out rather than shown as year 1.
        if (Summary.OccurredAtUtc != default)
        {
            builder.AddMarkupContent(27, "<dt>When</dt>");
            builder.OpenElement(28, "dd");
            builder.AddContent(29, Summary.OccurredAtUtc.ToLocalTime().ToString("g"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "afb-footer");
        AddButton(builder, 32, "Discard", "afb-btn afb-btn--secondary", OnDiscard);
        AddButton(builder, 33, "Save locally", "afb-btn afb-btn--secondary", OnSaveLocally);
        AddButton(builder, 34, "Send report", "afb-btn afb-btn--primary", OnSend);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, string cssClass, EventCallback action)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", _busy);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunAsync(action)));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private async Task RunAsync(EventCallback action)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        try
        {
            await action.InvokeAsync();
        }
        finally
        {
            _busy = false;
        }
    }
}
