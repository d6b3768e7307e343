/*
 * Renders a pin button and a hide button as a labelled group, built directly in a Blazor render
 * tree. Both buttons take their state from the workspace store and send SetPanelMode commands back
 * to it. Nothing is cached in the component: every render reads the store's current preference
 * again, so labels, classes and pressed state follow whatever the store holds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Pin (toggle) + close (hide) controls for a workspace side panel. Reads and writes
/// the panel's <see cref="WorkspacePanelPreference"/> from <see cref="WorkspaceStore"/>.
/// The panel is chosen with <see cref="PanelModeButtons.Panel"/> — "storage" or
/// "properties".
/// </summary>
public class PanelModeButtons : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public string Panel { get; set; } = "";

    [Inject]
    private WorkspaceStore Workspace { get; set; } = default!;

    private bool IsPinned => Preference.DesiredMode == WorkspacePanelMode.Pinned;

    /// <summary>
    /// Only the text "properties", in any letter case, selects the Properties preference; any other
    /// value falls back to Storage, including the empty default. For example, "Properties" selects
    /// Properties, while "storage" or "files" selects Storage.
    /// </summary>
    private WorkspacePanelPreference Preference =>
        string.Equals(Panel, "properties", StringComparison.OrdinalIgnoreCase)
        ? Workspace.State.Panels.Properties
        : Workspace.State.Panels.Storage;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer sequence numbers are fixed per source position so Blazor's diff can match
        // elements across renders. New markup needs its own unique, stable numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workspace-panel-mode-buttons");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", Panel + " panel mode");

        builder.OpenElement(4, "button");
        builder.AddAttribute(5, "type", "button");
        // The active class and aria-pressed both follow the pinned state, so the visual and
        // screen-reader states change together.
        builder.AddAttribute(6, "class", Preference.DesiredMode == WorkspacePanelMode.Pinned ? "active" : "");
        builder.AddAttribute(7, "aria-label", IsPinned ? "Unpin panel" : "Pin panel");
        builder.AddAttribute(8, "aria-pressed", Preference.DesiredMode == WorkspacePanelMode.Pinned);
        builder.AddAttribute(9, "title", IsPinned ? "Unpin" : "Pin");
        // An EventCallback bound to this component re-renders it after the handler's task
        // completes, which is how the pin labels pick up the new mode.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePin));
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "workspace-panel-pin-icon " + (IsPinned ? "is-pinned" : "is-unpinned"));
        builder.OpenComponent<Icons>(13);
        builder.AddComponentParameter(14, "Name", "pin");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(15, "\r\n    ");

        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "type", "button");
        builder.AddAttribute(18, "aria-label", "Hide panel");
        builder.AddAttribute(19, "title", "Collapse panel");
        // This button requests Hidden whatever the current mode is.
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMode(WorkspacePanelMode.Hidden)));
        builder.OpenComponent<Icons>(21);
        builder.AddComponentParameter(22, "Name", "chevron-up");
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Unpinning goes to AutoHide rather than Hidden, so the panel stays on the rail; only the close
    /// button hides it.
    /// </summary>
    private Task TogglePin() =>
        SetMode(IsPinned ? WorkspacePanelMode.AutoHide : WorkspacePanelMode.Pinned);

    /// <summary>
    /// The unchanged Panel string is passed as the command's panel name, with no cancellation.
    /// </summary>
    private Task SetMode(WorkspacePanelMode mode) =>
        Workspace.ExecuteAsync(new SetPanelMode(Panel, mode), CancellationToken.None);
}
