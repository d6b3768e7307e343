/*
 * Hosts the application's root layout. Until sign-in it renders only the login screen. Afterwards
 * it renders the full shell: top bar, scope rail, workspace header, content surface, dock, footer,
 * and root-level drawers, dialogs and listeners. Sign-in and sign-out go through the tenant
 * session coordinator, and the _authenticated flag they set decides which branch BuildRenderTree
 * draws. After the first authenticated render, OnAfterRenderAsync checks once for an
 * unacknowledged crash from an earlier session and applies the stored theme and UI mode through
 * JavaScript modules. Shortcut, state and navigation events are subscribed in OnInitialized,
 * turned into workspace commands or navigation, and removed again in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using FenneRia.Async;
using FenneRia.Common;
using FenneRia.Components.Auth;
using FenneRia.Components.Chrome;
using FenneRia.Components.Common;
using FenneRia.Components.FileManager.Search;
using FenneRia.Components.Jobs;
using FenneRia.Feedback.Common;
using FenneRia.Services;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Feedback;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Time;
using FenneRia.State;
using FenneRia.UI.Feedback.Components;

namespace FenneRia;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Chooses between the login screen and the app shell in BuildRenderTree. It is set only after
    /// the startup tenant session is initialized, and cleared only after a session has been ended
    /// successfully.
    /// </summary>
    private bool _authenticated = false;
    /// <summary>
    /// Captured from the rendered RenderCrashBoundary by a reference capture. It stays null until
    /// the shell has rendered once, which is why RecoverFromRenderCrash uses a null-conditional
    /// call.
    /// </summary>
    private RenderCrashBoundary? _renderCrashBoundary;
    /// <summary>
    /// Holds the crash from an earlier session that still awaits a decision. While it is non-null
    /// the crash report dialog is rendered, and every Send, Save or Discard path ends by setting it
    /// back to null.
    /// </summary>
    private FenneRia.Services.Services.Feedback.PendingCrashPrompt? _pendingCrash;
    /// <summary>
    /// Set before the crash-prompt lookup is awaited, so a second render during that await cannot
    /// start another lookup. It is never reset, so signing out and in again does not repeat the
    /// check.
    /// </summary>
    private bool _crashPromptChecked;
    /// <summary>
    /// Receives every AppState change notification. It was given this component's InvokeAsync and
    /// StateHasChanged, and it is disposed together with the event subscriptions.
    /// </summary>
    private readonly RenderCoalescer _render;
    /// <summary>
    /// Guards the one-time theme and UI-mode application in OnAfterRenderAsync. It is never reset,
    /// so both are applied once for the lifetime of this layout instance.
    /// </summary>
    private bool _themeApplied;

    /// <summary>
    /// Supplied by the router. When it is null, a null page type is passed to
    /// HidesScopeRailAttribute.IsHidden.
    /// </summary>
    [CascadingParameter]
    private RouteData? RouteData { get; set; }

    /// <summary>
    /// True when the current route's page hides the scope rail. The sidebar,
    /// the workspace header and the dock are then not rendered.
    /// </summary>
    private bool CurrentRouteHidesScopeRail =>
        HidesScopeRailAttribute.IsHidden(RouteData?.PageType);

    /// <summary>
    /// Rebuilt on every access from AppIdentity.DataRoot. Both the Send fallback and the Save path
    /// write reports here.
    /// </summary>
    private static string SavedReportsDirectory =>
        Path.Combine(AppIdentity.DataRoot, "feedback", "saved-reports");

    /// <summary>
    /// StateHasChanged is passed as a method group, so the coalescer can only trigger re-renders of
    /// this instance, and only through the dispatcher it was given.
    /// </summary>
    public MainLayout()
    {
        // InvokeAsync and StateHasChanged are instance methods of ComponentBase, so both delegates
        // can be bound here in the constructor before any parameters are set.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    /// <summary>
    /// Draws one of two trees. The unauthenticated tree holds only LoginScreen. The authenticated
    /// tree holds the shell plus root-level overlays. ShutdownOverlay is added after both branches,
    /// so it is present in either state.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (!_authenticated)
        {
            // OnAuthenticated is wired as the success callback. The shell appears only after that
            // handler sets _authenticated and re-renders.
            __builder.OpenComponent<LoginScreen>(0);
            __builder.AddComponentParameter(1, nameof(LoginScreen.OnLoginSuccess), Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnAuthenticated));
            __builder.CloseComponent();
        }
        else
        {
            // The outer column stacks TopBar, the middle row holding rail, header, content and
            // dock, and FooterBar to fill the screen height.
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "flex flex-col h-screen");
            __builder.AddAttribute(4, "style", "background-color: var(--bg-app);");

                __builder.OpenComponent<TopBar>(5);
                // TopBar and ScopeRail both sign out through OnSignedOut. A failed session end
                // therefore leaves the user in the shell whichever control was used.
                __builder.AddComponentParameter(6, nameof(TopBar.OnSignOut), Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnSignedOut));
                __builder.CloseComponent();

                __builder.AddMarkupContent(7, "\r\n\r\n        ");
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "flex flex-1 overflow-hidden relative");

                    // Collapsible sidebar wrapper
                    __builder.OpenElement(10, "div");
                    // For routes that hide the rail, the ScopeRail stays in the tree and only its
                    // wrapper is set to display:none. The header and the dock, by contrast, are
                    // not rendered at all for those routes.
                    __builder.AddAttribute(11, "style", (
        CurrentRouteHidesScopeRail ? "display:none;" : "display:flex;"
    ) + "overflow:hidden;flex-shrink:0;");

                        __builder.OpenComponent<ScopeRail>(12);
                        __builder.AddComponentParameter(13, nameof(ScopeRail.OnSignOut), Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnSignedOut));
                        __builder.CloseComponent();
                    
                    __builder.CloseElement();
                    __builder.AddMarkupContent(14, "\r\n            ");

                    __builder.OpenElement(15, "div");
                    __builder.AddAttribute(16, "class", "flex-1 flex flex-col overflow-hidden min-w-0");
                    {
                        // Routes that hide the scope rail get no header.
                        
                    if (!CurrentRouteHidesScopeRail)
                        {
                            // Route-owned header, rendered only when the workspace
                            // header policy allows it for the current layout and tab.
                            if (WorkspaceViewHeaderPolicy.ShouldRender(
                                    Workspace.LayoutMode,
                                    Workspace.ActiveTab?.Kind))
                            {
                                // The header row renders only when the route shows the rail and
                                // WorkspaceViewHeaderPolicy.ShouldRender accepts the current
                                // layout mode and active tab kind. A null active tab passes a null
                                // kind to the policy.
                                __builder.OpenElement(17, "div");
                                __builder.AddAttribute(18, "class", "view-header workspace-view-header");
                                __builder.AddAttribute(19, "style", "border-bottom:1px solid var(--border-primary);");

                                // View tabs appear in the header only in SingleView layout. The
                                // toolbar and both section outlets render in every layout that
                                // shows the header.
                                if (Workspace.LayoutMode == WorkspaceLayoutMode.SingleView)
                                {
                                    __builder.OpenComponent<ViewTabs>(20);
                                    __builder.CloseComponent();
                                }

                                __builder.OpenComponent<WorkspaceToolbar>(21);
                                __builder.CloseComponent();

                                __builder.AddMarkupContent(22, "\r\n                        ");

                                // Pages fill these outlets through Blazor section content under
                                // the names "view-context" and "view-actions". A page that
                                // supplies none leaves the outlet empty.
                                __builder.OpenComponent<Microsoft.AspNetCore.Components.Sections.SectionOutlet>(23);
                                __builder.AddComponentParameter(24, "SectionName", "view-context");
                                __builder.CloseComponent();

                                __builder.AddMarkupContent(25, "\r\n                        ");
                                __builder.OpenElement(26, "div");
                                __builder.AddAttribute(27, "class", "view-header-actions");

                                __builder.OpenComponent<Microsoft.AspNetCore.Components.Sections.SectionOutlet>(28);
                                __builder.AddComponentParameter(29, "SectionName", "view-actions");
                                __builder.CloseComponent();
                                __builder.CloseElement();

                                __builder.CloseElement();
                            }
                        }

                        __builder.OpenElement(30, "div");
                        __builder.AddAttribute(31, "class", "workspace-frame flex-1 overflow-hidden min-h-0");

                            // Main content area
                            __builder.OpenElement(32, "div");
                            // This element id is a fixed string. Code that looks the element up by
                            // id depends on it staying unchanged.
                            __builder.AddAttribute(33, "id", "workspace-active-surface");
                            __builder.AddAttribute(34, "class", "file-grid flex-1 overflow-auto relative");
                            __builder.AddAttribute(35, "style", "background-color: var(--bg-content, var(--bg-panel-inset));");

                                // Wrap the body in the render-crash boundary so a render fault
                                // shows the recoverable fallback instead of killing the window.
                                __builder.OpenComponent<RenderCrashBoundary>(36);
                                // The body fragment checks its cases in order. First it shows the
                                // unavailable card for an active tab marked Unavailable. Next it
                                // shows the empty state once the workspace is initialized with no
                                // active tab. Otherwise it shows the routed Body. Each early
                                // return ends the fragment, so Body is not rendered in the first
                                // two cases.
                                __builder.AddAttribute(37, nameof(RenderCrashBoundary.ChildContent), (RenderFragment)((__builder2) =>
                                {
                                    // When the scope rail is hidden, neither the
                                    // unavailable-location card nor the empty state renders.
                                    
                                    if (!CurrentRouteHidesScopeRail)
                                    {
                                        // The active tab is read once into a local. The title, the
                                        // message and the button lambdas then all use the same tab
                                        // instance for this render.
                                        var unavailable = Workspace.ActiveTab;
                                    
                                        if (unavailable is not null &&
                                unavailable.LoadState == WorkspaceTabLoadState.Unavailable)
                                        {
                                            __builder2.OpenElement(38, "div");
                                            __builder2.AddAttribute(39, "class", "workspace-unavailable");
                                            __builder2.AddAttribute(40, "role", "alert");
                                            __builder2.AddMarkupContent(41, "<span class=\"workspace-unavailable-icon\" aria-hidden=\"true\">!</span>\r\n                                        ");

                                            __builder2.OpenElement(42, "h1");
                                            __builder2.AddContent(43, unavailable.Title);
                                            __builder2.AddContent(44, " is unavailable");
                                            __builder2.CloseElement();

                                            __builder2.AddMarkupContent(45, "\r\n                                        ");
                                            __builder2.OpenElement(46, "p");
                                            // The tab's RecoverableErrorCode picks the paragraph
                                            // text through UnavailableMessage. A null or
                                            // unrecognised code gets the generic restore message.
                                            __builder2.AddContent(47, UnavailableMessage(unavailable.RecoverableErrorCode));
                                            __builder2.CloseElement();

                                            __builder2.AddMarkupContent(48, "\r\n                                        ");
                                            __builder2.OpenElement(49, "div");

                                            __builder2.OpenElement(50, "button");
                                            __builder2.AddAttribute(51, "type", "button");
                                            __builder2.AddAttribute(52, "class", "primary");
                                            __builder2.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(53, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, RetryUnavailable));
                                            __builder2.AddContent(54, "Retry");
                                            __builder2.CloseElement();

                                            __builder2.AddMarkupContent(55, "\r\n                                            ");
                                            __builder2.OpenElement(56, "button");
                                            __builder2.AddAttribute(57, "type", "button");
                                            __builder2.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(58, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ChooseAnotherLocation));
                                            __builder2.AddContent(59, "Choose location");
                                            __builder2.CloseElement();

                                            // The SharePoint button renders only when the tab has
                                            // a non-blank SiteUrl. That check is what makes the
                                            // null-forgiving access in its click lambda hold.
                                            if (!string.IsNullOrWhiteSpace(unavailable.SiteUrl))
                                            {
                                                __builder2.OpenElement(60, "button");
                                                __builder2.AddAttribute(61, "type", "button");
                                                __builder2.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(62, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenUnavailableInSharePoint(unavailable.SiteUrl!)));
                                                __builder2.AddMarkupContent(63, "\r\n                                                    Open SharePoint\r\n                                                ");
                                                __builder2.CloseElement();
                                            }

                                            // Closing the tab from the card is offered only in
                                            // SingleView layout. Retry and Choose location are
                                            // offered in every layout.
                                            if (Workspace.LayoutMode == WorkspaceLayoutMode.SingleView)
                                            {
                                                __builder2.OpenElement(64, "button");
                                                __builder2.AddAttribute(65, "type", "button");
                                                __builder2.AddAttribute<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(66, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => CloseUnavailable(unavailable.TabId)));
                                                __builder2.AddContent(67, "Close tab");
                                                __builder2.CloseElement();
                                            }

                                            __builder2.CloseElement();
                                            __builder2.CloseElement();
                                            return;
                                        }

                                        // Requiring IsInitialized keeps the "Choose a library"
                                        // empty state from showing while the workspace has not yet
                                        // loaded its tabs.
                                        if (Workspace.IsInitialized && Workspace.ActiveTab is null)
                                        {
                                            __builder2.OpenComponent<EmptyState>(68);
                                            __builder2.AddComponentParameter(69, "Title", "Choose a library");
                                            __builder2.AddComponentParameter(70, "Body", "Open a library, recycle bin, or Storage scope from the sidebar or the + menu.");
                                            __builder2.CloseComponent();
                                            return;
                                        }
                                    }
                                
                                    __builder2.AddContent(71, Body);
                                }));
                                // When a render throws inside the boundary, RenderCrashFallback
                                // receives the exception. Its OnRecover callback calls
                                // RecoverFromRenderCrash, which asks the captured boundary to
                                // recover and render the body again.
                                __builder.AddAttribute(72, nameof(RenderCrashBoundary.ErrorContent), (RenderFragment<Exception>)(renderException => (__builder2) => {
                                    __builder2.OpenComponent<RenderCrashFallback>(73);
                                    __builder2.AddComponentParameter(74, "Exception", renderException);
                                    __builder2.AddComponentParameter(75, "OnRecover", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, RecoverFromRenderCrash));
                                    __builder2.CloseComponent();
                                }));
                                // This reference capture is the only place _renderCrashBoundary is
                                // assigned.
                                __builder.AddComponentReferenceCapture(76, __value => _renderCrashBoundary = (global::FenneRia.Components.Common.RenderCrashBoundary)__value);
                                __builder.CloseComponent();
                            __builder.CloseElement();

                            
                    if (!CurrentRouteHidesScopeRail)
                            {
                                // The dock is omitted entirely on routes that hide the scope rail,
                                // matching the header rule above.
                                __builder.OpenComponent<WorkspaceDock>(77);
                                __builder.CloseComponent();
                            }
                        
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(78, "\r\n\r\n        ");

                // Footer status bar
                __builder.OpenComponent<FooterBar>(79);
                __builder.CloseComponent();

            __builder.CloseElement();

            // Toasts
            __builder.OpenComponent<ToastContainer>(80);
            __builder.CloseComponent();

            __builder.AddMarkupContent(81, "\r\n    ");

            // Log viewer drawer
            __builder.OpenComponent<LogDrawer>(82);
            __builder.CloseComponent();

            __builder.AddMarkupContent(83, "\r\n    ");

            // Jobs drawer
            __builder.OpenComponent<JobsDrawer>(84);
            __builder.CloseComponent();

            __builder.AddMarkupContent(85, "\r\n    ");

            // Feedback surfaces, hosted at the app root.
            __builder.OpenComponent<FeedbackHost>(86);
            __builder.CloseComponent();

            __builder.AddMarkupContent(87, "\r\n    ");

            // Advanced Search workspace, mounted at the root so it is reachable
            // on any page.
            __builder.OpenComponent<AdvancedSearchWorkspace>(88);
            __builder.CloseComponent();

            __builder.AddMarkupContent(89, "\r\n    ");

            // Global right-click context menu
            __builder.OpenComponent<ContextMenu>(90);
            __builder.CloseComponent();

            __builder.AddMarkupContent(91, "\r\n    ");

            // Global keyboard shortcut listener
            __builder.OpenComponent<KeyboardShortcutsListener>(92);
            __builder.CloseComponent();

            __builder.AddMarkupContent(93, "\r\n    ");

            // Modal shown when a previous session ended unexpectedly.
            __builder.OpenComponent<CrashRecoveryModal>(94);
            // CrashRecoveryModal is always in the authenticated tree. The separate
            // CrashReportDialog below depends on _pendingCrash.
            __builder.CloseComponent();

            // Next-launch crash prompt: Send, Save locally and Discard each
            // acknowledge the prompt so it is not shown again.
            
            if (_pendingCrash is not null)
            {
                // IsOpen is always passed as true. The dialog closes by leaving the tree when
                // AcknowledgeCrashAsync clears _pendingCrash and re-renders, not by toggling this
                // parameter.
                __builder.OpenComponent<CrashReportDialog>(95);
                __builder.AddComponentParameter(96, "Summary", _pendingCrash.Summary);
                __builder.AddComponentParameter(97, "IsOpen", true);
                __builder.AddComponentParameter(98, "OnSend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleCrashSendAsync));
                __builder.AddComponentParameter(99, "OnSaveLocally", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleCrashSaveAsync));
                __builder.AddComponentParameter(100, "OnDiscard", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, HandleCrashDiscardAsync));
                __builder.CloseComponent();
            }
        }

        // Sits outside the authentication branch, so it renders on the login screen as well as in
        // the shell.
        __builder.OpenComponent<ShutdownOverlay>(101);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Both the workspace store and the tenant session coordinator route navigation requests to the
    /// same handler. Each subscription made here has a matching removal in Dispose, so the two
    /// lists must be kept in step when either changes.
    /// </summary>
    protected override void OnInitialized()
    {
        State.OnChange += OnStateChanged;
        Workspace.NavigationRequested += OnWorkspaceNavigationRequested;
        TenantSessions.NavigationRequested += OnWorkspaceNavigationRequested;
        TenantSessions.AuthenticationRequired += OnTenantAuthenticationRequired;

        Shortcuts.OnWorkspaceNextTab += NextWorkspaceTab;
        Shortcuts.OnWorkspacePreviousTab += PreviousWorkspaceTab;
        Shortcuts.OnWorkspaceCloseTab += CloseActiveWorkspaceTab;
        Shortcuts.OnWorkspaceReopenTab += ReopenWorkspaceTab;
        Shortcuts.OnWorkspaceDetailsView += SetDetailsView;
        Shortcuts.OnWorkspaceTreeView += SetTreeView;
        Shortcuts.OnWorkspaceListView += SetListView;
        Shortcuts.OnWorkspaceIconsView += SetIconsView;
        Shortcuts.OnFilesToggleDrawer += TogglePropertiesPanel;
        Shortcuts.OnFilesEscape += DismissTemporaryPanel;
    }

    /// <summary>
    /// Does nothing until the user is authenticated. The first authenticated render then runs, in
    /// order, the crash-prompt lookup, the theme and the UI mode. The early return on _themeApplied
    /// also skips the UI mode, so both are applied together exactly once.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_authenticated)
        {
            return;
        }

        // Once per startup, show any unacknowledged crash from a previous
        // session.
        if (!_crashPromptChecked)
        {
            _crashPromptChecked = true;
            try
            {
                // Any exception from the lookup is only logged, so startup continues without a
                // prompt.
                _pendingCrash = await PendingCrashPrompt.GetUnacknowledgedAsync(CancellationToken.None);
                if (_pendingCrash is not null)
                {
                    // A re-render has to be requested explicitly here, because OnAfterRenderAsync
                    // does not render again after it completes.
                    StateHasChanged();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Next-launch crash-prompt check failed");
            }
        }

        // Apply the persisted theme once, after authentication.
        if (_themeApplied)
        {
            return;
        }

        _themeApplied = true;
        try
        {
            // The stored "theme" setting, which may be null, goes through ThemePolicy.Resolve
            // before it reaches the applyTheme function in theme.js.
            var theme = FenneRia.State.ThemePolicy.Resolve(Settings.Get("theme"));
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/theme.js");
            await module.InvokeVoidAsync("applyTheme", theme);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Theme apply at startup failed");
        }

        // Apply persisted UI mode ("basic" | "advanced") so the
        // attribute is set before the user interacts with the app.
        try
        {
            // A missing "uiMode" setting falls back to "basic" before it is passed to applyUiMode
            // in ui-mode.js. A JavaScript failure is logged and does not stop startup.
            var mode = Settings.Get("uiMode") ?? "basic";
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/ui-mode.js");
            await module.InvokeVoidAsync("applyUiMode", mode);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "UI mode apply at startup failed");
        }
    }

    /// <summary>
    /// The startup session is awaited before the flag is set. If InitializeStartupSessionAsync
    /// throws, _authenticated stays false and the login screen remains.
    /// </summary>
    private async Task OnAuthenticated()
    {
        // Start the first tenant session, then show the app shell.
        await TenantSessions.InitializeStartupSessionAsync(default);
        _authenticated = true;
        StateHasChanged();
    }

    private async Task OnSignedOut()
    {
        // The result is checked before any local state changes. A failed end keeps the shell and
        // shows the coordinator's error, or a fallback message when that error is null.
        var result = await TenantSessions.EndSessionAsync(default);

        if (!result.Succeeded)
        {
            Toasts.Error(result.Error ?? "Could not sign out safely.");
            // Stay authenticated when the session could not be ended.
            return;
        }

        // Clearing the pending crash hides its dialog behind the login screen. Because
        // _crashPromptChecked stays true, the prompt is not looked up again on the next sign-in.
        _pendingCrash = null;
        _authenticated = false;
        StateHasChanged();
    }

    /// <summary>
    /// Raised by the coordinator when the session can no longer authenticate. The work runs through
    /// InvokeAsync so the state change and re-render happen on this component's dispatcher. The
    /// returned task is not awaited, so the handler returns at once.
    /// </summary>
    private void OnTenantAuthenticationRequired()
    {
        // The session can no longer authenticate: end it and return to the
        // sign-in screen.
        InvokeAsync(async () =>
        {
            var result = await TenantSessions.EndSessionAsync(default);
            if (!result.Succeeded)
            {
                // As with a manual sign-out, a session that cannot be ended safely keeps the user
                // in the shell and only reports the error.
                Toasts.Error(result.Error ?? "Could not end the current tenant session safely.");
                return;
            }

            _authenticated = false;
            StateHasChanged();
        });
    }

    /// <summary>
    /// AppState changes are not rendered directly. They are passed to the coalescer, which holds
    /// this component's InvokeAsync and StateHasChanged.
    /// </summary>
    private void OnStateChanged() => _render.Notify();

    /// <summary>
    /// Navigates only when the current path does not already satisfy the requested route, so
    /// repeated requests for the page already shown do not trigger navigation.
    /// </summary>
    private void OnWorkspaceNavigationRequested(string route)
    {
        // The query is dropped and trailing slashes trimmed before a leading slash is added. For
        // example, a URI whose base-relative part is "library/docs/?view=1" becomes
        // "/library/docs", and the base URI itself becomes "/".
        var current = "/" + Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0].TrimEnd('/');

        if (!RouteMatches(current, route))
        {
            Nav.NavigateTo(route);
        }
    }

    /// <summary>
    /// Compares a normalised current path with a requested route. It returns true when no
    /// navigation is needed.
    /// </summary>
    private static bool RouteMatches(string current, string expected)
    {
        // "/" also shows Explore; every other route matches by prefix.
        if (expected == "/explore")
        {
            // For example, a request for "/explore" while at "/" returns true, so the root page is
            // kept rather than replaced.
            return current is "/" or "//" or "/explore";
        }

        // Matching is by prefix and ignores case. For example, current "/Library/abc" satisfies
        // expected "/library", so no navigation happens.
        return current.StartsWith(expected, StringComparison.OrdinalIgnoreCase);
    }

    private void NextWorkspaceTab() => MoveWorkspaceTabActivation(1);

    private void PreviousWorkspaceTab() => MoveWorkspaceTabActivation(-1);

    /// <summary>
    /// Moves the active tab by delta positions, wrapping at both ends. With fewer than two tabs, no
    /// active tab, or an active id missing from the list, the call does nothing.
    /// </summary>
    private void MoveWorkspaceTabActivation(int delta)
    {
        // Both layouts keep one ordered tab list with one active tab (WorkspaceLayoutMode: the
        // single view keeps Ctrl+Tab working underneath), so rotation works in either.
        if (Workspace.State.Tabs.Count < 2 ||
            Workspace.State.ActiveTabId is not { } activeId)
        {
            return;
        }

        // FindIndex returns -1 when the active id is not in the tab list, which the next check
        // turns into a no-op.
        var current = Workspace.State.Tabs.FindIndex(tab => tab.TabId == activeId);
        if (current < 0)
        {
            return;
        }

        // Count is added before the modulo because C# keeps the dividend's sign. With 3 tabs,
        // current 0 and delta -1, this gives (0 - 1 + 3) % 3 = 2, the last tab. With current 2 and
        // delta 1, it gives (2 + 1 + 3) % 3 = 0, the first tab.
        var target = (current + delta + Workspace.State.Tabs.Count) % Workspace.State.Tabs.Count;
        // The command runs on the component dispatcher through InvokeAsync. The task is discarded,
        // so the shortcut handler returns without waiting for activation.
        _ = InvokeAsync(() => Workspace.ExecuteAsync(new ActivateWorkspaceTab(Workspace.State.Tabs[target].TabId)));
    }

    /// <summary>
    /// When there is no active tab id, the shortcut does nothing.
    /// </summary>
    private void CloseActiveWorkspaceTab()
    {
        // Either layout has one active tab to close.
        if (Workspace.State.ActiveTabId is { } value)
        {
            _ = InvokeAsync(() => Workspace.ExecuteAsync(new CloseWorkspaceTab(value)));
        }
    }

    /// <summary>
    /// Always dispatches the reopen command. Whether there is a closed tab to reopen is left to the
    /// workspace store.
    /// </summary>
    private void ReopenWorkspaceTab() =>
        _ = InvokeAsync(() => Workspace.ExecuteAsync(new ReopenClosedWorkspaceTab()));

    private void SetDetailsView() => SetWorkspaceView(FileViewMode.Details);
    private void SetTreeView() => SetWorkspaceView(FileViewMode.Tree);
    private void SetListView() => SetWorkspaceView(FileViewMode.List);
    private void SetIconsView() => SetWorkspaceView(FileViewMode.Icons);

    /// <summary>
    /// Shared by the four view-mode shortcut handlers above. Each one differs only in the
    /// FileViewMode it passes.
    /// </summary>
    private void SetWorkspaceView(FileViewMode mode) =>
        _ = InvokeAsync(() => Workspace.ExecuteAsync(new SetWorkspaceViewMode(mode)));

    /// <summary>
    /// Toggles the properties panel. From Hidden it restores the panel's last non-hidden mode. From
    /// any other mode it goes to Hidden. For example, Pinned goes to Hidden, and a second press
    /// restores Pinned if that was the last non-hidden mode.
    /// </summary>
    private void TogglePropertiesPanel()
    {
        var current = Workspace.State.Panels.Properties.DesiredMode;
        var next = current == WorkspacePanelMode.Hidden
            ? Workspace.State.Panels.Properties.LastNonHiddenMode
            : WorkspacePanelMode.Hidden;
        _ = InvokeAsync(() => Workspace.ExecuteAsync(new SetPanelMode("properties", next)));
    }

    /// <summary>
    /// Escape clears a temporarily expanded panel. When none is expanded it returns early, so no
    /// command is dispatched.
    /// </summary>
    private void DismissTemporaryPanel()
    {
        if (Workspace.State.Panels.TemporarilyExpandedPanel == null)
        {
            return;
        }

        _ = InvokeAsync(() => Workspace.ExecuteAsync(new SetTemporaryPanel(null)));
    }

    /// <summary>
    /// The unavailable-card actions return the store's Task. The event callback therefore awaits
    /// the command before re-rendering the layout.
    /// </summary>
    private Task RetryUnavailable() =>
        Workspace.ExecuteAsync(new RetryWorkspaceLocation());

    private Task ChooseAnotherLocation() =>
        Workspace.ExecuteAsync(new ChooseWorkspaceLocation());

    /// <summary>
    /// The launcher call reports success as a bool. When it reports false, the only effect is an
    /// error toast.
    /// </summary>
    private async Task OpenUnavailableInSharePoint(string url)
    {
        var opened = await UrlLauncher.CallAsync(launcher => launcher.Open(url));
        if (!opened)
        {
            Toasts.Error("Could not open this SharePoint location.");
        }
    }

    private Task CloseUnavailable(Guid tabId) =>
        Workspace.ExecuteAsync(new CloseWorkspaceTab(tabId));

    /// <summary>
    /// Maps a recoverable error code to user text. Missing and forbidden codes are distinguished
    /// for sites, libraries and folders. Null or any other code falls to the generic message.
    /// </summary>
    private static string UnavailableMessage(string? code) => code switch
    {
        "site-missing" => "The site may have been deleted or removed from your available locations.",
        "site-forbidden" => "Your account no longer has access to this site.",
        "library-missing" => "The library may have been deleted or your access may have changed.",
        "library-forbidden" => "Your account no longer has access to this library.",
        "folder-missing" => "The folder may have been deleted or moved.",
        "folder-forbidden" => "Your account no longer has access to this folder.",
        _ => "The saved location could not be restored. Retry after checking your connection and access."
    };

    private void RecoverFromRenderCrash() => _renderCrashBoundary?.Recover();

    /// <summary>
    /// Builds a reviewed crash draft, tries to submit it, reports the outcome and then acknowledges
    /// the prompt. The prompt is copied to a local first, and a null prompt returns without effect.
    /// Acknowledgement happens on every path after that check, including failures.
    /// </summary>
    private async Task HandleCrashSendAsync()
    {
        var prompt = _pendingCrash;
        if (prompt is null)
        {
            return;
        }

        // Starts as SavedLocally. If draft creation or submission throws before the outcome is
        // mapped, the prompt is still acknowledged as saved locally.
        var acknowledgeAs = PendingCrashPromptOutcome.SavedLocally;
        try
        {
            var draft = await FeedbackService.CreateDraftAsync(BuildCrashDraftRequest(prompt, true), CancellationToken.None);
            var result = await FeedbackService.SubmitAsync(draft, CancellationToken.None);
            // The acknowledgement outcome comes from PendingCrashPromptService.MapSendResult,
            // while the toast wording is chosen by the switch below from the same submit outcome.
            acknowledgeAs = PendingCrashPromptService.MapSendResult(result.Outcome);

            switch (result.Outcome)
            {
                case FeedbackSubmitOutcome.Sent:
                    Toasts.Success("Crash report sent. Thank you.");
                    break;
                case FeedbackSubmitOutcome.PartiallySent:
                    Toasts.Success("Crash report sent. Some attachments couldn't be included, but the report was received. Thank you.");
                    break;
                case FeedbackSubmitOutcome.Queued:
                    Toasts.Info("Crash report queued — it will be sent when a connection is available.");
                    break;
                default:
                    // Any outcome other than Sent, PartiallySent or Queued falls back to saving
                    // the draft under SavedReportsDirectory. A successful save with a non-blank
                    // path reveals the folder. Otherwise the toast states that the original crash
                    // file was kept.
                    var saved = await FeedbackService.SaveLocallyAsync(draft, SavedReportsDirectory, CancellationToken.None);
                    if (saved.Success && !string.IsNullOrWhiteSpace(saved.FilePath))
                    {
                        Toasts.Info("Sending isn't available right now — the crash report was saved on this device instead.");
                        await RevealSavedReportAsync(saved.FilePath);
                    }
                    else
                    {
                        Toasts.Info("Sending isn't available right now — the original crash file was kept on this device.");
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Crash report send failed unexpectedly");
            Toasts.Info("Sending the crash report failed — the original crash file was kept on this device.");
        }

        await AcknowledgeCrashAsync(prompt, acknowledgeAs);
    }

    /// <summary>
    /// Saves an unreviewed draft to SavedReportsDirectory and reveals it. The prompt is
    /// acknowledged as SavedLocally even when the save fails or throws; the failure is only shown
    /// as an error toast.
    /// </summary>
    private async Task HandleCrashSaveAsync()
    {
        var prompt = _pendingCrash;
        if (prompt is null)
        {
            return;
        }

        try
        {
            var draft = await FeedbackService.CreateDraftAsync(BuildCrashDraftRequest(prompt, false), CancellationToken.None);
            var saved = await FeedbackService.SaveLocallyAsync(draft, SavedReportsDirectory, CancellationToken.None);
            if (saved.Success && !string.IsNullOrWhiteSpace(saved.FilePath))
            {
                await RevealSavedReportAsync(saved.FilePath);
            }
            else
            {
                Toasts.Error(saved.Message ?? "Could not save the crash report on this device.");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Crash report save-locally failed");
            Toasts.Error("Could not save the crash report on this device.");
        }

        await AcknowledgeCrashAsync(prompt, PendingCrashPromptOutcome.SavedLocally);
    }

    /// <summary>
    /// Acknowledges the prompt as Discarded without creating or saving a draft.
    /// </summary>
    private async Task HandleCrashDiscardAsync()
    {
        var prompt = _pendingCrash;
        if (prompt is null)
        {
            return;
        }

        await AcknowledgeCrashAsync(prompt, PendingCrashPromptOutcome.Discarded);
    }

    /// <summary>
    /// Records the user's choice with the prompt service. A failure is only logged. The finally
    /// block clears _pendingCrash and re-renders in every case, so the dialog closes whether or not
    /// the acknowledgement succeeded.
    /// </summary>
    private async Task AcknowledgeCrashAsync(
        FenneRia.Services.Services.Feedback.PendingCrashPrompt prompt,
        PendingCrashPromptOutcome outcome)
    {
        try
        {
            await PendingCrashPrompt.AcknowledgeAsync(prompt, outcome, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Acknowledging crash report ({Outcome}) failed", outcome);
        }
        finally
        {
            _pendingCrash = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Builds a critical crash-report request from the prompt summary. The Send path passes true
    /// for reviewed and the Save path passes false. IncludeCrashDetails is always true, and the
    /// consent time is the moment the request is built.
    /// </summary>
    private static FeedbackDraftRequest BuildCrashDraftRequest(
        FenneRia.Services.Services.Feedback.PendingCrashPrompt prompt,
        bool reviewed) => new()
    {
        Type = FeedbackReportType.CrashReport,
        Severity = FeedbackSeverity.Critical,
        Title = "Crash: " + prompt.Summary.ExceptionType,
        Description = prompt.Summary.MessageSanitized,
        FeatureArea = prompt.Summary.FeatureArea,
        Consent = new FeedbackConsent
        {
            UserReviewedPayload = reviewed,
            IncludeCrashDetails = true,
            ConsentedAtUtc = DateTimeOffset.UtcNow
        }
    };

    /// <summary>
    /// Opens the containing folder first. It then shows a success notification whose "Open folder"
    /// action calls the same reveal again for the same path, along with a plain Dismiss action.
    /// </summary>
    private async Task RevealSavedReportAsync(string savedFilePath)
    {
        await RevealContainingFolderAsync(savedFilePath);
        Toasts.Show(new NotificationDescriptor
        {
            Type = NotificationType.JobCompleted,
            Intent = NotificationIntent.Success,
            Title = "Crash report saved on this device",
            Message = savedFilePath,
            Actions = new[]
            {
                NotificationAction.Secondary("Open folder", NotificationActionKind.None, null, () => RevealContainingFolderAsync(savedFilePath)),
                NotificationAction.Secondary("Dismiss", NotificationActionKind.Dismiss, null, null)
            }
        });
    }

    /// <summary>
    /// Runs the reveal through Task.Run, so Process.Start is not called on the caller's thread.
    /// </summary>
    private static Task RevealContainingFolderAsync(string filePath) =>
        Task.Run(() => RevealContainingFolder(filePath));

    /// <summary>
    /// Opens the folder that holds filePath through the shell. A blank path, a path without a
    /// directory part, or a directory that does not exist returns without effect. Any exception is
    /// logged and not rethrown, so callers never see a failure.
    /// </summary>
    private static void RevealContainingFolder(string filePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            var directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            // UseShellExecute is set to true, so the directory path is handed to the operating
            // system shell instead of being started as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(directory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to reveal saved crash report folder");
        }
    }

    /// <summary>
    /// Removes every handler added in OnInitialized, so the long-lived services no longer hold this
    /// layout, then disposes the render coalescer.
    /// </summary>
    public void Dispose()
    {
        State.OnChange -= OnStateChanged;
        Workspace.NavigationRequested -= OnWorkspaceNavigationRequested;
        TenantSessions.NavigationRequested -= OnWorkspaceNavigationRequested;
        TenantSessions.AuthenticationRequired -= OnTenantAuthenticationRequired;

        Shortcuts.OnWorkspaceNextTab -= NextWorkspaceTab;
        Shortcuts.OnWorkspacePreviousTab -= PreviousWorkspaceTab;
        Shortcuts.OnWorkspaceCloseTab -= CloseActiveWorkspaceTab;
        Shortcuts.OnWorkspaceReopenTab -= ReopenWorkspaceTab;
        Shortcuts.OnWorkspaceDetailsView -= SetDetailsView;
        Shortcuts.OnWorkspaceTreeView -= SetTreeView;
        Shortcuts.OnWorkspaceListView -= SetListView;
        Shortcuts.OnWorkspaceIconsView -= SetIconsView;
        Shortcuts.OnFilesToggleDrawer -= TogglePropertiesPanel;
        Shortcuts.OnFilesEscape -= DismissTemporaryPanel;

        _render.Dispose();
    }

    [Inject] private IExternalUrlLauncher UrlLauncher { get; set; } = default!;
    [Inject] private KeyboardShortcutsService Shortcuts { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IFeedbackService FeedbackService { get; set; } = default!;
    [Inject] private IPendingCrashPromptService PendingCrashPrompt { get; set; } = default!;
    [Inject] private CrashRecoveryState CrashRecovery { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IDisplayTimeService DisplayTime { get; set; } = default!;
    [Inject] private ISettingsService Settings { get; set; } = default!;
    [Inject] private UploadProgressState UploadProgress { get; set; } = default!;
    [Inject] private SearchState Search { get; set; } = default!;
    [Inject] private BrowseStatsState BrowseStats { get; set; } = default!;
    [Inject] private SelectionState Selection { get; set; } = default!;
    [Inject] private SiteGroupsState Groups { get; set; } = default!;
    [Inject] private ISitesService Sites { get; set; } = default!;
    /// <summary>
    /// Drives the sign-in, sign-out and forced session-end flows above, and raises two of the
    /// events this layout subscribes to.
    /// </summary>
    [Inject] private ITenantSessionCoordinator TenantSessions { get; set; } = default!;
    /// <summary>
    /// Every tab, view-mode and panel shortcut goes through this store's ExecuteAsync. The store
    /// also supplies the layout mode, the active tab and the initialization state read during
    /// rendering.
    /// </summary>
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;
}
