/*
 * Renders a site's recycle bin as a tree item with a spinner or count badge, and opens that site's
 * recycle-bin workspace on click. Count comes from the parent. The enumerating state is read from
 * AppState, whose change events are coalesced into renders and unsubscribed on dispose.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Models;
using FenneRia.Components.Common;
using FenneRia.State;

namespace FenneRia.Components.SiteTree;

public class RecycleBinNode : ComponentBase, IDisposable
{
    [Parameter]
    public SiteWithAccess? Site { get; set; }

    /// <summary>
    /// Cached restorable-item count; null hides the badge.
    /// </summary>
    [Parameter]
    public int? Count { get; set; }

    /// <summary>
    /// True while this site's recycle-bin page is enumerating live, us or another window. The
    /// badge then shows nothing, replaced by a spinner, until the count lands.
    /// </summary>
    private bool IsEnumerating =>
        Site is not null && State.RecycleBinEnumeratingSiteId is { } siteId &&
        string.Equals(siteId, Site.SiteId, StringComparison.OrdinalIgnoreCase);

    [Inject]
    private WorkspaceStore Workspace { get; set; } = default!;
    [Inject]
    private AppState State { get; set; } = default!;

    // Repaints the enumerating spinner when the app state changes.
    private readonly RenderCoalescer _render;

    public RecycleBinNode()
    {
        // Built here because it needs this instance's InvokeAsync and StateHasChanged, which a
        // field initializer cannot reference.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "recycle-bin-node");
        builder.AddAttribute(2, "role", "treeitem");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
        builder.AddAttribute(4, "style", "cursor:pointer;");

        builder.OpenElement(5, "span");
        // The icon class and the spinner below both key off the same check, so they switch
        // together.
        builder.AddAttribute(6, "class", "recycle-bin-icon " + (IsEnumerating ? "rb-enumerating" : ""));
        builder.AddMarkupContent(7, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"14\" height=\"14\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\"><polyline points=\"3 6 5 6 21 6\"></polyline><path d=\"M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2\"></path></svg>");
        builder.CloseElement();

        builder.AddMarkupContent(9, "<span class=\"recycle-bin-label\">Recycle Bin</span>");
        // Enumeration wins: while AppState names this site, the spinner replaces the badge even if
        // a cached count exists. Otherwise only counts above zero show, so null and 0 both hide
        // the badge.
        if (IsEnumerating)
        {
            builder.AddMarkupContent(10, "<span class=\"rb-enum-spinner\" title=\"Enumerating recycle bin…\" aria-label=\"Enumerating\"></span>");
        }
        else if (Count is > 0)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "recycle-bin-count");
            builder.AddContent(13, Count);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Count changes re-render through parameters. IsEnumerating is read from AppState, so it needs
    /// this subscription, which Dispose removes.
    /// </summary>
    protected override void OnInitialized() => State.OnChange += OnStateChanged;
    private void OnStateChanged() => _render.Notify();

    public void Dispose()
    {
        State.OnChange -= OnStateChanged;
        _render.Dispose();
    }

    private async Task Open()
    {
        // A node without a site ignores clicks, since the workspace command needs one.
        if (Site is null) return;
        await Workspace.ExecuteAsync(new OpenRecycleBinWorkspace(Site, null, null, Activate: true));
    }
}
