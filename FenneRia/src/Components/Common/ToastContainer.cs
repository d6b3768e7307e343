/*
 * Renders the cards currently held by ToastService and runs the auto-dismiss timers for them.
 * Change notifications go to a RenderCoalescer built from InvokeAsync and Update, and Update runs
 * on the renderer. It reconciles the timers against the live toasts and then rerenders. Each
 * auto-dismissing toast owns at most one timer, keyed by its Id and stamped with the Revision that
 * was current when the timer was scheduled. When that revision changes, the old timer is cancelled
 * and a new one starts, so an updated card restarts its countdown. A timer that fires dismisses
 * the card only if its entry is still current, and Dispose cancels and releases every timer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.State;

namespace FenneRia.Components.Common;

/// <summary>
/// Host for the notification cards published by <see cref="ToastService"/>. Auto-dismisses cards that ask for it,
/// offers a clear-all button once several cards are showing, and renders at most two action buttons per card.
/// </summary>
public class ToastContainer : ComponentBase, IDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;

    private bool _disposed;
    private readonly RenderCoalescer _render; // schedules the one InvokeAsync render
    /// <summary>
    /// Each entry owns its CancellationTokenSource. Whoever removes an entry must also dispose its
    /// source, and every removal path here does so.
    /// </summary>
    private readonly Dictionary<Guid, ScheduledDismissal> _scheduled = [];

    /// <summary>
    /// Revision records the toast version the timer was started for, so a timer started for an
    /// older version can be told apart from a current one.
    /// </summary>
    private sealed record ScheduledDismissal(long Revision, CancellationTokenSource TokenSource);

    /// <summary>
    /// This is set in the constructor because a field initializer cannot refer to the instance
    /// methods InvokeAsync and Update.
    /// </summary>
    public ToastContainer() => _render = new RenderCoalescer(InvokeAsync, Update);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-container");
        builder.AddAttribute(2, "aria-live", "polite");
        builder.AddAttribute(3, "aria-atomic", "false");

        var toasts = Toasts.Toasts;
        // The clear-all button appears only when two or more cards are shown; with three toasts it
        // reads "Clear all (3)".
        if (toasts.Count >= 2)
        {
            builder.OpenElement(4, "button");
            builder.AddAttribute(5, "type", "button");
            builder.AddAttribute(6, "class", "toast-clear-all");
            builder.AddAttribute(7, "aria-label", "Dismiss all notifications");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Toasts.DismissAll(); }));
            builder.AddMarkupContent(9, "\r\n            Clear all (");
            builder.AddContent(10, toasts.Count);
            builder.AddMarkupContent(11, ")\r\n        ");
            builder.CloseElement();
        }

        foreach (var toast in toasts)
        {
            // Out-of-range percentages are clamped, so 140 gives width:100% and -5 gives width:0%.
            // With no percentage the bar is full width and carries the indeterminate class
            // instead.
            var fillStyle = toast.ProgressPercent is int percent
                ? $"width:{Math.Clamp(percent, 0, 100)}%;"
                : "width:100%;";

            builder.OpenElement(12, "article");
            builder.AddAttribute(13, "class", "toast toast-card " + IntentClass(toast.Intent));
            builder.AddAttribute(14, "role", RoleFor(toast));
            // Keying by Id lets the renderer keep each card's DOM element when other toasts are
            // inserted or removed around it.
            builder.SetKey(toast.Id);
            builder.AddMarkupContent(15, "<div class=\"toast-accent\" aria-hidden=\"true\"></div>\r\n            ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "toast-icon");
            builder.AddAttribute(18, "aria-hidden", "true");
            builder.OpenComponent<Icons>(19);
            builder.AddComponentParameter(20, "Name", IconFor(toast));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(21, "\r\n\r\n            ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "toast-content");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "toast-header");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "toast-title");
            builder.AddContent(28, toast.Title);
            builder.CloseElement();
            builder.AddMarkupContent(29, "\r\n                    ");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "toast-status");
            builder.AddContent(32, StatusText(toast));
            builder.CloseElement();
            if (toast.IsDismissible)
            {
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "class", "toast-dismiss");
                builder.AddAttribute(36, "aria-label", "Dismiss");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { DismissToast(toast); }));
                builder.AddMarkupContent(38, "×");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(toast.Message))
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "toast-message");
                builder.AddContent(41, toast.Message);
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(toast.Detail))
            {
                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "toast-detail");
                builder.AddContent(44, toast.Detail);
                builder.CloseElement();
            }

            // The progress block appears for JobProgress toasts, and for any toast that has a
            // percentage, a progress label or an ETA label.
            if (ShowProgress(toast))
            {
                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "toast-progress-meta");
                if (!string.IsNullOrWhiteSpace(toast.ProgressLabel))
                {
                    builder.OpenElement(47, "span");
                    builder.AddContent(48, toast.ProgressLabel);
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(toast.EtaLabel))
                {
                    builder.OpenElement(49, "span");
                    builder.AddContent(50, toast.EtaLabel);
                    builder.CloseElement();
                }
                if (toast.ProgressPercent is int shownPercent)
                {
                    builder.OpenElement(51, "span");
                    builder.AddContent(52, shownPercent);
                    builder.AddContent(53, "%");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(54, "\r\n                    ");

                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "toast-progress-track");
                builder.AddAttribute(57, "aria-hidden", "true");
                builder.OpenElement(58, "div");
                builder.AddAttribute(59, "class", "toast-progress-fill " + (toast.ProgressPercent.HasValue ? "" : "indeterminate"));
                builder.AddAttribute(60, "style", fillStyle);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrWhiteSpace(toast.SourceLabel))
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "toast-source");
                builder.AddContent(63, toast.SourceLabel);
                builder.CloseElement();
            }

            if (toast.Actions.Count > 0)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "toast-actions");
                // Only the first two actions are rendered; any further actions on the toast never
                // get a button.
                foreach (var action in toast.Actions.Take(2))
                {
                    builder.OpenElement(66, "button");
                    builder.AddAttribute(67, "type", "button");
                    // An action whose Style is the enum's default value is styled primary; every
                    // other style value is rendered as secondary.
                    builder.AddAttribute(68, "class", "toast-action " + (action.Style == default ? "primary" : "secondary"));
                    builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => InvokeAction(toast, action)));
                    builder.AddContent(70, action.Label);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Toasts.OnChange += OnToastsChanged;
        // Reconciling on mount starts timers for toasts that already existed before this container
        // subscribed.
        ReconcileAutoDismissals();
    }

    private void OnToastsChanged()
    {
        if (_disposed) return;
        _render.Notify();
    }

    private void Update()
    {
        if (_disposed) return;
        // Timers are reconciled before the rerender, so a toast that was replaced or removed loses
        // its stale countdown in the same pass.
        ReconcileAutoDismissals();
        StateHasChanged();
    }

    private void ReconcileAutoDismissals()
    {
        var toasts = Toasts.Toasts;
        // ToDictionary throws if two toasts share an Id.
        var activeById = toasts.ToDictionary(static toast => toast.Id);

        // The loop iterates over a snapshot because CancelScheduled removes entries, and removing
        // from a dictionary while enumerating it would throw.
        foreach (var scheduled in _scheduled.ToArray())
        {
            // For example, a timer scheduled at revision 4 for a toast that is now at revision 5
            // is cancelled here. The loop below then schedules a fresh timer at revision 5 with
            // the full AutoDismissAfter delay.
            if (!activeById.TryGetValue(scheduled.Key, out var toast) ||
                !toast.AutoDismiss ||
                toast.Revision != scheduled.Value.Revision)
            {
                CancelScheduled(scheduled.Key, scheduled.Value);
            }
        }

        foreach (var toast in toasts)
        {
            // Skipping toasts that already have a timer lets an unchanged card keep its running
            // countdown across rerenders instead of restarting on every notification.
            if (!toast.AutoDismiss || _scheduled.ContainsKey(toast.Id)) continue;

            var scheduled = new ScheduledDismissal(toast.Revision, new CancellationTokenSource());
            _scheduled[toast.Id] = scheduled;
            // The expiry task is not awaited. Cancellation is its only exit other than firing, and
            // it reports nothing back to this method.
            _ = ExpireAsync(
                toast.Id,
                toast.Revision,
                toast.AutoDismissAfter,
                scheduled.TokenSource.Token);
        }
    }

    private async Task ExpireAsync(
        Guid id,
        long revision,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancelling the token ends the delay with OperationCanceledException, which the empty
            // catch below absorbs.
            await Task.Delay(delay, cancellationToken);
            await InvokeAsync(() =>
            {
                // This check runs on the renderer, and it is needed because disposal or
                // rescheduling can happen after the delay ends but before this callback runs. The
                // revision comparison stops a stale timer from removing the entry of a newer
                // timer.
                if (_disposed ||
                    !_scheduled.TryGetValue(id, out var scheduled) ||
                    scheduled.Revision != revision)
                {
                    return;
                }

                _scheduled.Remove(id);
                scheduled.TokenSource.Dispose();
                // The revision is passed to TryDismiss as well, and its result is ignored.
                _ = Toasts.TryDismiss(id, revision);
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void CancelScheduled(Guid id, ScheduledDismissal scheduled)
    {
        _scheduled.Remove(id);
        // Cancel has to come before Dispose, because calling Cancel on a disposed source throws
        // ObjectDisposedException. Cancelling also wakes the pending delay.
        scheduled.TokenSource.Cancel();
        scheduled.TokenSource.Dispose();
    }

    private async Task InvokeAction(Toast toast, NotificationAction action)
    {
        // Invoke the handler first so callers can stash per-resource metadata on the action (e.g. the
        // output file path) before the card's navigation or dismissal happens.
        if (action.Handler is not null) await action.Handler();

        // Navigation happens before the optional dismissal, so an action can both route and close
        // its card.
        if (!string.IsNullOrWhiteSpace(action.Route))
            Nav.NavigateTo(action.Route);
        if (action.Kind == NotificationActionKind.Dismiss)
            DismissToast(toast);
    }

    private void DismissToast(Toast toast)
    {
        // Only JobProgress toasts pass true as the second argument to Dismiss.
        var clearedErrors = toast.Type == NotificationType.JobProgress;
        Toasts.Dismiss(toast.Id, clearedErrors);
    }

    private static bool ShowProgress(Toast toast) =>
        toast.Type == NotificationType.JobProgress ||
        toast.ProgressPercent.HasValue ||
        !string.IsNullOrWhiteSpace(toast.ProgressLabel) ||
        !string.IsNullOrWhiteSpace(toast.EtaLabel);

    /// <summary>
    /// The enum name becomes a lowercase CSS class, so Critical yields "critical".
    /// </summary>
    private static string IntentClass(NotificationIntent intent) => intent.ToString().ToLowerInvariant();

    /// <summary>
    /// Critical and Warning cards use role alert, which screen readers announce at once; every
    /// other intent uses status.
    /// </summary>
    private static string RoleFor(Toast toast) => toast.Intent is NotificationIntent.Critical
        or NotificationIntent.Warning
        ? "alert"
        : "status";

    private static string StatusText(Toast toast)
    {
        // An explicit StatusLabel wins over the computed age text.
        if (!string.IsNullOrWhiteSpace(toast.StatusLabel)) return toast.StatusLabel;

        var age = DateTimeOffset.UtcNow - toast.UpdatedAt;
        if (age < TimeSpan.FromMinutes(1)) return "Just now";
        // For example, an age of 25 min 50 s shows "25 min ago" because the cast truncates; an age
        // of 2 h shows the local clock time instead.
        if (age < TimeSpan.FromHours(1)) return $"{(int)age.TotalMinutes} min ago";
        return toast.UpdatedAt.ToLocalTime().ToString("h:mm tt");
    }

    private static string IconFor(Toast toast)
    {
        // An explicit IconName overrides the icon chosen from the intent, and an unlisted intent
        // falls back to "bell".
        if (!string.IsNullOrWhiteSpace(toast.IconName)) return toast.IconName!;
        return toast.Intent switch
        {
            NotificationIntent.Success => "check",
            NotificationIntent.Warning => "alert-triangle",
            NotificationIntent.Critical => "alert-triangle",
            NotificationIntent.Opportunity => "dollar-sign",
            NotificationIntent.Restore => "rotate-ccw",
            NotificationIntent.Progress => "activity",
            NotificationIntent.Info => "info",
            _ => "bell"
        };
    }

    public void Dispose()
    {
        _disposed = true;
        Toasts.OnChange -= OnToastsChanged;
        _render.Dispose();
        // Timers are cancelled from a snapshot before the map is cleared. Any ExpireAsync still
        // waiting then ends through its catch, or returns early because of the disposed flag.
        foreach (var scheduled in _scheduled.Values.ToArray())
        {
            scheduled.TokenSource.Cancel();
            scheduled.TokenSource.Dispose();
        }
        _scheduled.Clear();
    }
}
