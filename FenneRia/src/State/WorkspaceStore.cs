using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Workspace;
using Serilog;

namespace FenneRia.State;

/// <summary>
/// The explorer's tabs, split panes, comparisons and side panels for the signed-in tenant. Every
/// change goes through <see cref="ExecuteAsync"/>: the store projects the active location onto
/// <see cref="AppState"/> and <see cref="SelectionState"/>, raises <see cref="NavigationRequested"/>
/// with the active tab's route, and saves the session (one state per tenant) in the installation
/// database.
/// </summary>
public sealed class WorkspaceStore
{
    /// <summary>The session is saved per local user account, under this product's key.</summary>
    private const string ProductId = FileManagerProductContextProvider.FileManagerProductKey;
    /// <summary>Closed tabs kept for "Reopen closed tab", newest first.</summary>
    private const int MaxRecentlyClosed = 20;
    private const double MinimumPanelWidth = 200;
    private const double MaximumPanelWidth = 800;
    /// <summary>The window's width at start (Program sizes it 1440 × 900) until the dock reports one.</summary>
    private const double InitialWindowWidth = 1440;
    /// <summary>
    /// This is how long CancelRequestsAndWaitAsync waits for requests to unwind.
    /// </summary>
    private static readonly TimeSpan RequestQuiesceTimeout = TimeSpan.FromSeconds(10);
    /// <summary>Bursts of commands (selection, scrolling) are saved once, after this quiet time.</summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly AppState _appState;
    private readonly SelectionState _selection;
    private readonly WorkspaceRequestCoordinator _requests;
    private readonly WorkspaceBrowseSnapshotCache _snapshots;
    private readonly IAuthService _auth;
    private readonly IFileManagerWorkspaceSessionStore _sessions;

    /// <summary>
    /// The site and library objects a tab or pane was opened with, keyed by tab or pane id; after a
    /// restore they are rebuilt from the saved fields.
    /// </summary>
    private readonly Dictionary<Guid, (SiteWithAccess Site, LibrarySummaryRowData? Library)> _locations = [];
    private readonly List<WorkspaceTabState> _detached = [];
    private FileManagerWorkspaceSessionDocument? _document;
    private string _tenantId = "";
    private double _availableWidth = InitialWindowWidth;
    /// <summary>
    /// Each scheduled save captures the value it bumps to here; only the latest one writes. Bumping
    /// it without scheduling cancels any save still waiting.
    /// </summary>
    private int _saveRevision;

    /// <summary>
    /// This is the local operating-system account name.
    /// </summary>
    private static string UserId => Environment.UserName;

    public WorkspaceStore(
        AppState appState,
        SelectionState selection,
        WorkspaceRequestCoordinator requests,
        WorkspaceBrowseSnapshotCache snapshots,
        IAuthService auth,
        IFileManagerWorkspaceSessionStore sessions)
    {
        _appState = appState;
        _selection = selection;
        _requests = requests;
        _snapshots = snapshots;
        _auth = auth;
        _sessions = sessions;
    }

    /// <summary>Raised after every change that the screens show.</summary>
    public event Action? OnChange;

    /// <summary>Raised with the route of a tab that was opened or activated.</summary>
    public event Action<string>? NavigationRequested;

    public FileManagerWorkspaceState State { get; private set; } = new();

    /// <summary>True once the signed-in tenant's workspace has been restored or started.</summary>
    public bool IsInitialized { get; private set; }

    public WorkspaceLayoutMode LayoutMode => State.LayoutMode;

    public WorkspaceTabState? ActiveTab => State.ActiveTab;

    /// <summary>The split of the active tab while it browses in two panes.</summary>
    public WorkspaceSplitState? ActiveSplit =>
        ActiveTab is { ContentMode: WorkspaceTabContentMode.SplitBrowse, Split: { } split } ? split : null;

    /// <summary>The focused pane of the active split; null when the tab shows one location.</summary>
    public WorkspacePaneState? ActivePane => ActiveSplit?.FocusedPane;

    public WorkspaceCompareState? ActiveComparison =>
        ActiveTab is { ContentMode: WorkspaceTabContentMode.Compare, Compare: { } compare } ? compare : null;

    /// <summary>
    /// Without an active tab the comparison is with null, which yields false.
    /// </summary>
    public bool CanGoBack => (ActivePane?.Navigation ?? ActiveTab?.Navigation)?.Back.Count > 0;

    public bool CanGoForward => (ActivePane?.Navigation ?? ActiveTab?.Navigation)?.Forward.Count > 0;

    /// <summary>The side panels' modes at the current window width.</summary>
    public WorkspacePanelLayout EffectivePanelLayout => WorkspacePanelLayoutPolicy.Resolve(
        _availableWidth, State.Panels, activeView: ActiveTab?.Presentation.ViewMode ?? FileViewMode.Details);

    /// <summary>Tabs kept from tenants that are not signed in now; they can only be closed.</summary>
    public IReadOnlyList<WorkspaceTabState> DetachedTabs => _detached;

    public bool HasVisibleTabs => State.Tabs.Count > 0;

    public Task ExecuteAsync(WorkspaceCommand command, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        cancellationToken.ThrowIfCancellationRequested();
        // The command is applied synchronously. The token is checked only before it is applied.
        Publish(Apply(command));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the signed-in tenant's workspace: its saved tabs when <paramref name="restoreWorkspaceSnapshot"/>
    /// is set, otherwise an empty one. Admission of workspace requests resumes.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken, bool restoreWorkspaceSnapshot)
    {
        // The auth service and the session store are read off the UI thread.
        var tenantId = await OffUiThread.RunAsync(
            _ => Task.FromResult(_auth.CurrentTenant?.TenantId ?? _auth.EffectiveTenantId ?? ""), cancellationToken);
        // The document is loaded once per store. Later calls reuse the in-memory copy, including
        // the tenant states written by FlushAsync.
        _document ??= await LoadDocumentAsync(cancellationToken);

        var state = restoreWorkspaceSnapshot && _document.TenantStates.TryGetValue(tenantId, out var saved)
            ? saved
            : new FileManagerWorkspaceState();
        // Layout and panels are the installation's preference, shared by every tenant.
        state.LayoutMode = _document.LayoutMode;
        state.Panels = _document.Panels;
        // A saved active tab id that no longer names a tab falls back to the first tab, or to null
        // when there are none.
        if (state.Tabs.All(tab => tab.TabId != state.ActiveTabId))
            state.ActiveTabId = state.Tabs.FirstOrDefault()?.TabId;

        _tenantId = tenantId;
        State = state;
        // This tenant's tabs are live again, so they leave the inactive-tenant list.
        _detached.RemoveAll(tab => string.Equals(tab.Identity.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
        _requests.Resume();
        IsInitialized = true;
        Publish(ActiveTab is null ? Effect.Changed : Effect.Changed | Effect.Activated);
    }

    /// <summary>Writes the session now; does nothing before <see cref="InitializeAsync"/>.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInitialized)
            return;

        var document = _document ??= new FileManagerWorkspaceSessionDocument();
        document.ActiveTenantId = _tenantId;
        document.LayoutMode = State.LayoutMode;
        document.Panels = State.Panels;
        // Other tenants' saved states stay in the document. Only the current tenant's entry is
        // replaced.
        document.TenantStates[_tenantId] = State;
        // The tenant is added to the display order once, compared without case.
        if (!document.TenantDisplayOrder.Contains(_tenantId, StringComparer.OrdinalIgnoreCase))
            document.TenantDisplayOrder.Add(_tenantId);
        // Every tenant shares one document under the user and product. Get reads it back by those
        // two keys alone.
        var record = new FileManagerWorkspaceSessionRecord(
            UserId,
            _tenantId,
            ProductId,
            FileManagerWorkspaceSessionDocument.CurrentSchemaVersion,
            JsonSerializer.Serialize(document),
            DateTimeOffset.UtcNow);
        await OffUiThread.RunAsync(_ =>
        {
            _sessions.Upsert(record);
            return Task.CompletedTask;
        }, cancellationToken);
    }

    /// <summary>Cancels every workspace request, refuses new ones and waits for them to unwind.</summary>
    public Task<bool> CancelRequestsAndWaitAsync(CancellationToken cancellationToken = default) =>
        _requests.CancelAllAndWaitAsync(RequestQuiesceTimeout, cancellationToken);

    public void ResumeRequests() => _requests.Resume();

    /// <summary>Closes the outgoing tenant's tabs for good before a tenant switch.</summary>
    public async Task CloseAllForTenantSwitchAsync(CancellationToken cancellationToken = default)
    {
        // Pending requests, cached snapshots and location objects go with each tab. Clearing
        // RecentlyClosed keeps these tabs from being reopened under the next tenant.
        foreach (var tab in State.Tabs)
            Forget(tab.TabId);
        State.Tabs.Clear();
        State.RecentlyClosed.Clear();
        State.ActiveTabId = null;
        State.SingleView = null;
        await FlushAsync(cancellationToken);
        // OnChange is raised directly, not through Publish, so no route is requested and no second
        // save is scheduled.
        OnChange?.Invoke();
    }

    /// <summary>
    /// Saves the outgoing tenant's tabs for its next sign-in and keeps them in the strip as
    /// inactive-tenant tabs.
    /// </summary>
    public async Task RetainForTenantSwitchAsync(CancellationToken cancellationToken = default)
    {
        // Old copies of this tenant's tabs are dropped first, so retaining twice does not list
        // them twice.
        _detached.RemoveAll(tab => string.Equals(tab.Identity.TenantId, _tenantId, StringComparison.OrdinalIgnoreCase));
        _detached.AddRange(State.Tabs);
        await FlushAsync(cancellationToken);
    }

    public void ClearDetachedTenantTabs()
    {
        _detached.Clear();
        OnChange?.Invoke();
    }

    /// <summary>Closes an inactive tenant's tab, also in that tenant's saved workspace.</summary>
    public void CloseDetachedTab(Guid tabId)
    {
        var tab = _detached.Find(candidate => candidate.TabId == tabId);
        if (tab is null)
            return;
        _detached.Remove(tab);
        // The tab is also removed from the in-memory document. The next write of the document
        // stores that change for its tenant.
        if (_document is not null && _document.TenantStates.TryGetValue(tab.Identity.TenantId, out var saved))
        {
            saved.Tabs.RemoveAll(candidate => candidate.TabId == tabId);
            if (saved.ActiveTabId == tabId)
                saved.ActiveTabId = saved.Tabs.FirstOrDefault()?.TabId;
        }
        Publish(Effect.Changed);
    }

    /// <summary>
    /// Forgets the tenant's workspace in memory (its saved session stays); layout and panel
    /// preferences are kept.
    /// </summary>
    public void ResetTenantSession()
    {
        // In-flight requests are cancelled without waiting for them to unwind.
        _requests.CancelAll();
        _snapshots.Clear();
        _locations.Clear();
        // Layout and panels carry over; tabs, history and per-location view modes start empty.
        State = new FileManagerWorkspaceState { LayoutMode = State.LayoutMode, Panels = State.Panels };
        _tenantId = "";
        IsInitialized = false;
        // A save still waiting would write the old tenant's state under no tenant.
        _saveRevision++;
        OnChange?.Invoke();
    }

    [Flags]
    private enum Effect
    {
        None = 0,
        Notify = 1,
        Save = 2,
        Changed = Notify | Save,
        /// <summary>The active location moved: AppState follows it.</summary>
        Moved = 4,
        /// <summary>
        /// A tab was opened or activated: AppState and the selection follow it, and its route is
        /// requested.
        /// </summary>
        Activated = 8,
    }

    private Effect Apply(WorkspaceCommand command)
    {
        var tab = ActiveTab;
        // View and history commands act on the focused pane of a split, else on the tab.
        var pane = ActivePane;
        var presentation = pane?.Presentation ?? tab?.Presentation;
        switch (command)
        {
            case OpenLibraryWorkspace open:
                return Open(WorkspaceSurfaceKind.Files, open.Site, open.Library, null, null, open.Activate);
            case OpenFilesWorkspace open:
                return Open(WorkspaceSurfaceKind.Files, open.Site, open.Library, open.Path, open.ItemId, open.Activate);
            case OpenFolderWorkspace open:
                return Open(WorkspaceSurfaceKind.Folder, open.Site, open.Library, open.Path, open.ItemId, open.Activate);
            case OpenRecycleBinWorkspace open:
                // A recycle bin opened without a drive id is site-wide and has no library.
                var library = open.DriveId is null
                    ? null
                    : new LibrarySummaryRowData { DriveId = open.DriveId, DisplayName = open.LibraryName ?? "" };
                return Open(WorkspaceSurfaceKind.RecycleBin, open.Site, library, null, null, open.Activate);
            case OpenStorageWorkspace open:
                return Open(WorkspaceSurfaceKind.Storage, open.Site, open.Library, open.FolderPath, open.FolderItemId, open.Activate);
            case ActivateWorkspaceTab activate:
                return Activate(State.Tabs.Find(candidate => candidate.TabId == activate.TabId));
            case CloseWorkspaceTab close:
                return CloseTabs((candidate, _) => candidate.TabId == close.TabId, null);
            case CloseOtherWorkspaceTabs close:
                return CloseTabs((candidate, _) => candidate.TabId != close.TabId, close.TabId);
            case CloseWorkspaceTabsToRight close:
                var keepIndex = State.Tabs.FindIndex(candidate => candidate.TabId == close.TabId);
                // An unknown tab id closes nothing rather than every tab.
                return keepIndex < 0 ? Effect.None : CloseTabs((_, index) => index > keepIndex, close.TabId);
            case ReopenClosedWorkspaceTab:
                return Reopen();
            case MoveWorkspaceTab move:
                var from = State.Tabs.FindIndex(candidate => candidate.TabId == move.TabId);
                if (from < 0)
                    return Effect.None;
                var moved = State.Tabs[from];
                State.Tabs.RemoveAt(from);
                // The clamp uses the count after removal, so any index past the end moves the tab
                // last. With 5 tabs, moving index 0 to 9 puts it at index 4.
                State.Tabs.Insert(Math.Clamp(move.NewIndex, 0, State.Tabs.Count), moved);
                return Effect.Changed;
            case SetWorkspaceLayout layout:
                State.LayoutMode = layout.Mode;
                return Effect.Changed;
            case ChooseWorkspaceLocation:
                // No tab is active, so the layout shows the "Choose a library" state.
                State.ActiveTabId = null;
                return Effect.Changed;
            case RetryWorkspaceLocation when tab is not null:
                tab.LoadState = WorkspaceTabLoadState.Ready;
                tab.RecoverableErrorCode = null;
                _snapshots.RemoveTab(tab.TabId);
                // Dropping the cached snapshot and requesting the route again makes the location
                // load anew.
                return Effect.Changed | Effect.Activated;
            case MarkWorkspaceLocationUnavailable unavailable when tab is not null:
                tab.LoadState = WorkspaceTabLoadState.Unavailable;
                tab.RecoverableErrorCode = unavailable.ErrorCode;
                return Effect.Changed;

            case NavigateWorkspace navigate when tab is not null:
                // This moves the tab's own history even while the tab is split; panes move through
                // NavigateWorkspacePane.
                return Navigate(tab.Navigation, tab.Presentation, navigate.Path, navigate.ItemId);
            case NavigateWorkspaceBack or NavigateWorkspaceForward when tab is not null:
                // presentation is non-null here because a tab is active.
                return Step(pane?.Navigation ?? tab.Navigation, presentation!, back: command is NavigateWorkspaceBack);
            case SetWorkspaceViewMode view when tab is not null:
                presentation!.ViewMode = view.Mode;
                // Remembered per location, so the location opens in this view next time.
                State.LocationViewModes[(pane?.Identity ?? tab.Identity).Canonical] = view.Mode;
                return Effect.Changed;
            case SetWorkspaceSort sort when presentation is not null:
                presentation.SortKey = sort.Key;
                presentation.SortAscending = sort.Ascending;
                return Effect.Changed;
            case SetWorkspaceFilter filter when presentation is not null:
                presentation.Filter = filter.Filter;
                return Effect.Changed;
            case SetWorkspaceSearch search when presentation is not null:
                presentation.SearchText = search.SearchText;
                return Effect.Changed;
            case SetWorkspaceTreeExpansion expansion when presentation is not null:
                if (expansion.Expanded)
                    presentation.ExpandedTreeItemIds.Add(expansion.ItemId);
                else
                    presentation.ExpandedTreeItemIds.Remove(expansion.ItemId);
                return Effect.Changed;
            case SetWorkspaceSelection selection when tab is not null:
                // Selection is stored on the tab's presentation, not on a split pane's.
                tab.Presentation.SelectedItemIds =
                    new HashSet<string>(selection.Items.Select(item => item.Id), StringComparer.Ordinal);
                // An empty selection reaches the Properties panel only when it anchors there (the
                // panel then shows the current location); otherwise the panel keeps its item.
                if (selection.ProjectProperties && (selection.Items.Count > 0 || selection.AnchorIfEmpty))
                    _selection.SelectMany(selection.Items);
                return Effect.Changed;
            case SetWorkspaceFocus focus when tab is not null:
                tab.Presentation.FocusedItemId = focus.ItemId;
                return Effect.Changed;
            case SetWorkspaceScrollAnchor scroll when tab is not null:
                // Saved for the next restore, not shown: no render is needed.
                tab.Presentation.ScrollOffset = scroll.Offset;
                // Returns Save only: no OnChange and no render.
                return Effect.Save;

            case CreateWorkspaceSplit create when tab is not null && tab.ContentMode != WorkspaceTabContentMode.Compare:
                return CreateSplit(tab, create.Orientation);
            case CloseWorkspaceSplit close when tab?.Split is { } split:
                var kept = close.KeepSide == WorkspacePaneSide.Left ? split.Left : split.Right;
                // A kept pane with no location leaves the tab at its current location.
                if (kept.HasLocation)
                    ApplyPane(tab, kept);
                tab.Split = null;
                // Closing the split also leaves any comparison, so the tab browses one location.
                tab.Compare = null;
                tab.ContentMode = WorkspaceTabContentMode.Browse;
                return Effect.Changed | Effect.Moved;
            case PromoteWorkspaceSplitToTabs
                when tab is not null && ActiveSplit is { Left.HasLocation: true, Right.HasLocation: true } split:
                return PromoteSplit(tab, split);
            case SwapWorkspacePanes when ActiveSplit is { } split:
                (split.Left, split.Right) = (split.Right, split.Left);
                split.Left.Side = WorkspacePaneSide.Left;
                split.Right.Side = WorkspacePaneSide.Right;
                // Focus stays with the pane it was on.
                split.FocusedSide = split.FocusedSide == WorkspacePaneSide.Left
                    ? WorkspacePaneSide.Right
                    : WorkspacePaneSide.Left;
                return Effect.Changed;
            case FocusWorkspacePane focus when ActiveSplit is { } split:
                if (split.FocusedSide == focus.Side)
                    return Effect.None;
                split.FocusedSide = focus.Side;
                return Effect.Changed | Effect.Moved;
            case SetWorkspaceSplitRatio ratio when ActiveSplit is { } split:
                // The ratio is stored as given, with no clamping.
                split.Ratio = ratio.Ratio;
                return Effect.Changed;
            case SetWorkspacePaneViewMode view when ActiveSplit is { } split:
                var viewPane = Pane(split, view.Side);
                viewPane.Presentation.ViewMode = view.Mode;
                // An empty pane has no identity, so no per-location view mode is remembered for
                // it.
                if (viewPane.Identity is { } identity)
                    State.LocationViewModes[identity.Canonical] = view.Mode;
                return Effect.Changed;
            case SetWorkspacePaneSelection selection when ActiveSplit is { } split:
                Pane(split, selection.Side).Presentation.SelectedItemIds =
                    new HashSet<string>(selection.Items.Select(item => item.Id), StringComparer.Ordinal);
                // Unlike the tab's selection, a pane's selection always reaches the selection
                // state.
                _selection.SelectMany(selection.Items);
                return Effect.Changed;
            case SetWorkspacePaneFocus focus when ActiveSplit is { } split:
                Pane(split, focus.Side).Presentation.FocusedItemId = focus.ItemId;
                return Effect.Changed;
            case NavigateWorkspacePane navigate when ActiveSplit is { } split:
                var navigated = Pane(split, navigate.Side);
                return Navigate(navigated.Navigation, navigated.Presentation, navigate.Path, navigate.ItemId);

            case OpenWorkspaceComparison open when tab is not null && open.Left.HasLocation && open.Right.HasLocation:
                tab.Compare = new WorkspaceCompareState
                {
                    // Copies, so browsing the panes afterwards does not move the compared roots.
                    Left = Copy(open.Left),
                    Right = Copy(open.Right),
                    ProfileKind = open.Profile,
                };
                tab.ContentMode = WorkspaceTabContentMode.Compare;
                return Effect.Changed;
            case CloseWorkspaceComparison when tab is not null && tab.ContentMode == WorkspaceTabContentMode.Compare:
                tab.Compare = null;
                tab.ContentMode = tab.Split is null
                    ? WorkspaceTabContentMode.Browse
                    : WorkspaceTabContentMode.SplitBrowse;
                return Effect.Changed;
            case SetWorkspaceComparisonResults results:
                if (State.Tabs.Find(candidate => candidate.TabId == results.TabId)?.Compare is not { } target ||
                    target.SessionId != results.SessionId)
                    return Effect.None;
                target.Rows = results.Result.Rows;
                target.Summary = results.Result.Summary;
                target.LastCompletedUtc = results.Result.CompletedAtUtc;
                // Results computed for older criteria are shown, but as stale.
                target.ResultsAreStale = results.CriteriaRevision != target.CriteriaRevision;
                return Effect.Changed;
            case SetWorkspaceComparisonProfile profile when ActiveComparison is { } comparison:
                comparison.ProfileKind = profile.Profile;
                // Bumping CriteriaRevision makes results still in flight for the old profile
                // arrive marked stale.
                MarkStale(comparison);
                return Effect.Changed;
            case SetWorkspaceComparisonFilter filter when ActiveComparison is { } comparison:
                // Filter and search change only what is shown; the criteria revision stays.
                comparison.Filter = filter.Filter;
                return Effect.Changed;
            case SetWorkspaceComparisonSearch search when ActiveComparison is { } comparison:
                comparison.SearchText = search.SearchText;
                return Effect.Changed;
            case SetWorkspaceComparisonSelection selection when ActiveComparison is { } comparison:
                comparison.SelectedRowIds = new HashSet<string>(selection.RowIds, StringComparer.Ordinal);
                return Effect.Changed;
            case SetWorkspaceComparisonExpansion expansion when ActiveComparison is { } comparison:
                if (expansion.Expanded)
                    comparison.ExpandedRowIds.Add(expansion.RowId);
                else
                    comparison.ExpandedRowIds.Remove(expansion.RowId);
                return Effect.Changed;
            case SetWorkspaceComparisonExpansions expansions when ActiveComparison is { } comparison:
                comparison.ExpandedRowIds = new HashSet<string>(expansions.RowIds, StringComparer.Ordinal);
                return Effect.Changed;
            case MarkWorkspaceComparisonStale when ActiveComparison is { } comparison:
                MarkStale(comparison);
                return Effect.Changed;
            case SetWorkspaceReconciliationPlan plan when ActiveComparison is { } comparison:
                comparison.DraftPlan = plan.Plan;
                // A cleared draft keeps the revision, so the next plan still supersedes it.
                if (plan.Plan is not null)
                    comparison.PlanRevision = Math.Max(comparison.PlanRevision, plan.Plan.Revision);
                return Effect.Changed;

            case SetPanelMode mode when Panel(mode.Panel) is { } preference:
                preference.DesiredMode = mode.Mode;
                if (mode.Mode != WorkspacePanelMode.Hidden)
                {
                    // This is the mode to return to when a hidden panel is shown again.
                    preference.LastNonHiddenMode = mode.Mode;
                    preference.LastActivatedUtc = DateTimeOffset.UtcNow;
                }
                // Only an auto-hidden panel opens temporarily.
                if (mode.Mode != WorkspacePanelMode.AutoHide && State.Panels.TemporarilyExpandedPanel == mode.Panel)
                    State.Panels.TemporarilyExpandedPanel = null;
                return Effect.Changed;
            case SetPanelWidth width when Panel(width.Panel) is { } preference:
                // For example, 150 becomes 200 and 1000 becomes 800.
                preference.PreferredWidth = Math.Clamp(width.Width, MinimumPanelWidth, MaximumPanelWidth);
                return Effect.Changed;
            case SetTemporaryPanel temporary:
                State.Panels.TemporarilyExpandedPanel = temporary.Panel;
                if (Panel(temporary.Panel) is { } opened)
                    opened.LastActivatedUtc = DateTimeOffset.UtcNow;
                // Returns Notify only, so opening a panel temporarily schedules no save.
                return Effect.Notify;
            case ViewportChanged viewport:
                // The width is not saved. A re-render happens only when the resolved Properties or
                // Storage mode changes.
                var before = EffectivePanelLayout;
                _availableWidth = viewport.AvailableWidth;
                var after = EffectivePanelLayout;
                return before.Properties == after.Properties && before.Storage == after.Storage
                    ? Effect.None
                    : Effect.Notify;
        }

        // A command that needs an active tab, split or comparison does nothing without one.
        return Effect.None;
    }

    private void Publish(Effect effect)
    {
        // SingleView is worked out again on every publish, so it follows the active tab and the
        // layout mode.
        State.SingleView = State.LayoutMode == WorkspaceLayoutMode.SingleView
            ? State.Tabs.Find(tab => tab.TabId == State.ActiveTabId)
            : null;
        // AppState and the selection are updated before OnChange, so handlers see the new
        // location. NavigationRequested comes last.
        if ((effect & (Effect.Moved | Effect.Activated)) != 0)
            ProjectLocation();
        var tab = ActiveTab;
        if ((effect & Effect.Activated) != 0 && tab is not null)
            _selection.RestoreIds(tab.Presentation.SelectedItemIds);
        if ((effect & Effect.Notify) != 0)
            OnChange?.Invoke();
        if ((effect & Effect.Activated) != 0 && tab is not null)
            NavigationRequested?.Invoke(tab.Route);
        // Commands applied before InitializeAsync change State but are never saved.
        if ((effect & Effect.Save) != 0 && IsInitialized)
            _ = SaveLaterAsync(++_saveRevision);
    }

    private async Task SaveLaterAsync(int revision)
    {
        // This is a debounce. Three commands 100 ms apart schedule revisions 1, 2 and 3; after the
        // delay only revision 3 still matches, so the session is written once.
        await Task.Delay(SaveDelay);
        if (revision != _saveRevision)
            return;
        try
        {
            // Nothing awaits this task, so a failed write is logged here and never reaches the
            // command that caused it.
            await FlushAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Saving the workspace session failed");
        }
    }

    private async Task<FileManagerWorkspaceSessionDocument> LoadDocumentAsync(CancellationToken cancellationToken)
    {
        var record = await OffUiThread.RunAsync(
            _ => Task.FromResult<FileManagerWorkspaceSessionRecord?>(_sessions.Get(UserId, ProductId)),
            cancellationToken);
        if (record is null)
            return new FileManagerWorkspaceSessionDocument();
        try
        {
            var document = JsonSerializer.Deserialize<FileManagerWorkspaceSessionDocument>(record.PayloadJson);
            if (document?.SchemaVersion == FileManagerWorkspaceSessionDocument.CurrentSchemaVersion)
            {
                // Deserializing drops the dictionary's case-insensitive comparer.
                document.TenantStates = new(document.TenantStates, StringComparer.OrdinalIgnoreCase);
                return document;
            }
        }
        catch (JsonException)
        {
        }

        // An unreadable session is set aside, so the next save does not overwrite it.
        Log.Warning("The saved workspace session could not be read and was quarantined");
        await OffUiThread.RunAsync(_ =>
        {
            _sessions.Quarantine(record, "Unreadable workspace session payload");
            return Task.CompletedTask;
        }, cancellationToken);
        return new FileManagerWorkspaceSessionDocument();
    }

    /// <summary>
    /// Opens the location in a new tab or focuses the tab already showing it. While the active
    /// tab browses in two panes, a library or folder goes to its focused pane instead.
    /// </summary>
    private Effect Open(
        WorkspaceSurfaceKind kind,
        SiteWithAccess site,
        LibrarySummaryRowData? library,
        string? path,
        string? itemId,
        bool activate)
    {
        // While the active tab is split, opening a library or folder to activate it replaces the
        // focused pane's location. That pane's history and view state start afresh.
        if (activate && kind is WorkspaceSurfaceKind.Files or WorkspaceSurfaceKind.Folder && ActivePane is { } pane)
        {
            pane.Identity = Key(kind, site, library, itemId);
            pane.Kind = kind;
            pane.SiteId = site.SiteId;
            pane.SiteName = site.SiteName;
            pane.SiteUrl = site.SiteUrl;
            pane.DriveId = library?.DriveId;
            pane.ListId = library?.ListId;
            pane.LibraryName = library?.DisplayName;
            pane.RootItemId = kind == WorkspaceSurfaceKind.Folder ? itemId : null;
            pane.Navigation = new WorkspaceNavigationState { CurrentPath = path, CurrentItemId = itemId };
            pane.Presentation = new WorkspacePresentationState { ViewMode = ViewModeFor(pane.Identity) };
            pane.LoadState = WorkspaceTabLoadState.Ready;
            pane.RecoverableErrorCode = null;
            // Location objects are kept per pane id, so ProjectLocation can use them for the
            // focused pane.
            _locations[pane.PaneId] = (site, library);
            return Effect.Changed | Effect.Moved;
        }

        var identity = Key(kind, site, library, itemId);
        // Tabs match by canonical location key. The key holds the item id only for folder tabs, so
        // opening Files at another path reuses the library's tab and navigates it.
        var tab = State.Tabs.Find(candidate => candidate.Identity.Canonical == identity.Canonical);
        var effect = Effect.Changed;
        if (tab is null)
        {
            tab = new WorkspaceTabState
            {
                Identity = identity,
                Kind = kind,
                Title = Title(kind, site.SiteName, library?.DisplayName, path),
                Icon = kind switch
                {
                    WorkspaceSurfaceKind.RecycleBin => "trash",
                    WorkspaceSurfaceKind.Storage => "chart",
                    _ => "folder"
                },
                SiteId = site.SiteId,
                SiteName = site.SiteName,
                SiteUrl = site.SiteUrl,
                DriveId = library?.DriveId,
                ListId = library?.ListId,
                LibraryName = library?.DisplayName,
                RootItemId = kind == WorkspaceSurfaceKind.Folder ? itemId : null,
                Navigation = new WorkspaceNavigationState { CurrentPath = path, CurrentItemId = itemId },
                Presentation = new WorkspacePresentationState { ViewMode = ViewModeFor(identity) },
            };
            State.Tabs.Add(tab);
        }
        else if (path is not null || itemId is not null)
        {
            effect |= Navigate(tab.Navigation, tab.Presentation, path, itemId);
        }

        // The site and library objects are refreshed even for an existing tab.
        _locations[tab.TabId] = (site, library);
        // Without activate, a new tab is added in the background: no route is requested and the
        // active tab stays.
        return activate ? effect | Activate(tab) : effect;
    }

    private Effect Activate(WorkspaceTabState? tab)
    {
        if (tab is null)
            return Effect.None;
        State.ActiveTabId = tab.TabId;
        tab.LastActivatedUtc = DateTimeOffset.UtcNow;
        return Effect.Changed | Effect.Activated;
    }

    /// <summary>
    /// Closes the matching tabs into the recently-closed list. A closed active tab hands the focus
    /// to <paramref name="keep"/>, else to its right neighbour, else to its left one.
    /// </summary>
    private Effect CloseTabs(Func<WorkspaceTabState, int, bool> close, Guid? keep)
    {
        // The indexes are read before any removal, because CloseWorkspaceTabsToRight matches on
        // position in the current list.
        var closing = State.Tabs.Where((tab, index) => close(tab, index)).ToList();
        if (closing.Count == 0)
            return Effect.None;

        var activeIndex = State.Tabs.FindIndex(tab => tab.TabId == State.ActiveTabId);
        var activeClosed = activeIndex >= 0 && closing.Contains(State.Tabs[activeIndex]);
        foreach (var tab in closing)
        {
            // OriginalIndex is read after the earlier closed tabs have left the list. Closing C, D
            // and E from A–E records all three at index 2, newest first. Reopening E, then D, then
            // C at 2 rebuilds A–E in order.
            State.RecentlyClosed.Insert(0, new ClosedWorkspaceTab { Tab = tab, OriginalIndex = State.Tabs.IndexOf(tab) });
            State.Tabs.Remove(tab);
            Forget(tab.TabId);
        }
        // Anything past the newest 20 closed tabs is dropped.
        if (State.RecentlyClosed.Count > MaxRecentlyClosed)
            State.RecentlyClosed.RemoveRange(MaxRecentlyClosed, State.RecentlyClosed.Count - MaxRecentlyClosed);

        if (!activeClosed)
            return Effect.Changed;
        // With no keep id, the tab that slides into the closed one's index takes focus (its right
        // neighbour). If none slid in, the last tab takes focus. Closing index 4 of 5 leaves 4
        // tabs, so index 3 gets focus.
        var next = keep is { } keepId
            ? State.Tabs.Find(tab => tab.TabId == keepId)
            : State.Tabs.Count == 0 ? null : State.Tabs[Math.Min(activeIndex, State.Tabs.Count - 1)];
        if (next is not null)
            return Activate(next);
        State.ActiveTabId = null;
        return Effect.Changed;
    }

    private Effect Reopen()
    {
        if (State.RecentlyClosed.Count == 0)
            return Effect.None;
        var closed = State.RecentlyClosed[0];
        State.RecentlyClosed.RemoveAt(0);
        // Fewer tabs may exist now than at close time; an index past the end appends.
        State.Tabs.Insert(Math.Clamp(closed.OriginalIndex, 0, State.Tabs.Count), closed.Tab);
        return Activate(closed.Tab);
    }

    private Effect CreateSplit(WorkspaceTabState tab, WorkspaceSplitOrientation orientation)
    {
        // Splitting a split tab again only turns it.
        if (tab.ContentMode == WorkspaceTabContentMode.SplitBrowse && tab.Split is { } existing)
        {
            existing.Orientation = orientation;
            return Effect.Changed;
        }

        // The left pane takes the tab's current folder and a copy of its view. Back and forward
        // history are not carried over.
        var left = new WorkspacePaneState
        {
            Side = WorkspacePaneSide.Left,
            Identity = tab.Identity,
            Kind = tab.Kind,
            SiteId = tab.SiteId,
            SiteName = tab.SiteName,
            SiteUrl = tab.SiteUrl,
            DriveId = tab.DriveId,
            ListId = tab.ListId,
            LibraryName = tab.LibraryName,
            RootItemId = tab.RootItemId,
            Navigation = new WorkspaceNavigationState
            {
                CurrentPath = tab.Navigation.CurrentPath,
                CurrentItemId = tab.Navigation.CurrentItemId
            },
            Presentation = Copy(tab.Presentation),
        };
        if (_locations.TryGetValue(tab.TabId, out var location))
            _locations[left.PaneId] = location;
        // The new right pane is empty and focused, so the next library chosen in the rail opens there.
        tab.Split = new WorkspaceSplitState { Orientation = orientation, Left = left, FocusedSide = WorkspacePaneSide.Right };
        tab.ContentMode = WorkspaceTabContentMode.SplitBrowse;
        return Effect.Changed;
    }

    /// <summary>The left pane stays in this tab and the right one opens as the next tab.</summary>
    private Effect PromoteSplit(WorkspaceTabState tab, WorkspaceSplitState split)
    {
        // The left pane is applied first; the right pane becomes a new tab placed just after this
        // one.
        ApplyPane(tab, split.Left);
        var right = new WorkspaceTabState();
        ApplyPane(right, split.Right);
        tab.Split = null;
        tab.ContentMode = WorkspaceTabContentMode.Browse;
        State.Tabs.Insert(State.Tabs.IndexOf(tab) + 1, right);
        // Focus follows whichever pane was focused.
        return Activate(split.FocusedSide == WorkspacePaneSide.Right ? right : tab);
    }

    /// <summary>Makes the tab show the pane's location, history and view.</summary>
    private void ApplyPane(WorkspaceTabState tab, WorkspacePaneState pane)
    {
        // A pane without an identity leaves the tab's identity as it was.
        tab.Identity = pane.Identity ?? tab.Identity;
        tab.Kind = pane.Kind;
        tab.Title = Title(pane.Kind, pane.SiteName, pane.LibraryName, pane.Navigation.CurrentPath);
        tab.SiteId = pane.SiteId;
        tab.SiteName = pane.SiteName;
        tab.SiteUrl = pane.SiteUrl;
        tab.DriveId = pane.DriveId;
        tab.ListId = pane.ListId;
        tab.LibraryName = pane.LibraryName;
        tab.RootItemId = pane.RootItemId;
        tab.Navigation = pane.Navigation;
        tab.Presentation = pane.Presentation;
        tab.LoadState = pane.LoadState;
        tab.RecoverableErrorCode = pane.RecoverableErrorCode;
        // The pane's site and library objects move to the tab, so ProjectLocation need not rebuild
        // them.
        if (_locations.TryGetValue(pane.PaneId, out var location))
            _locations[tab.TabId] = location;
    }

    /// <summary>Moves to a new folder; its selection, focus and scroll start afresh.</summary>
    private static Effect Navigate(
        WorkspaceNavigationState navigation,
        WorkspacePresentationState presentation,
        string? path,
        string? itemId)
    {
        // Opening the current folder again adds no history entry and keeps the selection.
        if (navigation.CurrentPath == path && navigation.CurrentItemId == itemId)
            return Effect.None;
        navigation.Navigate(path!, itemId!);
        ResetFolderView(presentation);
        return Effect.Changed | Effect.Moved;
    }

    /// <summary>Goes one entry back (or forward), keeping the current folder on the other list.</summary>
    private static Effect Step(WorkspaceNavigationState navigation, WorkspacePresentationState presentation, bool back)
    {
        // With Back [A, B] and current C, stepping back gives Back [A], Forward [C], current B.
        var from = back ? navigation.Back : navigation.Forward;
        var to = back ? navigation.Forward : navigation.Back;
        if (from.Count == 0)
            return Effect.None;
        var entry = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(new WorkspaceHistoryEntry(navigation.CurrentPath, navigation.CurrentItemId));
        navigation.CurrentPath = entry.Path;
        navigation.CurrentItemId = entry.ItemId;
        ResetFolderView(presentation);
        return Effect.Changed | Effect.Moved;
    }

    private static void ResetFolderView(WorkspacePresentationState presentation)
    {
        presentation.SelectedItemIds.Clear();
        presentation.FocusedItemId = null;
        presentation.ScrollOffset = 0;
    }

    private static void MarkStale(WorkspaceCompareState comparison)
    {
        comparison.CriteriaRevision++;
        comparison.ResultsAreStale = true;
    }

    /// <summary>Shows the active tab's location (its focused pane's, in a split) in AppState.</summary>
    private void ProjectLocation()
    {
        if (ActiveTab is not { } tab)
            return;
        // An empty focused pane falls back to the tab's own location.
        var pane = ActivePane is { HasLocation: true } focused ? focused : null;
        var navigation = pane?.Navigation ?? tab.Navigation;
        // After a restore no objects are kept, so they are rebuilt from the saved fields.
        var (site, library) = _locations.TryGetValue(pane?.PaneId ?? tab.TabId, out var known)
            ? known
            : pane is not null
                ? Rebuild(pane.SiteId, pane.SiteName, pane.SiteUrl, pane.DriveId, pane.ListId, pane.LibraryName)
                : Rebuild(tab.SiteId, tab.SiteName, tab.SiteUrl, tab.DriveId, tab.ListId, tab.LibraryName);
        // A site-wide recycle bin or storage tab has no library.
        _appState.SetLocation(site, library!, navigation.CurrentPath, navigation.CurrentItemId);
    }

    private static (SiteWithAccess Site, LibrarySummaryRowData? Library) Rebuild(
        string siteId, string siteName, string siteUrl, string? driveId, string? listId, string? libraryName) =>
        (new SiteWithAccess { SiteId = siteId, SiteName = siteName, SiteUrl = siteUrl, HasAccess = true },
            string.IsNullOrWhiteSpace(driveId)
                ? null
                : new LibrarySummaryRowData { DriveId = driveId, ListId = listId ?? "", DisplayName = libraryName ?? "" });

    private void Forget(Guid tabId)
    {
        _requests.CancelTab(tabId);
        _snapshots.RemoveTab(tabId);
        _locations.Remove(tabId);
    }

    /// <summary>
    /// The item id is part of the key only for folder tabs, so a folder tab is unique per root
    /// folder.
    /// </summary>
    private WorkspaceLocationKey Key(WorkspaceSurfaceKind kind, SiteWithAccess site, LibrarySummaryRowData? library, string? itemId) =>
        new(_tenantId, kind, site.SiteId, library?.DriveId, kind == WorkspaceSurfaceKind.Folder ? itemId : null, null);

    private FileViewMode ViewModeFor(WorkspaceLocationKey identity) =>
        State.LocationViewModes.TryGetValue(identity.Canonical, out var mode) ? mode : State.DefaultFileViewMode;

    private WorkspacePanelPreference? Panel(string? name) => name switch
    {
        "properties" => State.Panels.Properties,
        "storage" => State.Panels.Storage,
        _ => null
    };

    private static WorkspacePaneState Pane(WorkspaceSplitState split, WorkspacePaneSide side) =>
        side == WorkspacePaneSide.Left ? split.Left : split.Right;

    private static string Title(WorkspaceSurfaceKind kind, string siteName, string? libraryName, string? path) => kind switch
    {
        WorkspaceSurfaceKind.RecycleBin => "Recycle Bin – " + siteName,
        WorkspaceSurfaceKind.Storage => "Storage – " + siteName,
        WorkspaceSurfaceKind.Folder when path?.Split('/', StringSplitOptions.RemoveEmptyEntries) is [.., var folder] => folder,
        _ => string.IsNullOrWhiteSpace(libraryName) ? siteName : libraryName
    };

    /// <summary>
    /// This is a deep copy through a JSON round trip, so only what System.Text.Json serializes
    /// carries over.
    /// </summary>
    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
}
