namespace FenneRia.State;

using Microsoft.AspNetCore.Components;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;

/// <summary>
/// Owns showing/hiding the feedback wizard overlay and carrying an optional one-time prefill, so the two entry
/// points (the sidebar button and the open-on-launch check) trigger one shared instance in MainLayout instead of each
/// creating their own state store (a second store would split OnChange subscribers).
/// </summary>
public sealed class FeedbackUiState
{
    public const string ReportInProgressNotice = "A feedback report is already in progress — finish or discard it first.";

    public bool IsOpen { get; private set; }
    public FeedbackReportType? ReportType { get; private set; }
    public FeedbackDraftRequest? Prefill { get; private set; }
    public ElementReference? ReturnFocus { get; private set; }

    public event Action? OnChange;

    /// <summary>
    /// Opens the wizard for the requested report type with the given prefill. Does nothing if already open — the
    /// modal is open/closed-as-one, so a second concurrent entry can't layer. Returns whether it opened.
    /// </summary>
    public bool TryOpen(FeedbackReportType type, FeedbackDraftRequest? prefill = null, ElementReference? returnFocus = null)
    {
        // The type check runs before the IsOpen check, so mismatched arguments throw even while
        // the wizard is already open.
        if (prefill is not null && prefill.Type != type)
        {
            throw new ArgumentException(
                $"Prefill Type '{prefill.Type}' disagrees with requested type '{type}' — the prefill's " +
                "Type drives the wizard composition; pass matching values.",
                nameof(prefill));
        }

        // A second open returns false and keeps the first caller's type, prefill and return focus.
        if (IsOpen)
        {
            return false;
        }

        ReportType = type;
        Prefill = prefill;
        ReturnFocus = returnFocus;
        IsOpen = true;
        OnChange?.Invoke();
        return true;
    }

    public void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        // ReturnFocus survives Close. Only ClearReturnFocus resets it, so focus can still be read
        // after the wizard hides.
        IsOpen = false;
        ReportType = null;
        Prefill = null;
        OnChange?.Invoke();
    }

    /// <summary>
    /// This raises no OnChange, unlike Open and Close.
    /// </summary>
    public void ClearReturnFocus() => ReturnFocus = null;
}
