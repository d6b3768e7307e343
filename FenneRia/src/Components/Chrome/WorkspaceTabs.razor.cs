/*
 * Renders a browser-style workspace tab strip by building the render tree by hand, with a polite
 * live region for spoken announcements. Tabs from other tenants come first as disabled entries,
 * then the current workspace's tabs, an overflow menu and a right-click context menu. User actions
 * become commands passed to WorkspaceStore.ExecuteAsync. Store changes arrive through OnChange and
 * are handed to a RenderCoalescer, whose Update callback drops stale menu and focus ids before
 * re-rendering. A JavaScript module imported after the first render enables the strip, scrolls the
 * active tab into view and moves focus; most JS failures are ignored.
 */
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenneRia.Components.Common;
using FenneRia.Services.Services.Auth;
using System.Globalization;
using System.Linq;

namespace FenneRia.Components.Chrome;

/// <summary>
/// Implements IAsyncDisposable so the store subscription, the coalescer and the JS module can be
/// released when the component goes away.
/// </summary>
public class WorkspaceTabs : ComponentBase, IAsyncDisposable
{
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Used only to turn a detached tab's tenant id into a friendly name for its labels.
    /// </summary>
    [Inject] private ITenantSessionCoordinator TenantSessions { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    /// <summary>
    /// The overflow menu and the context menu are never open together: every method that opens one
    /// clears the other.
    /// </summary>
    private bool _overflowOpen;
    /// <summary>
    /// When set, the context menu is rendered for this tab; Update clears it once the tab no longer
    /// exists in the store.
    /// </summary>
    private Guid? _contextTabId;
    /// <summary>
    /// Set on dragstart and consumed by DropTab; it also gates OpenOverflowForDrag, so drags that
    /// did not start on a tab here do not open the menu.
    /// </summary>
    private Guid? _draggingTabId;
    /// <summary>
    /// Client coordinates of the right-click, written into the context menu's inline left/top
    /// style.
    /// </summary>
    private double _contextX;
    private double _contextY;
    /// <summary>
    /// Text of the aria-live region; each announcement replaces the previous one.
    /// </summary>
    private string _announcement = "";
    /// <summary>
    /// Null until the import succeeds, either after the first render or lazily in FocusTabAsync.
    /// </summary>
    private IJSObjectReference? _module;
    private ElementReference _strip;
    private ElementReference _overflowButton;
    /// <summary>
    /// Roving-tabindex target; it can point at a tab that was just closed, which is why rendering
    /// reads FocusedTabId instead.
    /// </summary>
    private Guid? _focusedTabId;
    /// <summary>
    /// Last active tab id that was scrolled into view, so OnAfterRenderAsync scrolls only when the
    /// active tab changes.
    /// </summary>
    private Guid? _lastVisibleActiveTabId;
    private readonly RenderCoalescer _render;
    /// <summary>
    /// Falls back to the active tab when the stored focus id no longer matches any tab; if both are
    /// null, no tab gets tabindex 0.
    /// </summary>
    private Guid? FocusedTabId => _focusedTabId is { } focused && Workspace.State.Tabs.Any(t => t.TabId == focused)
        ? focused
        : Workspace.State.ActiveTabId;

    /// <summary>
    /// Store notifications reach the coalescer rather than StateHasChanged directly; it receives
    /// InvokeAsync together with Update as its callback.
    /// </summary>
    public WorkspaceTabs() => _render = new(InvokeAsync, Update);

    /// <summary>
    /// Sequence numbers are fixed per source position and repeat on every loop pass, and no keys
    /// are set, so repeated tabs are diffed by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workspace-tabs-host");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "workspace-tab-strip");
        builder.AddAttribute(4, "role", "tablist");
        builder.AddAttribute(5, "aria-label", "Open File Manager workspaces");
        // The captured strip element is passed to the JS module's enable and disable calls.
        builder.AddElementReferenceCapture(6, value => _strip = value);

        // Detached tabs cannot be activated, dragged or given a context menu; clicking them only
        // announces why.
        foreach (var tab in Workspace.DetachedTabs)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "workspace-tab workspace-tab-foreign");
            builder.AddAttribute(9, "role", "presentation");
            builder.AddAttribute(10, "title", ForeignTabLabel(tab));

            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "workspace-tab-main");
            builder.AddAttribute(14, "role", "tab");
            builder.AddAttribute(15, "data-workspace-tab", tab.TabId);
            // Each foreign tab has tabindex 0 and is its own Tab stop, unlike the roving tabindex
            // used for the active tenant's tabs.
            builder.AddAttribute(16, "tabindex", "0");
            builder.AddAttribute(17, "aria-selected", "false");
            builder.AddAttribute(18, "aria-disabled", "true");
            builder.AddAttribute(19, "title", ForeignTabLabel(tab));
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnnounceForeignTab(tab)));
            builder.OpenElement(21, "span");
            builder.AddAttribute(22, "class", "workspace-tab-icon");
            builder.AddAttribute(23, "aria-hidden", "true");
            builder.OpenComponent<Icons>(24);
            builder.AddComponentParameter(25, "Name", TabIcon(tab));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\n");
            builder.OpenElement(27, "span");
            builder.AddAttribute(28, "class", "workspace-tab-title");
            builder.AddContent(29, tab.Title);
            builder.CloseElement();
            builder.AddMarkupContent(30, "\n");
            builder.AddMarkupContent(31, "<span class=\"workspace-tab-tenant-badge\">Inactive tenant</span>");
            builder.CloseElement();

            builder.AddMarkupContent(32, "\n");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "type", "button");
            builder.AddAttribute(35, "class", "workspace-tab-close");
            builder.AddAttribute(36, "aria-label", "Close inactive tenant tab " + tab.Title);
            builder.AddAttribute(37, "title", "Close");
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseDetached(tab.TabId)));
            // Keeps the close click from bubbling past the close button.
            builder.AddEventStopPropagationAttribute(39, "onclick", true);
            builder.AddMarkupContent(40, "×");
            builder.CloseElement();

            builder.CloseElement();
        }

        // The index is captured at render time and used by DropTab and HandleTabKey, so it
        // reflects the order of the last render.
        foreach (var (tab, index) in Workspace.State.Tabs.Select((tab, index) => (tab, index)))
        {
            var isActive = tab.TabId == Workspace.State.ActiveTabId;

            builder.OpenElement(41, "div");
            // Adds a load-state class, for example Loading becomes "workspace-tab-loading".
            builder.AddAttribute(42, "class", "workspace-tab " + (isActive ? "active" : "") + " workspace-tab-" + tab.LoadState.ToString().ToLowerInvariant());
            builder.AddAttribute(43, "role", "presentation");
            builder.AddAttribute(44, "draggable", "true");
            builder.AddAttribute(45, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggingTabId = tab.TabId));
            // Dragover must have its default prevented, otherwise the browser does not fire drop
            // on this element.
            builder.AddEventPreventDefaultAttribute(46, "ondragover", true);
            // Dropping moves the dragged tab to this tab's index.
            builder.AddAttribute(47, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropTab(index)));
            builder.AddAttribute(48, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, e => OpenTabMenu(e, tab.TabId)));
            // Suppresses the browser's own context menu so only the tab menu shows.
            builder.AddEventPreventDefaultAttribute(49, "oncontextmenu", true);

            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "type", "button");
            builder.AddAttribute(52, "class", "workspace-tab-main");
            builder.AddAttribute(53, "role", "tab");
            builder.AddAttribute(54, "data-workspace-tab", tab.TabId);
            // Roving tabindex: only the focused tab, or the active tab as fallback, is reachable
            // with Tab; arrow keys move between the others.
            builder.AddAttribute(55, "tabindex", FocusedTabId == tab.TabId ? "0" : "-1");
            builder.AddAttribute(56, "aria-selected", isActive ? "true" : "false");
            builder.AddAttribute(57, "aria-controls", "workspace-active-surface");
            builder.AddAttribute(58, "title", TabAccessibleLabel(tab));
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Activate(tab.TabId)));
            // Keeps _focusedTabId in step with real focus so the next render gives this tab
            // tabindex 0.
            builder.AddAttribute(60, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () => _focusedTabId = tab.TabId));
            // HandleMouseDown closes the tab on a middle-button press.
            builder.AddAttribute(61, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e => HandleMouseDown(e, tab.TabId)));
            builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleTabKey(e, index)));
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "workspace-tab-icon");
            builder.AddAttribute(65, "aria-hidden", "true");
            builder.OpenComponent<Icons>(66);
            builder.AddComponentParameter(67, "Name", TabIcon(tab));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n");
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "workspace-tab-title");
            builder.AddContent(71, tab.Title);
            builder.CloseElement();
            // Loading shows a spinner with screen-reader text, Unavailable shows a glyph with a
            // descriptive aria-label, and other states add nothing.
            if (tab.LoadState == WorkspaceTabLoadState.Loading)
            {
                builder.AddMarkupContent(72, "<span class=\"workspace-tab-spinner\" role=\"status\"><span class=\"sr-only\">Loading</span></span>");
            }
            else if (tab.LoadState == WorkspaceTabLoadState.Unavailable)
            {
                builder.OpenElement(73, "span");
                builder.AddAttribute(74, "class", "workspace-tab-error");
                builder.AddAttribute(75, "aria-label", UnavailableLabel(tab));
                builder.AddContent(76, UnavailableGlyph(tab));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(77, "\n");
            builder.OpenElement(78, "button");
            builder.AddAttribute(79, "type", "button");
            builder.AddAttribute(80, "class", "workspace-tab-close");
            builder.AddAttribute(81, "aria-label", "Close " + tab.Title);
            builder.AddAttribute(82, "title", "Close");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(tab.TabId)));
            builder.AddEventStopPropagationAttribute(84, "onclick", true);
            builder.AddMarkupContent(85, "×");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(86, "\n");
        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        builder.AddAttribute(89, "class", "workspace-tab-overflow");
        builder.AddAttribute(90, "aria-label", "List open tabs");
        builder.AddAttribute(91, "title", "Open tabs");
        builder.AddAttribute(92, "aria-haspopup", "menu");
        builder.AddAttribute(93, "aria-expanded", _overflowOpen);
        // Dragging a tab onto the overflow button opens the menu, whose items also accept drops.
        builder.AddAttribute(94, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, OpenOverflowForDrag));
        builder.AddEventPreventDefaultAttribute(95, "ondragover", true);
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleOverflow));
        builder.AddElementReferenceCapture(97, value => _overflowButton = value);
        builder.AddMarkupContent(98, "⋯");
        builder.CloseElement();

        // The backdrop covers the page so any click outside the menu closes it through CloseMenus.
        if (_overflowOpen)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "workspace-popover-backdrop");
            builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenus));
            builder.CloseElement();

            builder.AddMarkupContent(102, "\n");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "workspace-tab-menu workspace-overflow-menu");
            builder.AddAttribute(105, "role", "menu");
            builder.AddMarkupContent(106, "<div class=\"workspace-menu-heading\">Open tabs</div>");

            // Detached tabs are listed again here as disabled items that only announce themselves.
            foreach (var tab in Workspace.DetachedTabs)
            {
                builder.OpenElement(107, "button");
                builder.AddAttribute(108, "type", "button");
                builder.AddAttribute(109, "role", "menuitem");
                builder.AddAttribute(110, "class", "workspace-overflow-foreign");
                builder.AddAttribute(111, "aria-disabled", "true");
                builder.AddAttribute(112, "title", ForeignTabLabel(tab));
                builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AnnounceForeignTab(tab)));
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "aria-hidden", "true");
                builder.OpenComponent<Icons>(116);
                builder.AddComponentParameter(117, "Name", TabIcon(tab));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(118, "\n");
                builder.OpenElement(119, "span");
                builder.AddContent(120, tab.Title);
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n");
                builder.AddMarkupContent(122, "<span class=\"workspace-menu-tenant-label\">Inactive tenant</span>");
                builder.CloseElement();
            }

            // Menu items are draggable and droppable with the same DropTab logic as the strip, so
            // tabs can be reordered from the menu.
            foreach (var (tab, index) in Workspace.State.Tabs.Select((tab, index) => (tab, index)))
            {
                builder.OpenElement(123, "button");
                builder.AddAttribute(124, "type", "button");
                builder.AddAttribute(125, "role", "menuitem");
                builder.AddAttribute(126, "class", tab.TabId == Workspace.State.ActiveTabId ? "active" : "");
                builder.AddAttribute(127, "draggable", "true");
                builder.AddAttribute(128, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => _draggingTabId = tab.TabId));
                builder.AddEventPreventDefaultAttribute(129, "ondragover", true);
                builder.AddAttribute(130, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropTab(index)));
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Activate(tab.TabId)));
                builder.OpenElement(132, "span");
                builder.AddAttribute(133, "aria-hidden", "true");
                builder.OpenComponent<Icons>(134);
                builder.AddComponentParameter(135, "Name", TabIcon(tab));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(136, "\n");
                builder.OpenElement(137, "span");
                builder.AddContent(138, tab.Title);
                builder.CloseElement();
                if (tab.LoadState == WorkspaceTabLoadState.Loading)
                {
                    builder.AddMarkupContent(139, "<span class=\"workspace-tab-spinner\" role=\"status\"><span class=\"sr-only\">Loading</span></span>");
                }
                else if (tab.LoadState == WorkspaceTabLoadState.Unavailable)
                {
                    builder.OpenElement(140, "span");
                    builder.AddAttribute(141, "class", "workspace-tab-error");
                    builder.AddAttribute(142, "aria-label", UnavailableLabel(tab));
                    builder.AddContent(143, UnavailableGlyph(tab));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The reopen item appears only when there is something to reopen; the context menu
            // shows it disabled instead.
            if (Workspace.State.RecentlyClosed.Count > 0)
            {
                builder.AddMarkupContent(144, "<div class=\"workspace-menu-separator\"></div>\n");
                builder.OpenElement(145, "button");
                builder.AddAttribute(146, "type", "button");
                builder.AddAttribute(147, "role", "menuitem");
                builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenClosed));
                builder.AddContent(149, "Reopen recently closed tab");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The context menu is bound to the captured id, so its actions act on the right-clicked
        // tab, not on the active one.
        if (_contextTabId is { } contextId)
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "workspace-popover-backdrop");
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenus));
            builder.CloseElement();

            builder.AddMarkupContent(153, "\n");
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "workspace-tab-menu workspace-context-menu");
            builder.AddAttribute(156, "role", "menu");
            // Invariant culture keeps a dot as decimal separator, so 12.5 becomes "12.5px" rather
            // than "12,5px" under other locales.
            builder.AddAttribute(157, "style", string.Create(CultureInfo.InvariantCulture, $"left:{_contextX}px;top:{_contextY}px;"));

            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "type", "button");
            builder.AddAttribute(160, "role", "menuitem");
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close(contextId)));
            builder.AddContent(162, "Close");
            builder.CloseElement();

            builder.AddMarkupContent(163, "\n");
            builder.OpenElement(164, "button");
            builder.AddAttribute(165, "type", "button");
            builder.AddAttribute(166, "role", "menuitem");
            // Disabled when one or no tab is open, since there would be nothing else to close.
            builder.AddAttribute(167, "disabled", Workspace.State.Tabs.Count <= 1);
            builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseOthers(contextId)));
            builder.AddContent(169, "Close other tabs");
            builder.CloseElement();

            builder.AddMarkupContent(170, "\n");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "type", "button");
            builder.AddAttribute(173, "role", "menuitem");
            builder.AddAttribute(174, "disabled", !HasTabsToRight(contextId));
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CloseToRight(contextId)));
            builder.AddContent(176, "Close tabs to the right");
            builder.CloseElement();

            builder.AddMarkupContent(177, "\n<div class=\"workspace-menu-separator\"></div>\n");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "type", "button");
            builder.AddAttribute(180, "role", "menuitem");
            builder.AddAttribute(181, "disabled", Workspace.State.RecentlyClosed.Count == 0);
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReopenClosed));
            builder.AddContent(183, "Reopen recently closed tab");
            builder.CloseElement();

            builder.AddMarkupContent(184, "\n");
            builder.OpenElement(185, "button");
            builder.AddAttribute(186, "type", "button");
            builder.AddAttribute(187, "role", "menuitem");
            builder.AddAttribute(188, "disabled", !CanMoveLeft(contextId));
            builder.AddAttribute(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveBy(contextId, -1)));
            builder.AddContent(190, "Move left");
            builder.CloseElement();

            builder.AddMarkupContent(191, "\n");
            builder.OpenElement(192, "button");
            builder.AddAttribute(193, "type", "button");
            builder.AddAttribute(194, "role", "menuitem");
            builder.AddAttribute(195, "disabled", !CanMoveRight(contextId));
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveBy(contextId, 1)));
            builder.AddContent(197, "Move right");
            builder.CloseElement();

            // Offered only when the tab has a non-empty SiteUrl; CopyLocationLink checks the URL
            // again before copying.
            if (!string.IsNullOrEmpty(Workspace.State.Tabs.FirstOrDefault(t => t.TabId == contextId)?.SiteUrl))
            {
                builder.AddMarkupContent(198, "<div class=\"workspace-menu-separator\"></div>\n");
                builder.OpenElement(199, "button");
                builder.AddAttribute(200, "type", "button");
                builder.AddAttribute(201, "role", "menuitem");
                builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyLocationLink(contextId)));
                builder.AddContent(203, "Copy location link");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Visually hidden polite live region that reads out _announcement after closes and
        // foreign-tab clicks.
        builder.OpenElement(204, "span");
        builder.AddAttribute(205, "class", "sr-only");
        builder.AddAttribute(206, "aria-live", "polite");
        builder.AddContent(207, _announcement);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Seeds roving focus with the active tab and subscribes to store changes; DisposeAsync removes
    /// the subscription.
    /// </summary>
    protected override void OnInitialized()
    {
        _focusedTabId = Workspace.State.ActiveTabId;
        Workspace.OnChange += OnWorkspaceChanged;
    }

    /// <summary>
    /// On first render, imports the module and enables the strip; on every render, scrolls the
    /// active tab into view if it changed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-layout.js");
                await _module.InvokeVoidAsync("enableWorkspaceTabStrip", _strip);
            }
            catch
            {
            }
        }

        // Example: if the active tab changes from A to B, the strip scrolls once; later renders
        // with B still active skip the call. If the import failed, _module stays null and no
        // scrolling happens.
        if (_module is not null && Workspace.State.ActiveTabId is { } active &&
            active != _lastVisibleActiveTabId)
        {
            _lastVisibleActiveTabId = active;
            try
            {
                await _module.InvokeVoidAsync("scrollWorkspaceTabIntoView", active.ToString());
            }
            catch
            {
            }
        }
    }

    private void OnWorkspaceChanged() => _render.Notify();

    /// <summary>
    /// Runs as the coalescer's callback: it clears a context menu whose tab is gone and moves focus
    /// to the active tab when the focused tab was removed, then re-renders.
    /// </summary>
    private void Update()
    {
        if (_contextTabId is { } id && Workspace.State.Tabs.All(t => t.TabId != id))
            _contextTabId = null;
        if (_focusedTabId is { } focused && Workspace.State.Tabs.All(t => t.TabId != focused))
            _focusedTabId = Workspace.State.ActiveTabId;
        StateHasChanged();
    }

    /// <summary>
    /// Surface kinds other than RecycleBin and Storage all use the folder icon.
    /// </summary>
    private static string TabIcon(WorkspaceTabState tab) => tab.Kind switch
    {
        WorkspaceSurfaceKind.RecycleBin => "trash",
        WorkspaceSurfaceKind.Storage => "chart",
        _ => "folder"
    };

    /// <summary>
    /// Tenant ids are compared case-insensitively, and a null tenant list counts as empty. With no
    /// match, the raw id is used, for example title "Docs" and id "t1" give "Docs — inactive
    /// tenant: t1. Switch tenants to use this tab."
    /// </summary>
    private string ForeignTabLabel(WorkspaceTabState tab)
    {
        var name = (TenantSessions.AvailableTenants ?? Array.Empty<TenantAccountDescriptor>())
            .FirstOrDefault(t => string.Equals(t.TenantId, tab.Identity.TenantId, StringComparison.OrdinalIgnoreCase))
            ?.FriendlyName;
        return tab.Title + " — inactive tenant: " + (name ?? tab.Identity.TenantId) + ". Switch tenants to use this tab.";
    }

    private void AnnounceForeignTab(WorkspaceTabState tab) =>
        _announcement = ForeignTabLabel(tab);

    /// <summary>
    /// Closes through a direct store method rather than a command, then announces the close.
    /// </summary>
    private void CloseDetached(Guid tabId)
    {
        Workspace.CloseDetachedTab(tabId);
        _announcement = "Inactive tenant tab closed.";
    }

    /// <summary>
    /// Groups error codes by kind for the visible glyph; unknown or missing codes show "!".
    /// </summary>
    private static string UnavailableGlyph(WorkspaceTabState tab) => tab.RecoverableErrorCode switch
    {
        "site-forbidden" or "library-forbidden" or "folder-forbidden" => "🔒",
        "site-missing" or "library-missing" or "folder-missing" => "⊠",
        _ => "!"
    };

    /// <summary>
    /// Unlike the glyph, folder-missing gets its own wording, separate from missing sites and
    /// libraries.
    /// </summary>
    private static string UnavailableLabel(WorkspaceTabState tab) => tab.RecoverableErrorCode switch
    {
        "site-forbidden" or "library-forbidden" or "folder-forbidden" => "Permission may have changed",
        "site-missing" or "library-missing" => "Location no longer exists",
        "folder-missing" => "Folder no longer exists",
        _ => "Unavailable"
    };

    private void ToggleOverflow()
    {
        _overflowOpen = !_overflowOpen;
        _contextTabId = null;
    }

    /// <summary>
    /// Opens only during a tab drag that started here, so other drags over the button are ignored.
    /// </summary>
    private void OpenOverflowForDrag()
    {
        if (_draggingTabId is null)
            return;
        _overflowOpen = true;
        _contextTabId = null;
    }

    private void CloseMenus()
    {
        _overflowOpen = false;
        _contextTabId = null;
    }

    private void OpenTabMenu(MouseEventArgs e, Guid tabId)
    {
        _overflowOpen = false;
        _contextTabId = tabId;
        _contextX = e.ClientX;
        _contextY = e.ClientY;
    }

    /// <summary>
    /// Menus close and focus is recorded before the command runs, so the render caused by the
    /// change already gives this tab tabindex 0; DOM focus then moves through JS.
    /// </summary>
    private async Task Activate(Guid tabId)
    {
        CloseMenus();
        _focusedTabId = tabId;
        await Workspace.ExecuteAsync(new ActivateWorkspaceTab(tabId));
        await FocusTabAsync(tabId);
    }

    /// <summary>
    /// The title is read before closing because the tab is gone afterwards. Example: closing
    /// "Reports" while "Docs" becomes active announces "Reports closed. Docs active."; if no tab is
    /// active, focus moves to the overflow button.
    /// </summary>
    private async Task Close(Guid tabId)
    {
        var title = Workspace.State.Tabs.FirstOrDefault(t => t.TabId == tabId)?.Title ?? "Tab";
        CloseMenus();
        await Workspace.ExecuteAsync(new CloseWorkspaceTab(tabId));
        _announcement = title + " closed. " +
            (Workspace.ActiveTab is null ? "Choose another location." : Workspace.ActiveTab.Title + " active.");
        if (Workspace.State.ActiveTabId is { } active)
        {
            _focusedTabId = active;
            await FocusTabAsync(active);
        }
        else
        {
            _focusedTabId = null;
            await FocusOverflowAsync();
        }
    }

    private async Task CloseOthers(Guid tabId)
    {
        CloseMenus();
        await Workspace.ExecuteAsync(new CloseOtherWorkspaceTabs(tabId));
    }

    private async Task CloseToRight(Guid tabId)
    {
        CloseMenus();
        await Workspace.ExecuteAsync(new CloseWorkspaceTabsToRight(tabId));
    }

    private async Task ReopenClosed()
    {
        CloseMenus();
        await Workspace.ExecuteAsync(new ReopenClosedWorkspaceTab());
    }

    /// <summary>
    /// The drag id is cleared before awaiting the move, so a second drop cannot reuse it; a drop
    /// with no drag in progress does nothing.
    /// </summary>
    private async Task DropTab(int targetIndex)
    {
        if (_draggingTabId is not { } id)
            return;
        _draggingTabId = null;
        await Workspace.ExecuteAsync(new MoveWorkspaceTab(id, targetIndex));
    }

    private async Task HandleMouseDown(MouseEventArgs e, Guid tabId)
    {
        // Button 1 is the middle mouse button, which closes the tab as in common browser tab
        // strips.
        if (e.Button == 1)
            await Close(tabId);
    }

    /// <summary>
    /// Ctrl+Shift+Left/Right reorders, Enter or Space activates, Delete closes, and arrows, Home
    /// and End move focus without activating.
    /// </summary>
    private async Task HandleTabKey(KeyboardEventArgs e, int index)
    {
        if (Workspace.State.Tabs.Count == 0)
            return;
        if (e.CtrlKey && e.ShiftKey && e.Key is "ArrowLeft" or "ArrowRight")
        {
            var delta = e.Key == "ArrowLeft" ? -1 : 1;
            var tabId = Workspace.State.Tabs[index].TabId;
            await MoveBy(tabId, delta);
            // Focus follows the moved tab so repeated Ctrl+Shift presses keep moving the same tab.
            await FocusOnlyAsync(tabId);
            return;
        }
        if (e.Key is "Enter" or " ")
        {
            await Activate(Workspace.State.Tabs[index].TabId);
            return;
        }
        if (e.Key == "Delete")
        {
            await Close(Workspace.State.Tabs[index].TabId);
            return;
        }
        // Arrows wrap around; with 3 tabs, ArrowLeft at index 0 gives (0 - 1 + 3) % 3 = 2, the
        // last tab.
        int next = e.Key switch
        {
            "ArrowLeft" => (index - 1 + Workspace.State.Tabs.Count) % Workspace.State.Tabs.Count,
            "ArrowRight" => (index + 1) % Workspace.State.Tabs.Count,
            "Home" => 0,
            "End" => Workspace.State.Tabs.Count - 1,
            _ => -1
        };
        // -1 marks keys that are not handled, which are left alone.
        if (next >= 0)
            await FocusOnlyAsync(Workspace.State.Tabs[next].TabId);
    }

    /// <summary>
    /// Looks up the tab's current index and asks the store to move it by delta; an unknown id
    /// completes without any command.
    /// </summary>
    private Task MoveBy(Guid tabId, int delta)
    {
        var index = Workspace.State.Tabs.FindIndex(tab => tab.TabId == tabId);
        return index < 0 ? Task.CompletedTask : Workspace.ExecuteAsync(new MoveWorkspaceTab(tabId, index + delta));
    }

    /// <summary>
    /// True only when the tab exists and is not first; used to disable "Move left".
    /// </summary>
    private bool CanMoveLeft(Guid tabId) =>
        Workspace.State.Tabs.FindIndex(tab => tab.TabId == tabId) > 0;

    private bool CanMoveRight(Guid tabId)
    {
        var index = Workspace.State.Tabs.FindIndex(tab => tab.TabId == tabId);
        return index >= 0 && index < Workspace.State.Tabs.Count - 1;
    }

    /// <summary>
    /// Writes the URL through the browser Clipboard API and reports the result with a toast; a
    /// failure is logged as a warning, not rethrown.
    /// </summary>
    private async Task CopyLocationLink(Guid tabId)
    {
        var url = Workspace.State.Tabs.FirstOrDefault(t => t.TabId == tabId)?.SiteUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;
        CloseMenus();
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", url);
            Toasts.Info("Location link copied");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Workspace location link copy failed");
            Toasts.Error("Copy failed");
        }
    }

    /// <summary>
    /// Imports the module lazily if the first-render import has not set it; any JS failure is
    /// ignored and focus simply stays where it is.
    /// </summary>
    private async Task FocusTabAsync(Guid tabId)
    {
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-layout.js");
            await _module.InvokeVoidAsync("focusWorkspaceTab", tabId.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Moves keyboard focus without activating the tab; StateHasChanged updates the roving tabindex
    /// before DOM focus moves.
    /// </summary>
    private async Task FocusOnlyAsync(Guid tabId)
    {
        _focusedTabId = tabId;
        StateHasChanged();
        await FocusTabAsync(tabId);
    }

    /// <summary>
    /// Used when closing leaves no active tab, so keyboard focus is not lost with the removed
    /// element.
    /// </summary>
    private async Task FocusOverflowAsync()
    {
        try
        {
            await _overflowButton.FocusAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Joins the non-blank site, library and path, for example "Docs" with site "Team", library
    /// "Shared" and a blank path gives "Docs — Team / Shared".
    /// </summary>
    private static string TabAccessibleLabel(WorkspaceTabState tab)
    {
        var context = string.Join(" / ", new[] { tab.SiteName, tab.LibraryName, tab.Navigation.CurrentPath }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
        return string.IsNullOrWhiteSpace(context) ? tab.Title : tab.Title + " — " + context;
    }

    /// <summary>
    /// Same test as CanMoveRight: the tab exists and is not last.
    /// </summary>
    private bool HasTabsToRight(Guid tabId)
    {
        var index = Workspace.State.Tabs.FindIndex(tab => tab.TabId == tabId);
        return index >= 0 && index < Workspace.State.Tabs.Count - 1;
    }

    /// <summary>
    /// Unsubscribes first so no more store notifications arrive, disposes the coalescer, then
    /// disables the strip and releases the module; JS errors here, such as when the page is already
    /// gone, are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Workspace.OnChange -= OnWorkspaceChanged;
        _render.Dispose();
        if (_module is not null)
        {
            try
            {
                await _module.InvokeVoidAsync("disableWorkspaceTabStrip", _strip);
            }
            catch
            {
            }
            try
            {
                await _module.DisposeAsync();
            }
            catch
            {
            }
        }
    }
}
