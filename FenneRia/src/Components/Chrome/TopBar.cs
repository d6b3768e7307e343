using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.Components.FileManager.Search;
using FenneRia.Feedback.Common;
using FenneRia.State;
using FenneRia.UI.Feedback.Components;

namespace FenneRia.Components.Chrome;

/// <summary>
/// The shell's top bar: the workspace tab strip, the context search box, and the feedback,
/// about, settings and sign-out buttons. It owns the About dialog's open state; sign-out is the
/// layout's to carry out.
/// </summary>
public class TopBar : ComponentBase
{
    private bool _aboutOpen;

    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private FeedbackUiState Feedback { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;

    /// <summary>Raised by the sign-out button; MainLayout ends the session.</summary>
    [Parameter] public EventCallback OnSignOut { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "topbar");

        builder.OpenComponent<WorkspaceTabs>(2);
        builder.CloseComponent();

        builder.OpenComponent<ContextSearchBox>(3);
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "topbar-actions");

        builder.OpenComponent<FeedbackLauncherButton>(6);
        builder.AddComponentParameter(7, nameof(FeedbackLauncherButton.Label), "Feedback");
        builder.AddComponentParameter(8, nameof(FeedbackLauncherButton.AriaLabel), "Send feedback");
        builder.AddComponentParameter(9, nameof(FeedbackLauncherButton.CssClass), "afb-btn--sm topbar-feedback-btn");
        builder.AddComponentParameter(10, nameof(FeedbackLauncherButton.OnClick), EventCallback.Factory.Create(this, OpenFeedback));
        builder.AddComponentParameter(11, nameof(FeedbackLauncherButton.Icon), (RenderFragment)(icon =>
        {
            icon.OpenComponent<Icons>(0);
            icon.AddComponentParameter(1, nameof(Icons.Name), "message-square");
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        AddIconButton(builder, 12, "info", "About", EventCallback.Factory.Create<MouseEventArgs>(this, () => _aboutOpen = true));
        AddIconButton(builder, 13, "gear", "Settings", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/settings?tab=general")));
        AddIconButton(builder, 14, "log-out", "Sign out", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSignOut.InvokeAsync()));
        builder.CloseElement();

        builder.OpenComponent<AboutModal>(15);
        builder.AddComponentParameter(16, nameof(AboutModal.IsOpen), _aboutOpen);
        builder.AddComponentParameter(17, nameof(AboutModal.OnClose), EventCallback.Factory.Create(this, () => _aboutOpen = false));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The region lets each button reuse the same inner sequence numbers.
    /// </summary>
    private static void AddIconButton(RenderTreeBuilder builder, int sequence, string icon, string label, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "topbar-icon-btn");
        builder.AddAttribute(3, "title", label);
        builder.AddAttribute(4, "aria-label", label);
        builder.AddAttribute(5, "onclick", onClick);
        builder.OpenComponent<Icons>(6);
        builder.AddComponentParameter(7, nameof(Icons.Name), icon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A second open while a report is in progress is refused by the shared state; the user is
    /// told instead.
    /// </summary>
    private void OpenFeedback()
    {
        if (!Feedback.TryOpen(FeedbackReportType.General))
            Toasts.Info(FeedbackUiState.ReportInProgressNotice);
    }
}
