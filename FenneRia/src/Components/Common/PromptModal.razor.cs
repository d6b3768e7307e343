/*
 * Prompts for one line of text inside a ModalShell, with Cancel and Confirm buttons. The text
 * lives in _value, which is reset from InitialValue each time IsOpen changes from false to true.
 * Confirm, by button or by Enter in the input, goes through HandleConfirm. That method stops while
 * Busy, on blank text, or on a validator error, and otherwise passes the text to OnConfirm. Escape
 * in the input, the Cancel button, and the shell's own close path all call OnCancel.
 */
#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Common;

public class PromptModal : ComponentBase
{
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public string Title { get; set; } = "Enter value";
    [Parameter] public string? Body { get; set; }
    [Parameter] public string Placeholder { get; set; } = "";
    [Parameter] public string InitialValue { get; set; } = "";
    [Parameter] public string ConfirmLabel { get; set; } = "OK";
    [Parameter] public string CancelLabel { get; set; } = "Cancel";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<string> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Optional validator. Returns null if valid, error message otherwise.
    /// Called on confirm; an error blocks the confirm and is shown below the input.
    /// </summary>
    [Parameter] public Func<string, string?>? Validator { get; set; }

    private string _value = "";
    private string? _error;
    private bool _wasOpen;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<ModalShell>(0);
        __builder.AddComponentParameter(1, "IsOpen", IsOpen);
        __builder.AddComponentParameter(2, "Title", Title);
        // The shell's Escape and backdrop close go to OnCancel, the same as the Cancel button.
        __builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, OnCancel));
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(body =>
        {
            if (!string.IsNullOrEmpty(Body))
            {
                body.OpenElement(5, "p");
                body.AddAttribute(6, "style", "margin-bottom:8px;");
                body.AddContent(7, Body);
                body.CloseElement();
            }
            body.OpenElement(8, "input");
            body.AddAttribute(9, "type", "text");
            body.AddAttribute(10, "class", "modal-input");
            // The value is rendered from _value, and OnInput writes each keystroke back into it,
            // which keeps the two in step.
            body.AddAttribute(11, "value", _value);
            body.AddAttribute(12, "placeholder", Placeholder);
            body.AddAttribute(13, "disabled", Busy);
            body.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            body.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnInputKeyDown));
            // Asks the browser to focus the input when it is inserted.
            body.AddAttribute(16, "autofocus");
            body.CloseElement();
            // An error stays on screen until the next keystroke clears it, or until the modal is
            // reopened.
            if (!string.IsNullOrEmpty(_error))
            {
                body.OpenElement(17, "div");
                body.AddAttribute(18, "style", "font-size:11px;color:var(--danger);margin-top:6px;");
                body.AddContent(19, _error);
                body.CloseElement();
            }
        }));
        __builder.AddAttribute(20, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenComponent<Button>(21);
            footer.AddComponentParameter(22, "Variant", Button.ButtonVariant.Secondary);
            footer.AddComponentParameter(23, "Size", Button.ButtonSize.Large);
            footer.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
            footer.AddAttribute(25, "ChildContent", (RenderFragment)(label => label.AddContent(26, CancelLabel)));
            footer.CloseComponent();
            footer.AddMarkupContent(27, "\r\n        ");
            footer.OpenComponent<Button>(28);
            footer.AddComponentParameter(29, "Variant", Button.ButtonVariant.Primary);
            footer.AddComponentParameter(30, "Size", Button.ButtonSize.Large);
            // Blank or whitespace-only text disables Confirm. HandleConfirm repeats this test
            // because pressing Enter bypasses the button.
            footer.AddComponentParameter(31, "Disabled", Busy || string.IsNullOrWhiteSpace(_value));
            footer.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleConfirm));
            // While Busy, the confirm label becomes "Working…" and both the input and the button
            // are disabled.
            footer.AddAttribute(33, "ChildContent", (RenderFragment)(label => label.AddContent(34, Busy ? "Working…" : ConfirmLabel)));
            footer.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Resetting only on opening keeps typed text across parameter updates while open. For
        // example, when the parent sets Busy to true, IsOpen and _wasOpen are both true, so _value
        // is kept.
        if (IsOpen && !_wasOpen)
        {
            _value = InitialValue;
            _error = null;
        }
        // Updated on every parameter set, so closing and then reopening counts as a new opening.
        _wasOpen = IsOpen;
    }

    private void OnInput(ChangeEventArgs e)
    {
        // A null event value becomes an empty string, which keeps _value non-null for the
        // whitespace checks.
        _value = e.Value?.ToString() ?? "";
        // Editing clears a validation error right away, before the next confirm attempt.
        _error = null;
    }

    private async Task OnInputKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await HandleConfirm();
        }
        else if (e.Key == "Escape")
        {
            await OnCancel.InvokeAsync();
        }
    }

    private async Task HandleConfirm()
    {
        // The same guard covers both the button path and the Enter path, so a busy or blank prompt
        // never reaches the validator or OnConfirm.
        if (Busy || string.IsNullOrWhiteSpace(_value)) return;
        if (Validator is not null)
        {
            // The validator sees the raw text, which is not trimmed. A null or empty result counts
            // as valid, and anything else is shown and stops the confirm.
            _error = Validator(_value);
            if (!string.IsNullOrEmpty(_error)) return;
        }
        await OnConfirm.InvokeAsync(_value);
    }
}
