/*
 * Renders a modal only while IsOpen is true. The modal is a focusable backdrop that wraps a dialog
 * with an optional header, the body and an optional footer. On the render where the modal goes
 * from closed to open, focus moves to the backdrop, so its keydown handler receives Escape and
 * Enter. Escape always calls OnClose, and Enter calls OnEnter unless EnterDisabled is set.
 * Clicking the backdrop calls OnClose unless DismissOnBackdropClick is false, and clicks inside
 * the dialog are kept from reaching the backdrop.
 */
#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Common;

public class ModalShell : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public RenderFragment? FooterContent { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Fires when the user presses Enter while the modal has keyboard focus,
    /// unless EnterDisabled is set. Keeps Enter behavior global for simple modals
    /// without needing per-modal keydown wiring.
    /// </summary>
    [Parameter] public EventCallback OnEnter { get; set; }

    private ElementReference _backdrop;
    /// <summary>
    /// Remembers whether the last render was open, so focus is moved only on the closed-to-open
    /// transition.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Unique per instance and ties aria-labelledby to the header. "modal-title-" is 12 characters,
    /// so keeping 22 leaves the first 10 hex digits of the GUID.
    /// </summary>
    private readonly string AriaLabelledBy = $"modal-title-{Guid.NewGuid():N}".Substring(0, 22);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (IsOpen)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "modal-backdrop");
            __builder.AddAttribute(2, "role", "presentation");
            __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClick));
            __builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
            // A tabindex of -1 lets script focus the backdrop without adding it to the Tab order.
            __builder.AddAttribute(5, "tabindex", "-1");
            __builder.AddElementReferenceCapture(6, value => _backdrop = value);
            __builder.OpenElement(7, "div");
            __builder.AddAttribute(8, "class", "modal");
            __builder.AddAttribute(9, "role", "dialog");
            __builder.AddAttribute(10, "aria-modal", "true");
            __builder.AddAttribute(11, "aria-labelledby", AriaLabelledBy);
            // Without this, any click inside the dialog would bubble to the backdrop and could
            // close the modal.
            __builder.AddEventStopPropagationAttribute(12, "onclick", true);
            __builder.AddAttribute(13, "style", DialogStyle);
            if (!string.IsNullOrEmpty(Title))
            {
                __builder.OpenElement(14, "div");
                __builder.AddAttribute(15, "class", "modal-header");
                __builder.AddAttribute(16, "id", AriaLabelledBy);
                __builder.AddContent(17, Title);
                __builder.CloseElement();
            }
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", "modal-body");
            __builder.AddContent(20, ChildContent);
            __builder.CloseElement();
            if (FooterContent is not null)
            {
                __builder.OpenElement(21, "div");
                __builder.AddAttribute(22, "class", "modal-footer");
                __builder.AddContent(23, FooterContent);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    private async Task HandleBackdropClick()
    {
        if (DismissOnBackdropClick)
            await OnClose.InvokeAsync();
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Escape closes the modal even when DismissOnBackdropClick is false.
        if (e.Key == "Escape")
        {
            await OnClose.InvokeAsync();
        }
        else if (e.Key == "Enter" && !EnterDisabled)
        {
            // Enter does nothing when no OnEnter handler is bound.
            if (OnEnter.HasDelegate)
                await OnEnter.InvokeAsync();
        }
    }

    [Parameter] public bool DismissOnBackdropClick { get; set; } = true;
    [Parameter] public bool EnterDisabled { get; set; }
    [Parameter] public string? DialogStyle { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focusing only on the transition means later renders while the modal is open do not pull
        // focus away from inputs inside it.
        if (IsOpen && !_wasOpen)
        {
            _wasOpen = true;
            try
            {
                await _backdrop.FocusAsync();
            }
            catch
            {
                // Focus fails when modal opens but element not yet in DOM. Skip.
            }
        }
        else if (!IsOpen && _wasOpen)
        {
            // Resetting the flag on close lets the next opening move focus again.
            _wasOpen = false;
        }
    }
}
