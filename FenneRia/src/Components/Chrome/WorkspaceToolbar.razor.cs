/*
 * Renders the leading part of the workspace toolbar for the active files or folder tab and turns
 * each click into a command sent through WorkspaceStore.ExecuteAsync. Each render reads the store
 * afresh, preferring the active pane's presentation, navigation and names over the tab's own. The
 * tab's content mode picks what appears: a compare label, history buttons, a view selector, split
 * controls or breadcrumbs. OnInitialized subscribes to the store's OnChange and routes every
 * change through a RenderCoalescer built from InvokeAsync and StateHasChanged; Dispose removes
 * that subscription and disposes the coalescer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenneRia.Components.Common;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Chrome;

public class WorkspaceToolbar : ComponentBase, IDisposable
{
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private ContextMenuState Menu { get; set; } = default!;

    /// <summary>
    /// Built in the constructor from this component's InvokeAsync and StateHasChanged, so store
    /// notifications reach the renderer through it rather than by calling StateHasChanged directly.
    /// </summary>
    private readonly RenderCoalescer _render;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div is always emitted, so with no tab or another surface kind the toolbar
        // renders as an empty container.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workspace-toolbar-leading");

        var tab = Workspace.ActiveTab;
        // A null ActiveTab fails this property pattern, which is why the later uses of tab need no
        // null check.
        if (tab is { Kind: WorkspaceSurfaceKind.Files or WorkspaceSurfaceKind.Folder })
        {
            var pane = Workspace.ActivePane;
            // Each value falls back to the tab independently, so a pane with a null LibraryName
            // still uses its own Presentation but the tab's library name.
            var presentation = pane?.Presentation ?? tab.Presentation;
            var navigation = pane?.Navigation ?? tab.Navigation;
            var libraryName = pane?.LibraryName ?? tab.LibraryName;
            var siteName = pane?.SiteName ?? tab.SiteName;

            // Compare mode shows only this label; the breadcrumb block below also requires Browse,
            // so it stays hidden here too.
            if (tab.ContentMode == WorkspaceTabContentMode.Compare)
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "workspace-compare-mode-label");
                builder.OpenComponent<Icons>(4);
                builder.AddComponentParameter(5, "Name", "compare");
                builder.CloseComponent();
                builder.AddMarkupContent(6, "\r\n                ");
                builder.AddMarkupContent(7, "<span>Hierarchical comparison</span>");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "workspace-history-controls");
                builder.AddAttribute(10, "role", "group");
                builder.AddAttribute(11, "aria-label", "Navigation history");

                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "class", "workspace-toolbar-icon");
                builder.AddAttribute(15, "aria-label", "Back");
                builder.AddAttribute(16, "title", "Back");
                // Blazor omits a boolean attribute whose value is false, so the button is enabled
                // exactly when CanGoBack is true.
                builder.AddAttribute(17, "disabled", !Workspace.CanGoBack);
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddMarkupContent(19, "‹");
                builder.CloseElement();
                builder.AddMarkupContent(20, "\r\n            ");

                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "class", "workspace-toolbar-icon");
                builder.AddAttribute(24, "aria-label", "Forward");
                builder.AddAttribute(25, "title", "Forward");
                builder.AddAttribute(26, "disabled", !Workspace.CanGoForward);
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoForward));
                builder.AddMarkupContent(28, "›");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "workspace-view-selector");
                builder.AddAttribute(31, "role", "group");
                builder.AddAttribute(32, "aria-label", "File view");
                // One button per FileViewMode value in enum value order; the loop reuses sequence
                // numbers 33 to 42 on every pass, which is what Blazor's diff expects for repeated
                // content from one source location.
                foreach (var mode in Enum.GetValues<FileViewMode>())
                {
                    var isActive = presentation.ViewMode == mode;
                    builder.OpenElement(33, "button");
                    builder.AddAttribute(34, "type", "button");
                    builder.AddAttribute(35, "class", "workspace-view-button " + (isActive ? "active" : ""));
                    builder.AddAttribute(36, "aria-label", $"{mode} view");
                    // The shortcut hint is the enum's numeric value plus one, so a mode with value
                    // 0 is titled with Ctrl+1 and a mode with value 2 with Ctrl+3.
                    builder.AddAttribute(37, "title", $"{mode} view (Ctrl+{(int)mode + 1})");
                    builder.AddAttribute(38, "aria-pressed", isActive ? "true" : "false");
                    // mode is a foreach iteration variable, fresh on each pass, so every button's
                    // lambda captures its own mode.
                    builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetView(mode)));
                    builder.OpenElement(40, "span");
                    builder.AddAttribute(41, "aria-hidden", "true");
                    builder.AddContent(42, ViewGlyph(mode));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // All three pane buttons need both SplitBrowse mode and a non-null Split;
                // SplitBrowse with no Split renders none of them.
                if (tab.ContentMode == WorkspaceTabContentMode.SplitBrowse && tab.Split is { } split)
                {
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "workspace-split-active-controls");
                    builder.AddAttribute(45, "role", "group");
                    builder.AddAttribute(46, "aria-label", "Split pane layout");

                    builder.OpenComponent<Button>(47);
                    builder.AddComponentParameter(48, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(49, "Size", Button.ButtonSize.Default);
                    // The title names the orientation a click switches to, not the current one.
                    builder.AddComponentParameter(50, "Title", OrientationToggleTitle(split.Orientation));
                    builder.AddComponentParameter(51, "AriaLabel", OrientationToggleTitle(split.Orientation));
                    builder.AddComponentParameter(52, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleOrientation(split.Orientation)));
                    builder.AddAttribute(53, "Icon", (RenderFragment)(icon =>
                    {
                        // The icon previews the layout a click produces: a vertical split shows
                        // two stacked rectangles, matching the title "Switch to top and bottom
                        // split".
                        if (split.Orientation == WorkspaceSplitOrientation.Vertical)
                            icon.AddMarkupContent(54, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><rect x=\"4\" y=\"3\" width=\"16\" height=\"7\" rx=\"1\"></rect>\r\n                                <rect x=\"4\" y=\"14\" width=\"16\" height=\"7\" rx=\"1\"></rect></svg>");
                        else
                            icon.AddMarkupContent(55, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"4\" width=\"7\" height=\"16\" rx=\"1\"></rect>\r\n                                <rect x=\"14\" y=\"4\" width=\"7\" height=\"16\" rx=\"1\"></rect></svg>");
                    }));
                    builder.CloseComponent();
                    builder.AddMarkupContent(56, "\r\n                ");

                    builder.OpenComponent<Button>(57);
                    builder.AddComponentParameter(58, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(59, "Size", Button.ButtonSize.Default);
                    builder.AddComponentParameter(60, "Title", "Swap panes");
                    builder.AddComponentParameter(61, "AriaLabel", "Swap panes");
                    // Swapping stays disabled until the right pane has a location.
                    builder.AddComponentParameter(62, "Disabled", !split.Right.HasLocation);
                    builder.AddComponentParameter(63, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwapPanes));
                    builder.AddAttribute(64, "Icon", (RenderFragment)(icon =>
                        icon.AddMarkupContent(65, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M7 7h11m0 0-3-3m3 3-3 3M17 17H6m0 0 3 3m-3-3 3-3\"></path></svg>")));
                    builder.CloseComponent();
                    builder.AddMarkupContent(66, "\r\n                ");

                    builder.OpenComponent<Button>(67);
                    builder.AddComponentParameter(68, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(69, "Size", Button.ButtonSize.Default);
                    builder.AddComponentParameter(70, "Title", "Return to single pane");
                    builder.AddComponentParameter(71, "AriaLabel", "Return to single pane");
                    builder.AddComponentParameter(72, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => KeepPane(split.FocusedSide)));
                    builder.AddAttribute(73, "Icon", (RenderFragment)(icon =>
                        icon.AddMarkupContent(74, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><rect x=\"4\" y=\"4\" width=\"16\" height=\"16\" rx=\"1\"></rect></svg>")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                // Plain Browse mode gets a two-part split control: the main button splits
                // directly, and the arrow button opens a menu with both orientations.
                if (tab.ContentMode == WorkspaceTabContentMode.Browse)
                {
                    builder.OpenElement(75, "div");
                    builder.AddAttribute(76, "class", "vh-split-upload workspace-split-control");
                    builder.AddAttribute(77, "role", "group");
                    builder.AddAttribute(78, "aria-label", "Split workspace");

                    builder.OpenComponent<Button>(79);
                    builder.AddComponentParameter(80, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(81, "Size", Button.ButtonSize.Default);
                    builder.AddComponentParameter(82, "Class", "vh-split-main");
                    builder.AddComponentParameter(83, "Title", "Split side by side");
                    builder.AddComponentParameter(84, "AriaLabel", "Split side by side");
                    builder.AddComponentParameter(85, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => CreateSplit(WorkspaceSplitOrientation.Vertical)));
                    builder.AddAttribute(86, "Icon", (RenderFragment)(icon =>
                        icon.AddMarkupContent(87, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"4\" width=\"7\" height=\"16\" rx=\"1\"></rect>\r\n                            <rect x=\"14\" y=\"4\" width=\"7\" height=\"16\" rx=\"1\"></rect></svg>")));
                    builder.CloseComponent();
                    builder.AddMarkupContent(88, "\r\n                ");

                    builder.OpenComponent<Button>(89);
                    builder.AddComponentParameter(90, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(91, "Size", Button.ButtonSize.Default);
                    builder.AddComponentParameter(92, "Class", "vh-split-menu");
                    builder.AddComponentParameter(93, "Title", "Split options");
                    builder.AddComponentParameter(94, "AriaLabel", "Split options");
                    // This handler takes MouseEventArgs because the menu is positioned at the
                    // click coordinates.
                    builder.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowSplitMenu));
                    builder.AddAttribute(96, "Icon", (RenderFragment)(icon =>
                        icon.AddMarkupContent(97, "<svg aria-hidden=\"true\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 9l6 6 6-6\"></path></svg>")));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }

            // Breadcrumbs appear only while LayoutMode holds its default value and the tab is in
            // Browse mode, so split and compare views show none.
            if (Workspace.LayoutMode == default && tab.ContentMode == WorkspaceTabContentMode.Browse)
            {
                builder.OpenElement(98, "nav");
                builder.AddAttribute(99, "class", "workspace-breadcrumbs");
                builder.AddAttribute(100, "aria-label", "Current folder");

                // Empty entries are dropped, so "/Docs//Reports/" yields ["Docs", "Reports"], and
                // a null or "" path yields no segments, which marks the root crumb as current.
                var segments = (navigation.CurrentPath ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
                var atRoot = segments.Length == 0;

                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "type", "button");
                builder.AddAttribute(103, "class", "workspace-crumb " + (atRoot ? "current" : ""));
                // A null value makes Blazor omit aria-current entirely, rather than rendering it
                // empty.
                builder.AddAttribute(104, "aria-current", atRoot ? "page" : null);
                // Depth -1 makes NavigateToDepth send a null path, which leads back to the root.
                builder.AddAttribute(105, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToDepth(-1)));
                // The root crumb is labelled with the library name, or the site name when there is
                // none.
                builder.AddContent(106, libraryName ?? siteName);
                builder.CloseElement();

                for (var index = 0; index < segments.Length; index++)
                {
                    // index is copied because a for loop shares one variable across iterations;
                    // capturing index directly would make every crumb call
                    // NavigateToDepth(segments.Length) once the loop has finished.
                    var depth = index;
                    var isLast = index == segments.Length - 1;
                    // A separator precedes each segment crumb, so none appears before the root
                    // crumb.
                    builder.AddMarkupContent(107, "<span class=\"workspace-crumb-separator\" aria-hidden=\"true\">/</span>\r\n                    ");
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "type", "button");
                    builder.AddAttribute(110, "class", "workspace-crumb " + (isLast ? "current" : ""));
                    builder.AddAttribute(111, "aria-current", isLast ? "page" : null);
                    builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToDepth(depth)));
                    builder.AddContent(113, segments[index]);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    public WorkspaceToolbar()
    {
        // Created here because _render is readonly and needs this instance's InvokeAsync and
        // StateHasChanged.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    protected override void OnInitialized()
    {
        // Subscribes here rather than in the constructor because [Inject] properties are not yet
        // assigned while the constructor runs.
        Workspace.OnChange += OnWorkspaceChanged;
    }

    /// <summary>
    /// The handler only notifies the coalescer, so the store's event is never blocked by rendering.
    /// </summary>
    private void OnWorkspaceChanged() => _render.Notify();

    private Task SetView(FileViewMode mode) =>
        Workspace.ExecuteAsync(new SetWorkspaceViewMode(mode));

    private Task GoBack() => Workspace.ExecuteAsync(new NavigateWorkspaceBack());
    private Task GoForward() => Workspace.ExecuteAsync(new NavigateWorkspaceForward());
    private Task CreateSplit(WorkspaceSplitOrientation orientation) =>
        Workspace.ExecuteAsync(new CreateWorkspaceSplit(orientation));

    /// <summary>
    /// Vertical becomes Horizontal; any other value becomes Vertical.
    /// </summary>
    private Task ToggleOrientation(WorkspaceSplitOrientation current) =>
        CreateSplit(current == WorkspaceSplitOrientation.Vertical
            ? WorkspaceSplitOrientation.Horizontal
            : WorkspaceSplitOrientation.Vertical);

    private Task SwapPanes() => Workspace.ExecuteAsync(new SwapWorkspacePanes());
    private Task KeepPane(WorkspacePaneSide side) =>
        Workspace.ExecuteAsync(new CloseWorkspaceSplit(side));

    private void ShowSplitMenu(MouseEventArgs args)
    {
        // Opens the shared context menu at the click point with two entries that create a
        // side-by-side or a top-and-bottom split.
        Menu.Show(args.ClientX, args.ClientY, new[]
        {
            new ContextMenuItem("Split side by side", () => CreateSplit(WorkspaceSplitOrientation.Vertical)),
            new ContextMenuItem("Split top and bottom", () => CreateSplit(WorkspaceSplitOrientation.Horizontal))
        });
    }

    /// <summary>
    /// Re-reads the active tab's path at click time instead of reusing the segments captured during
    /// render.
    /// </summary>
    private void NavigateToDepth(int depth)
    {
        var tab = Workspace.ActiveTab;
        if (tab is null) return;
        var parts = (tab.Navigation.CurrentPath ?? "")
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For CurrentPath "A/B/C": depth 1 gives "A/B" with a null id, depth 2 gives "A/B/C" with
        // the tab's CurrentItemId, and depth -1 gives a null path.
        string? path = depth < 0 ? null : string.Join('/', parts.Take(depth + 1));
        // Only the current (deepest) crumb carries an item id.
        string? currentId = depth == parts.Length - 1 ? tab.Navigation.CurrentItemId : null;
        // The task is discarded, so this handler returns void and does not wait for navigation to
        // finish.
        _ = Workspace.ExecuteAsync(new NavigateWorkspace(path, currentId));
    }

    /// <summary>
    /// Any mode not listed, including values added to the enum later, falls to the grid glyph.
    /// </summary>
    private static string ViewGlyph(FileViewMode mode) => mode switch
    {
        FileViewMode.Details => "▤",
        FileViewMode.Tree => "≼",
        FileViewMode.List => "☷",
        _ => "▦"
    };

    private static string OrientationToggleTitle(WorkspaceSplitOrientation current) =>
        current == WorkspaceSplitOrientation.Vertical
            ? "Switch to top and bottom split"
            : "Switch to side-by-side split";

    public void Dispose()
    {
        // Unsubscribing stops the store from holding a reference to, and notifying, a component
        // that has been removed.
        Workspace.OnChange -= OnWorkspaceChanged;
        _render.Dispose();
    }
}
