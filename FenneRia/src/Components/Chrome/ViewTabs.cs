/*
 * Renders a segmented strip of three view tabs and marks as selected the one whose route matches
 * the current URL. Clicks do not navigate directly; each becomes a command to the WorkspaceStore,
 * built from the site, library, path and item held in AppState. The strip's only trigger for
 * rerendering is the navigation LocationChanged event, which is subscribed in OnInitialized,
 * handed to the RenderCoalescer, and unsubscribed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using FenneRia.Components.Common;
using FenneRia.State;

namespace FenneRia.Components.Chrome;

public class ViewTabs : ComponentBase, IDisposable
{
    private readonly RenderCoalescer _render;

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;

    /// <summary>
    /// Static and shared by every instance; the array order is the left-to-right order of the
    /// buttons.
    /// </summary>
    private static readonly Tab[] _tabs =
    [
        new("Files", "/explore", "folder"),
        new("Recycle Bin", "/recycle-bin", "trash"),
        new("Storage", "/analysis", "chart")
    ];

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "view-tabs intel-seg-control");
        __builder.AddAttribute(2, "role", "tablist");
        __builder.AddAttribute(3, "aria-label", "Views");
        __builder.AddAttribute(4, "style", "flex-shrink:0;");

        foreach (var tab in _tabs)
        {
            var active = IsActive(tab.Route);
            __builder.OpenElement(5, "button");
            __builder.AddAttribute(6, "type", "button");
            __builder.AddAttribute(7, "role", "tab");
            __builder.AddAttribute(8, "aria-selected", active ? "true" : "false");
            __builder.AddAttribute(9, "class", "intel-seg-btn " + (active ? "active" : ""));
            __builder.AddAttribute(10, "style", "display:inline-flex;align-items:center;gap:6px;");
            // foreach gives each iteration its own tab variable, so each button's lambda activates
            // its own tab.
            __builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Activate(tab)));
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "style", "display:inline-flex;width:13px;height:13px;");
            __builder.OpenComponent<Icons>(14);
            __builder.AddComponentParameter(15, "Name", tab.Icon);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n            ");
            __builder.AddContent(17, tab.Title);
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    private bool IsActive(string route)
    {
        // Builds a rooted path without query or trailing slashes, e.g. a base-relative
        // "explore/?x=1" becomes "/explore", and an empty relative path becomes "/".
        var path = "/" + Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0].TrimEnd('/');
        if (route == "/explore")
        {
            // Files is active at the app root and at exactly "/explore"; a deeper path such as
            // "/explore/a" does not mark it active.
            return path == "/" || path == "//" || path == "/explore";
        }
        // Other tabs use a case-insensitive prefix match, so "/Recycle-Bin/items" still selects
        // the Recycle Bin tab.
        return path.StartsWith(route, StringComparison.OrdinalIgnoreCase);
    }

    private async Task Activate(Tab tab)
    {
        // Without a chosen site, every tab opens the location chooser instead of its own view.
        if (State.CurrentSite is null) { await Workspace.ExecuteAsync(new ChooseWorkspaceLocation()); return; }

        switch (tab.Route)
        {
            case "/explore":
                var fileSurfaceKind = Workspace.ActiveTab?.Kind;
                // The Files tab does nothing when a Files surface is already active, so it does not
                // reopen or replace that surface.
                if (fileSurfaceKind is WorkspaceSurfaceKind.Files) break;
                // Files needs a library; with no current library it falls back to the location
                // chooser.
                if (State.CurrentLibrary is { } library) await Workspace.ExecuteAsync(new OpenFilesWorkspace(State.CurrentSite, library, State.CurrentPath, State.CurrentItemId));
                else await Workspace.ExecuteAsync(new ChooseWorkspaceLocation());
                break;
            case "/recycle-bin":
                // The recycle bin can open with no library, passing null drive id and display
                // name.
                await Workspace.ExecuteAsync(new OpenRecycleBinWorkspace(State.CurrentSite, State.CurrentLibrary?.DriveId, State.CurrentLibrary?.DisplayName));
                break;
            case "/analysis":
                await Workspace.ExecuteAsync(new OpenStorageWorkspace(State.CurrentSite, State.CurrentLibrary, State.CurrentPath, State.CurrentItemId));
                break;
        }
    }

    public ViewTabs()
    {
        // The coalescer gets the component's InvokeAsync and StateHasChanged, so location events
        // can rerender through the component's dispatcher.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
        => _render.Notify();

    public void Dispose()
    {
        // Unsubscribing keeps the longer-lived NavigationManager from calling into a disposed
        // component.
        Nav.LocationChanged -= OnLocationChanged;
        _render.Dispose();
    }

    private sealed record Tab(string Title, string Route, string Icon);
}
