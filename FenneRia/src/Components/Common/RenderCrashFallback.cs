using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;
using FenneRia.State;

namespace FenneRia.Components.Common;

/// <summary>
/// Friendly fallback shown when a component inside the route view throws: a user-facing message, a focused
/// "Try to continue" action, and a one-click path to the sanitized feedback flow. The exception
/// itself is never logged or sent from here.
/// </summary>
public class RenderCrashFallback : ComponentBase
{
    /// <summary>
    /// Not read anywhere in this component; the fallback shows the same fixed text whatever was
    /// thrown.
    /// </summary>
    [Parameter] public Exception? Exception { get; set; }

    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private FeedbackUiState Feedback { get; set; } = default!;

    /// <summary>
    /// Invoked when the user picks "Try to continue". Typically handled by the host to clear its error
    /// boundary and remount the failed view.
    /// </summary>
    [Parameter] public EventCallback OnRecover { get; set; }

    /// <summary>
    /// Filled by the reference capture during render, so it stays null until after the first render
    /// completes.
    /// </summary>
    private Button? _continueButton;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "role", "alert");
        builder.AddAttribute(2, "aria-live", "assertive");
        builder.AddAttribute(3, "style", "display:flex;flex-direction:column;align-items:center;justify-content:center;gap:var(--sp-3);\r\n            height:100%;padding:var(--sp-6, 32px);text-align:center;color:var(--text-secondary);");
        builder.AddMarkupContent(4, "<h2 style=\"margin:0;color:var(--text-primary);font-size:16px;font-weight:600;\">\r\n        This screen ran into an unexpected error\r\n    </h2>\r\n    ");
        builder.AddMarkupContent(5, "<p style=\"margin:0;max-width:32rem;\">\r\n        The app recovered and everything else is still running. You can try to continue where you left off, or\r\n        send a sanitized report to help us fix it. No file contents, paths, tenant data, or authentication\r\n        tokens are included.\r\n    </p>\r\n    ");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "style", "display:flex;gap:var(--sp-2);margin-top:var(--sp-2);");

        builder.OpenComponent<Button>(8);
        builder.AddComponentParameter(9, "Variant", Button.ButtonVariant.Primary);
        builder.AddComponentParameter(10, "Size", Button.ButtonSize.Large);
        builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TryContinueAsync));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(13, "\r\n            Try to continue\r\n        ")));
        // The capture is what lets OnAfterRenderAsync move focus onto this button; without it
        // focus stays wherever it was when the crash happened.
        builder.AddComponentReferenceCapture(14, value => _continueButton = (Button)value);
        builder.CloseComponent();

        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenComponent<Button>(16);
        builder.AddComponentParameter(17, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(18, "Size", Button.ButtonSize.Large);
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReportProblem));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content =>
            content.AddMarkupContent(21, "\r\n            Report this problem\r\n        ")));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Keep keyboard focus inside the alert once it mounts so the recovery path is reachable
        // without a pointer (the fallback renders in place of whatever the user was working on).
        if (!firstRender) return;
        // FocusAsync goes through JS interop, which can throw if the element is gone or the
        // interop channel is not ready.
        try { if (_continueButton is not null) await _continueButton.FocusAsync(); }
        catch { /* focus is best-effort; never let it mask the recovery UI */ }
    }

    private async Task TryContinueAsync()
    {
        // When the host supplies no handler, InvokeAsync on an empty EventCallback completes and
        // nothing happens.
        await OnRecover.InvokeAsync();
    }

    private void ReportProblem()
    {
        // The draft carries only fixed text and a default consent, never exception details, which
        // keeps this path free of paths or tokens.
        var draft = new FeedbackDraftRequest
        {
            Type = FeedbackReportType.Issue,
            Severity = FeedbackSeverity.High,
            Title = "Application error",
            Description = "The app hit an unexpected error on this screen and recovered. Please describe what you were doing when it happened.",
            Consent = new FeedbackConsent()
        };
        // TryOpen returning false means another report is already open; the new draft is dropped
        // instead of replacing the user's work.
        if (!Feedback.TryOpen(FeedbackReportType.Issue, draft))
            Toasts.Info("A feedback report is already in progress — finish or discard it first.");
    }
}
