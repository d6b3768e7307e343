/*
 * Shows a modal overlay that follows the application's shutdown state. The component reads the
 * current state from the lifecycle service when it initializes, then listens to its change event.
 * While the state equals its default value nothing is rendered. Any other state shows the spinner
 * and status message, and only the Slow state adds the force-quit button. Change notifications are
 * moved onto the renderer with InvokeAsync before the component rerenders. Dispose raises a flag
 * and unsubscribes, so a notification that arrives late is ignored.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Services.Lifecycle;

namespace FenneRia.Components.Common;

/// <summary>
/// Blocking overlay shown while the app shuts down. Normally a spinner with a reassuring message;
/// once shutdown turns slow it also reveals an escape hatch (<see cref="IApplicationLifecycle.RequestForceQuit"/>).
/// </summary>
public class ShutdownOverlay : ComponentBase, IDisposable
{
    [Inject] private IApplicationLifecycle Lifecycle { get; set; } = default!;

    private bool _disposed;
    private ApplicationShutdownState _shutdownState;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Emitting no markup here means the overlay stays absent until the lifecycle reports some
        // non-default state.
        if (_shutdownState == default) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "shutdown-overlay");
        builder.AddAttribute(2, "role", "alertdialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "shutdown-title");

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "shutdown-panel");
        builder.AddMarkupContent(7, "<div class=\"shutdown-spinner\" aria-hidden=\"true\"></div>\r\n            ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "shutdown-copy");
        builder.AddMarkupContent(10, "<h2 id=\"shutdown-title\">FenneRia is shutting down</h2>\r\n                ");
        builder.OpenElement(11, "p");
        builder.AddContent(12, StatusText);
        builder.CloseElement();
        builder.CloseElement();

        // Only the Slow state reveals the danger button; every other non-default state shows just
        // the spinner and the status text.
        if (_shutdownState == ApplicationShutdownState.Slow)
        {
            builder.OpenComponent<Button>(13);
            builder.AddComponentParameter(14, "Variant", Button.ButtonVariant.Danger);
            builder.AddComponentParameter(15, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(16, "style", "grid-column:2;justify-self:start;");
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ForceQuit));
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
                content.AddMarkupContent(19, "\r\n                    Force quit\r\n                ")));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // The current state is copied before subscribing, so an overlay mounted after shutdown has
        // begun still renders straight away.
        _shutdownState = Lifecycle.ShutdownState;
        Lifecycle.ShutdownStateChanged += OnShutdownStateChanged;
    }

    private void OnShutdownStateChanged(ApplicationShutdownState state)
    {
        if (_disposed) return; // teardown unsubscribe may race a late notification
        // The event may be raised off the renderer's context, so the state update and rerender are
        // queued through InvokeAsync; the returned task is discarded and the caller does not wait
        // for the render.
        _ = InvokeAsync(() =>
        {
            _shutdownState = state;
            StateHasChanged();
        });
    }

    /// <summary>
    /// The wording follows the same Slow check as the button, so the message and the escape hatch
    /// always change together.
    /// </summary>
    private string StatusText => _shutdownState == ApplicationShutdownState.Slow
        ? "Shutdown is taking longer than expected."
        : "Finishing background work and closing local services.";

    private void ForceQuit() => Lifecycle.RequestForceQuit();

    public void Dispose()
    {
        _disposed = true;
        Lifecycle.ShutdownStateChanged -= OnShutdownStateChanged;
    }
}
