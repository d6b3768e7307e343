using Microsoft.AspNetCore.Components;
using FenneRia.Common.Models.Search;

namespace FenneRia.State;

/// <summary>
/// Scoped (per browser window) UI actions for the search box. Split out of <see cref="AppState"/>
/// (GALNERIO-8): it owns the per-tab search <em>sessions</em> — the committed query, surface, and
/// scope override each tab waits on — plus the chrome handshakes (focus / search / folder-filter /
/// advanced-search requests) and the dropdown's results-vs-history view state. Folder selection,
/// the breadcrumb path, remote/shared-file navigation, and per-tab UI preferences stay on AppState;
/// only search coordination and search session state lives here.
/// </summary>
public sealed class SearchState
{
    // Search session keyed by the command tab that owns it (see CommandTabDefinition). Each
    // tab holds its own committed query, surface, and scope override — the draft text below
    // stays chrome-level and resets with the route — so a tab waiting on a search keeps its
    // query/result mode across a round-trip to another tab instead of inheriting the live
    // browser route.
    private sealed class SearchSession
    {
        public SearchSurface Surface { get; set; }
        public SearchScope? ScopeOverride { get; set; }
        public bool IsResultsActive { get; set; }
        public string Query { get; set; } = string.Empty;
    }

    private readonly Dictionary<Guid, SearchSession> _tabSessions = [];
    private readonly SearchSession _unscopedSession = new();
    /// <summary>
    /// Null means no tab is active, and Current then routes every read and write to
    /// _unscopedSession.
    /// </summary>
    private Guid? _activeTabId;

    // Private session for a tab, created on first use and retained while the tab stays open so its
    // committed query/results/scope survive focus changes. Callers that are only *reading* — which
    // must not create a session or shift scope bookkeeping — check _tabSessions directly instead.
    private SearchSession Current => _activeTabId is { } tabId
        ? _tabSessions.GetValueOrDefault(tabId) ?? AddSession(tabId)
        : _unscopedSession;

    public string Query
    {
        get => Current.Query;
        set
        {
            // Normalize a null query — the carousel's per-tab query can be null when a tab holds no
            // search — so a same-string assignment compares equal and skips churning
            // OnQueryChanged → ChromeStateHost → re-render.
            value ??= string.Empty;
            // An ordinal comparison, so a change in casing alone still counts as a change and
            // raises OnQueryChanged.
            if (string.Equals(Current.Query, value, StringComparison.Ordinal))
            {
                return;
            }

            Current.Query = value;
            OnQueryChanged?.Invoke();
        }
    }

    public SearchSurface Surface
    {
        get => Current.Surface;
        // Surface and ScopeOverride raise no event when set, so subscribers have to re-read them
        // on another change.
        set => Current.Surface = value;
    }

    // Per-tab scope override: when set, the route-default scope table (SearchActivationService.ApplyScopeAsync)
    // is bypassed for that tab and this scope is forced. Toolbar folder-fit / visible-column buttons set this.
    public SearchScope? ScopeOverride
    {
        get => Current.ScopeOverride;
        set => Current.ScopeOverride = value;
    }

    // Whether the search box is in results mode for the active tab (cloud-drive / Finder
    // pattern): SHIFT+Enter sets this to dismiss the history dropdown and show only committed
    // results. Cleared when the search is cancelled (Escape) or the query is cleared.
    public bool IsResultsActive
    {
        get => Current.IsResultsActive;
        private set
        {
            if (Current.IsResultsActive == value)
            {
                return;
            }

            Current.IsResultsActive = value;
            OnResultsModeChanged?.Invoke();
        }
    }

    // True when a committed search on the live tab will scope to the current folder via the
    // Files filter; chrome chips use it to relabel the dropdown so "Current Folder" is
    // correctly attached to the navigated folder.
    public bool UsesCurrentFolderFilter =>
        Surface == SearchSurface.Explore && ScopeOverride is null or SearchScope.CurrentFolder;
    public event Action? OnQueryChanged;
    public event Action? OnFocusRequested;
    public event Action? OnResultsModeChanged;
    // SearchBox → MainLayout handshakes: the route-template commit and the dropdown's result commit.
    public event Action? OnSearchRequested;
    public event Action? OnCurrentFolderFilterRequested;

    // Advanced search dialog handshakes. The MainLayout chip raises the request (with the
    // element to return focus to and any prefill from the current dropdown selection);
    // AdvancedSearchDialog observes OnAdvancedSearchRequested and shows. Prefill is
    // session-level, not tab-scoped — the dialog is the only consumer and renders inline.
    public event Action? OnAdvancedSearchRequested;
    public ElementReference? AdvancedSearchReturnFocus { get; private set; }
    public SearchCriteria? AdvancedSearchPrefill { get; private set; }

    public void Clear()
    {
        Query = string.Empty;
        // The order matters: Query is cleared first so its event fires before the results-mode
        // event, and both act on the session that is current at the time.
        IsResultsActive = false;
        ScopeOverride = default;
    }

    public void DismissResults() => IsResultsActive = false;

    public void RequestFocus() => OnFocusRequested?.Invoke();
    public void RequestSearch()
    {
        // Committing a search with a blank box is almost always a stale Enter — e.g.
        // Escape-cancel followed by Enter re-seeds the box with the committed query and
        // then commits — so doing nothing here keeps the UI at "resting" instead of
        // silently re-running the last search. An empty draft means the user's intent
        // is unambiguous: return to the resting state.
        if (!string.IsNullOrWhiteSpace(Query))
        {
            IsResultsActive = true;
        }
        OnSearchRequested?.Invoke();
    }
    public void RequestCurrentFolderFilter()
    {
        IsResultsActive = false;
        OnCurrentFolderFilterRequested?.Invoke();
    }
    /// <summary>
    /// Switches the scoped state to the owning command tab's session when the carousel
    /// activates a tab, re-raising both handshakes so the search box syncs its draft to
    /// that tab's committed query (parity with the route-template set in AppState, which
    /// doesn't fire on this path). The caller's initial query is only seeded for a tab's
    /// first session; later activations restore whatever draft the user left there.
    /// </summary>
    public void ActivateSession(Guid? tabId, string? initialCurrentFolderQuery = null)
    {
        // These are captured before switching, so the comparison below is between the old tab's
        // state and the new one's; reading Current here can create a session for the previous tab.
        var previousQuery = Query;
        var previousMode = IsResultsActive;

        _activeTabId = tabId;

        // The seed applies only to a tab with no session yet; if the tab already has one,
        // initialCurrentFolderQuery is ignored.
        if (tabId is { } id && !_tabSessions.ContainsKey(id))
        {
            var session = AddSession(id);
            // This assigns the session directly instead of going through the Query setter, so no
            // event fires here; the comparison below raises it instead.
            session.Query = initialCurrentFolderQuery ?? string.Empty;
        }

        // Only re-raise when the tab's draft actually changed. Unconditionally raised, the
        // chrome-state rebuild → re-render → chrome sync cascade ping-ponged between the
        // carousel highlight and the chrome host's tab list (each OnAfterRenderAsync writing
        // state the next effect then re-derived from), escalating into a runaway re-render
        // loop if the two actives ever disagreed. A genuine draft change still flows the trip.
        if (!string.Equals(previousQuery, Query, StringComparison.Ordinal))
        {
            OnQueryChanged?.Invoke();
        }

        if (previousMode != IsResultsActive)
        {
            OnResultsModeChanged?.Invoke();
        }
    }

    /// <summary>
    /// Drops a closed tab's session so a reused tab ID (or a long-lived app) doesn't
    /// resurrect a stale query. Sessions are normally dropped by <see cref="ClearSessions"/>
    /// at the navigation seams (Explore root, transfer upload/clear), which makes holding
    /// hidden window-tab sessions across that boundary sufficient.
    /// </summary>
    public void RemoveSession(Guid tabId) => _tabSessions.Remove(tabId);

    /// <summary>
    /// Drops all tab sessions and falls back to the unscoped session — also used after a
    /// tenant switch, since a query/results state against the old tenant's data must not
    /// survive into the new one.
    /// </summary>
    public void ClearSessions()
    {
        // Clear the fallback session too, not just _tabSessions: Clear() and this set committed
        // query/results/surface/scope with no tab active, and recreating it there lets a search
        // typed before the route regains a tab survive a full navigation reset.
        _tabSessions.Clear();
        // No events are raised, so subscribers keep showing their old draft until another change
        // notifies them.
        _activeTabId = null;
        _unscopedSession.Query = string.Empty;
        _unscopedSession.Surface = SearchSurface.Explore;
        _unscopedSession.ScopeOverride = null;
        _unscopedSession.IsResultsActive = false;
    }

    private SearchSession AddSession(Guid tabId)
    {
        var session = new SearchSession();
        _tabSessions[tabId] = session;
        return session;
    }
    // returnFocus is null when the dialog is opened from a non-chip path (e.g. a future
    // keyboard shortcut); the dialog falls back to a default focus target on close in
    // that case. prefill seeds against the committed search criteria on open — see
    // AdvancedSearchDialog.BuildCriteria for how chip-only tokens round-trip across opens.
    public void RequestAdvancedSearch(ElementReference? returnFocus = null, SearchCriteria? prefill = null)
    {
        // Both values are overwritten on every request, so a call with no arguments clears an
        // earlier prefill and return-focus target.
        AdvancedSearchReturnFocus = returnFocus;
        AdvancedSearchPrefill = prefill;
        OnAdvancedSearchRequested?.Invoke();
    }

    // "Consumed" signal: lets the chrome attach a one-shot .app-spotlight to the Advanced
    // button for the empty-box dialog open, then clear the focus reference so the
    // subsequent Escape doesn't re-focus the just-removed highlighted button.
    public void ClearAdvancedSearchReturnFocus() => AdvancedSearchReturnFocus = null;

    // Maps the owning route's relative path to its SearchSurface. Main (file) routes
    // return Explore; other search-box-bearing surfaces (Recycle Bin, Analysis) get
    // their own surface. Unknown routes fall back to Explore — harmless because
    // search ignores the surface for cross-drive scopes and only Explore cares for
    // CurrentFolder. Single source of truth so the sync handler and the dropdown
    // commit path don't each carry their own switch.
    public static SearchSurface SurfaceForRoute(string? relativePath)
        => (relativePath ?? string.Empty).ToLowerInvariant() switch
        {
            "/" or "" or "/explore" => SearchSurface.Explore,
            "/recycle-bin" => SearchSurface.RecycleBin,
            "/analysis" => SearchSurface.Analysis,
            _ => SearchSurface.Explore,
        };
}
