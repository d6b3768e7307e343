using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Search;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Panel-header context search input (#1097): surface-sensitive placeholder (files / deleted / folders),
/// "⌘K" hint, and a status dropdown on focus - rendered absolutely inside the panel flow so it needs no
/// viewport-centered popup and can't clip off-screen.
///
/// The <c>SearchState</c> store owns the live query text; typing writes it directly, and submit/clear
/// actions go through <see cref="SearchState"/>'s commands. The widget only keeps local UI state
/// (focus requests, dropdown open, the render coalescer).
/// </summary>
public class ContextSearchBox : ComponentBase, IDisposable
{
    private ElementReference _inputRef;
    private bool _focusRequested;
    // The submenu is open on focus and stays open while focus is anywhere inside the widget (input + any future
    // submenu items). It closes only once focus has genuinely left (no new focus arriving within a grace period),
    // and Escape / a committed surface closes it explicitly.
    private bool _dropdownOpen;
    private bool _disposed;
    // Coalesces bursts of query-change notifications into a single apply + StateHasChanged.
    private readonly RenderCoalescer _render;
    private int _focusOutToken;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
#pragma warning disable ORG001
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "relative");
        __builder.AddAttribute(2, "onfocusout", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, OnWidgetFocusOut));
        __builder.AddAttribute(3, "onfocusin", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, OnWidgetFocusIn));
        // Search icon
        __builder.AddMarkupContent(4, "<svg aria-hidden=\"true\" class=\"absolute left-2.5 top-1/2 -translate-y-1/2 w-3.5 h-3.5 text-white/30\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M21 21l-6-6m2-5a7 7 0 11-14 0 7 7 0 0114 0z\"></path></svg>\n    ");
        // Search input
        __builder.OpenElement(5, "input");
        __builder.AddAttribute(6, "type", "text");
        __builder.AddAttribute(7, "id", "search-input");
        __builder.AddAttribute(8, "placeholder", Placeholder);
        __builder.AddAttribute(9, "class", "h-7 w-56 rounded-md pl-8 pr-7 text-xs focus:outline-none focus:ring-1 focus:ring-white/30");
        __builder.AddAttribute(10, "style", "background: var(--topbar-input-bg); border: 1px solid var(--topbar-border); color: var(--topbar-text);");
        __builder.AddAttribute(11, "title", "Focus search (⌘K)");
        __builder.AddAttribute(12, "value", this.Search.Query);
        __builder.AddAttribute(13, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, OnSearchInput));
        __builder.AddAttribute(14, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, OnSearchKeyDown));
        __builder.AddAttribute(15, "onfocus", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, OnInputFocus));
        __builder.AddElementReferenceCapture(16, (__value) => {
_inputRef = __value;
            }
        );
        __builder.CloseElement();
        // Clear search button
        if (!string.IsNullOrEmpty(this.Search.Query))
        {
            __builder.OpenElement(17, "button");
            __builder.AddAttribute(18, "class", "absolute right-1.5 top-1/2 -translate-y-1/2 w-4 h-4 text-white/40 hover:text-white/80");
            __builder.AddAttribute(19, "type", "button");
            __builder.AddAttribute(20, "aria-label", "Clear search");
            __builder.AddAttribute(21, "title", "Clear");
            __builder.AddAttribute(22, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ClearSearch));
            __builder.AddMarkupContent(23, "<svg aria-hidden=\"true\" class=\"w-3.5 h-3.5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>");
            __builder.CloseElement();
        }
        // Submenu (status dropdown) - opens on focus, holds any future options, closes on leave / escape.
        if (_dropdownOpen)
        {
            __builder.OpenComponent<SearchScopeDropdown>(24);
            __builder.AddComponentParameter(25, "OnClose", (object?)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, CloseDropdown)));
            __builder.CloseComponent();
        }
        __builder.CloseElement();
#pragma warning restore ORG001
    }

    public ContextSearchBox()
    {
        // The coalescer needs InvokeAsync, which belongs to this instance, so it is built here and
        // not in a field initializer.
        _render = new RenderCoalescer(InvokeAsync, ApplyQueryAsync);
    }

    /// <summary>Current path (sans query string), with a leading slash and without a trailing slash.</summary>
    private string CurrentRoute =>
        "/" + Nav.ToBaseRelativePath(Nav.Uri).Split('?')[0].TrimEnd('/');

    /// <summary>
    /// Surface-sensitive placeholder (#341): names what the search covers for the current view - deleted items
    /// on Deleted Files, folders and file types on collection browse, "files" everywhere else.
    /// </summary>
    private string Placeholder => SearchState.SurfaceForRoute(CurrentRoute) switch
    {
        FenneRia.Common.Models.Search.SearchSurface.Deleted => "Search deleted files…",
        FenneRia.Common.Models.Search.SearchSurface.CollectionBrowse => "Search folders, file types, or large files…",
        _ => "Search files…",
    };

    private async Task OnSearchInput(ChangeEventArgs e)
    {
        // Derive the surface from the current route before committing (route may not have been known at startup).
        Search.Surface = SearchState.SurfaceForRoute(CurrentRoute);
        var value = e.Value?.ToString() ?? string.Empty;
        // The store takes the raw text, including whitespace-only input, so the box echoes exactly
        // what was typed even when that text clears the filter.
        Search.Query = value;

        if (string.IsNullOrWhiteSpace(value))
        {
            // Clearing search clears the panel filter
            Search.Clear();
            await SetCurrentFolderFilter(null);
        }
        else if (Search.UsesCurrentFolderFilter)
        {
            // Filtering the current folder replaces any open results panel.
            Search.DismissResults();
            await SetCurrentFolderFilter(value);
        }
        else
        {
            // A full-search surface must not leave a stale folder filter from an earlier view
            // applied; results only come when Enter calls RequestSearch.
            await SetCurrentFolderFilter(null);
        }
    }

    // Clicking the search textbox opens the submenu right away.
    private void OnInputFocus(FocusEventArgs e) => _dropdownOpen = true;

    private void CloseDropdown() => _dropdownOpen = false;

    /// <summary>
    /// Focus left the widget (the textbox or a submenu item): close the submenu once focus has genuinely settled
    /// elsewhere. <c>onfocusout</c> fires before the newly focused element fires <c>onfocusin</c>, so every
    /// focus-out defers a close by <c>FocusGraceMs</c>, and any focus-in (a move within the widget) cancels the
    /// pending close. Clicking away - a panel or elsewhere - still closes it.
    /// </summary>
    private void OnWidgetFocusOut(FocusEventArgs e)
    {
        // Each focus-out takes a fresh token; a later focus-in or focus-out advances the counter,
        // so only the most recent pending close can still match when its delay ends.
        var token = ++_focusOutToken;
        _ = DeferredCloseAsync(token);
    }

    /// <summary>
    /// Bumping the token invalidates any close queued by a preceding focus-out, so moving focus
    /// between the input and dropdown items never closes the submenu.
    /// </summary>
    private void OnWidgetFocusIn(FocusEventArgs e) => _focusOutToken++;

    private async Task DeferredCloseAsync(int token)
    {
        // The delay runs off the renderer's context, so the close re-enters through InvokeAsync
        // before rendering. A focus-in within FocusGraceMs (150 ms) cancels the close by bumping
        // the token.
        await Task.Delay(FocusGraceMs);
        // A focus-in since this close was queued advanced the token, or the dropdown is already closed -
        // either way, do nothing: only the still-current close may fire, once.
        if (_disposed || !_dropdownOpen || token != _focusOutToken)
        {
            return;
        }

        _dropdownOpen = false;
        await InvokeAsync(StateHasChanged);
    }

    private void OnSearchKeyDown(KeyboardEventArgs e)
    {
        // Escape both empties the query and closes the submenu; focus stays in the input.
        if (e.Key == "Escape")
        {
            ClearSearch();
            _dropdownOpen = false;
            return;
        }

        if (e.Key == "Enter")
        {
            // Committing a surface (Enter) closes the submenu; the input keeps focus and the user can keep typing.
            Search.Surface = SearchState.SurfaceForRoute(CurrentRoute);
            if (Search.UsesCurrentFolderFilter)
            {
                Search.RequestCurrentFolderFilter();
            }
            else
            {
                // Otherwise run a full search.
                Search.RequestSearch();
            }
            _dropdownOpen = false;
        }
    }

    private void ClearSearch()
    {
        Search.Clear();
        // Fire-and-forget so that ClearSearch can serve as a synchronous click handler and Escape
        // handler; the store is already cleared before the filter command runs.
        _ = SetCurrentFolderFilter(null);
    }

    protected override void OnInitialized()
    {
        Shortcuts.OnFocusSearch += HandleFocusSearchShortcut;
        Search.OnFocusRequested += HandleFocusSearchShortcut;
        Search.OnQueryChanged += HandleQueryChanged;
        Search.OnCurrentFolderFilterRequested += HandleCurrentFolderFilterRequested;
        // Set at startup so Placeholder and the first keystroke agree on the surface even before
        // any input event.
        Search.Surface = SearchState.SurfaceForRoute(CurrentRoute);
    }

    private void HandleFocusSearchShortcut()
    {
        // A disposed widget schedules nothing.
        if (_disposed)
        {
            return;
        }

        _focusRequested = true;
        // Focusing needs the rendered element, so this only flags the request and schedules a
        // render; OnAfterRenderAsync does the focusing.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Query changes can arrive in bursts: the subscription only schedules one coalesced apply.
    /// </summary>
    private void HandleQueryChanged()
    {
        if (_disposed)
        {
            return;
        }

        // Bursts of OnQueryChanged collapse into one ApplyQueryAsync plus render instead of one
        // per notification.
        _render.Notify();
    }

    private async Task ApplyQueryAsync()
    {
        // Changes made outside this box go through the same rules as typing: blank clears the
        // filter, and a folder surface filters by the query. A full-search surface leaves the
        // filter unchanged.
        if (string.IsNullOrWhiteSpace(Search.Query))
        {
            await SetCurrentFolderFilter(null);
        }
        else if (Search.UsesCurrentFolderFilter)
        {
            await SetCurrentFolderFilter(Search.Query);
        }

        StateHasChanged();
    }

    private void HandleCurrentFolderFilterRequested()
    {
        if (_disposed)
        {
            return;
        }

        // The event can be raised off the renderer's context, so the workspace command is
        // marshalled through InvokeAsync.
        _ = InvokeAsync(() => SetCurrentFolderFilter(Search.Query));
    }

    private Task SetCurrentFolderFilter(string? query) =>
        Workspace.ExecuteAsync(new SetWorkspaceSearch(query), default);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusRequested)
        {
            // The flag is reset before awaiting so a render during FocusAsync cannot focus the
            // input twice.
            _focusRequested = false;
            try
            {
                await _inputRef.FocusAsync();
            }
            catch
            {
                // Focus is best-effort: the element may no longer be in the DOM.
            }
        }
    }

    public void Dispose()
    {
        // Set first so any handler or deferred close racing with disposal sees it and schedules
        // nothing.
        _disposed = true;
        Shortcuts.OnFocusSearch -= HandleFocusSearchShortcut;
        Search.OnFocusRequested -= HandleFocusSearchShortcut;
        Search.OnQueryChanged -= HandleQueryChanged;
        Search.OnCurrentFolderFilterRequested -= HandleCurrentFolderFilterRequested;
        _render.Dispose();
    }

    // Grace period before a detected focus-exit is allowed to close the submenu. onfocusout fires before the
    // newly focused element's onfocusin, so the close is deferred, with focus-in cancelling it.
    private const int FocusGraceMs = 150;

    [Inject]
    private KeyboardShortcutsService Shortcuts { get; set; } = null!;

    [Inject]
    private IFileManagerSearchService SearchService { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private WorkspaceStore Workspace { get; set; } = null!;

    [Inject]
    private SearchState Search { get; set; } = null!;
}
