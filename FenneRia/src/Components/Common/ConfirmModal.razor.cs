/*
 * Renders a confirm-or-cancel dialog by filling a ModalShell with a body and a two-button footer.
 * Both the confirm button and the shell's Enter key go through HandleConfirm. The shell's close
 * action and the Cancel button both raise OnCancel directly. Busy and ConfirmDisabled let the
 * parent block confirming, while the private _confirming flag blocks it for as long as OnConfirm
 * is still running.
 */
using FenneRia.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Threading.Tasks;

namespace FenneRia.Components.Common
{
    /// <summary>
    /// Standard confirmation dialog built on ModalShell: a message body, a primary
    /// confirm action, and an always-available Cancel. Drop it in anywhere you need a
    /// "are you sure?" prompt instead of hand-rolling modal markup. Set Danger=true to
    /// render the confirm action in the destructive/warning color.
    /// </summary>
    public class ConfirmModal : ComponentBase
    {
        /// <summary>
        /// True only while HandleConfirm is awaiting OnConfirm; it stops a second Enter press or
        /// click from raising OnConfirm again before the first handler has finished.
        /// </summary>
        private bool _confirming;

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<FenneRia.Components.Common.ModalShell>(0);
            __builder.AddComponentParameter(1, "IsOpen", (object)IsOpen);
            __builder.AddComponentParameter(2, "Title", (object)Title);
            __builder.AddComponentParameter(3, "OnClose", (object)EventCallback.Factory.Create(this, OnCancel));
            __builder.AddComponentParameter(4, "OnEnter", (object)EventCallback.Factory.Create(this, () => HandleConfirm()));
            // Enter is refused under the same three conditions that HandleConfirm checks, so the
            // shell can also treat Enter as unavailable while a confirm is in flight.
            __builder.AddComponentParameter(5, "EnterDisabled", (object)(Busy || ConfirmDisabled || _confirming));
            __builder.AddAttribute(6, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                // BodyContent takes precedence: when it is set, Body is ignored, and when neither
                // is set or Body is empty, the shell gets no body at all.
                if (BodyContent != null)
                {
                    __builder2.AddContent(7, BodyContent);
                    return;
                }
                if (!string.IsNullOrEmpty(Body))
                {
                    __builder2.OpenElement(8, "p");
                    __builder2.AddContent(9, Body);
                    __builder2.CloseElement();
                }
            }));
            __builder.AddAttribute(10, "FooterContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<FenneRia.Components.Common.Button>(11);
                __builder2.AddComponentParameter(12, "Variant", (object)FenneRia.Components.Common.Button.ButtonVariant.Secondary);
                __builder2.AddComponentParameter(13, "Size", (object)FenneRia.Components.Common.Button.ButtonSize.Large);
                // Cancel has no disabled state, so the user can always back out even while Busy is
                // true.
                __builder2.AddComponentParameter(14, "OnClick", (object)EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
                __builder2.AddAttribute(15, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(16, CancelLabel);
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(17, "\r\n        ");
                __builder2.OpenComponent<FenneRia.Components.Common.Button>(18);
                __builder2.AddComponentParameter(19, "Variant", (object)(Danger ? FenneRia.Components.Common.Button.ButtonVariant.Danger : FenneRia.Components.Common.Button.ButtonVariant.Primary));
                __builder2.AddComponentParameter(20, "Size", (object)FenneRia.Components.Common.Button.ButtonSize.Large);
                // This Disabled value leaves out _confirming; repeat clicks during a running
                // confirm are instead ignored by the guard at the top of HandleConfirm.
                __builder2.AddComponentParameter(21, "Disabled", (object)(Busy || ConfirmDisabled));
                __builder2.AddComponentParameter(22, "OnClick", (object)EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => HandleConfirm()));
                __builder2.AddAttribute(23, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                    // While Busy is true the label is replaced whatever ConfirmLabel says, e.g.
                    // Busy=true with ConfirmLabel "Delete" shows "Working…".
                    __builder3.AddContent(24, Busy ? "Working…" : ConfirmLabel);
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        [Parameter] public bool IsOpen { get; set; }
        [Parameter] public string Title { get; set; } = "Confirm";
        [Parameter] public string? Body { get; set; }
        [Parameter] public RenderFragment? BodyContent { get; set; }
        [Parameter] public string ConfirmLabel { get; set; } = "Confirm";
        [Parameter] public string CancelLabel { get; set; } = "Cancel";
        [Parameter] public bool Danger { get; set; }
        [Parameter] public bool Busy { get; set; }

        /// <summary>Disables the confirm action without disabling Cancel.</summary>
        [Parameter] public bool ConfirmDisabled { get; set; }

        [Parameter] public EventCallback OnConfirm { get; set; }
        [Parameter] public EventCallback OnCancel { get; set; }

        /// <summary>
        /// Example: on a double-click, the first click sets _confirming and awaits OnConfirm; the
        /// second click finds the flag true and returns without invoking anything.
        /// </summary>
        private async Task HandleConfirm()
        {
            if (Busy || ConfirmDisabled || _confirming)
            {
                return;
            }

            _confirming = true;
            try
            {
                await OnConfirm.InvokeAsync();
            }
            finally
            {
                // Reset in finally so that a throwing OnConfirm handler does not leave the dialog
                // permanently unable to confirm.
                _confirming = false;
            }
        }
    }
}
