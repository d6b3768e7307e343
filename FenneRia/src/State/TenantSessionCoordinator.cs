/*
 * Keeps one tenant session projected into the app's state holders: it starts the signed-in
 * session, switches to an existing or newly added tenant, and signs out, all under one gate.
 * Switching and sign-out first stop the current tenant's site sync, post-login tasks and jobs,
 * then drain messaging and quiesce the workspace, and only after that tear down tenant-scoped
 * state and project the next tenant. A failure before teardown only resumes the outgoing tenant's
 * paused work. A failure after teardown reactivates the captured outgoing session and projects it
 * again. If that also fails, all tenant state is cleared and AuthenticationRequired is raised.
 */
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Time;
using FenneRia.Messaging;

namespace FenneRia.State;

/// <summary>
/// Subscribers follow progress through OnChange and read IsSwitching and LastError, which every
/// public session operation resets at its start.
/// </summary>
public sealed class TenantSessionCoordinator : ITenantSessionCoordinator, IDisposable
{
    /// <summary>
    /// Passed to every job quiesce; when jobs do not stop within 30 seconds, the operation backs
    /// out instead of tearing state down.
    /// </summary>
    private static readonly TimeSpan JobQuiesceTimeout = TimeSpan.FromSeconds(30);

    private readonly IAuthService _auth;
    private readonly IPostLoginInitializer _postLogin;
    private readonly IJobService _jobs;
    private readonly IMessagingService _messaging;
    private readonly WorkspaceStore _workspace;
    private readonly AppState _appState;
    private readonly ISitesService _sites;
    private readonly SiteGroupsState _groups;
    private readonly SelectionState _selection;
    private readonly BrowseStatsState _browseStats;
    private readonly SearchState _search;
    private readonly UploadProgressState _uploads;
    private readonly CrashRecoveryState _crashRecovery;
    private readonly JobsState _jobsState;
    private readonly IUserService _users;
    private readonly IDisplayTimeService _displayTime;
    private readonly IGraphBrowsingService _graph;
    private readonly ISettingsService _settings;

    /// <summary>
    /// Serializes startup, sign-out, switch and add-tenant operations. Each one waits on it before
    /// its try block, so a cancelled wait throws without releasing a gate it never held.
    /// </summary>
    private readonly SemaphoreSlim _switchGate = new(1, 1);
    /// <summary>
    /// Token source of the running site sync. CancelSiteSync swaps it out atomically, and it is
    /// null when no sync runs.
    /// </summary>
    private CancellationTokenSource? _siteSyncCts;
    /// <summary>
    /// Bumped by every cancel and every start of site sync; a sync applies its results only while
    /// the value it captured is still current.
    /// </summary>
    private long _sessionGeneration;
    private bool _disposed;

    public TenantSessionCoordinator(
        IAuthService auth,
        IPostLoginInitializer postLogin,
        IJobService jobs,
        IMessagingService messaging,
        WorkspaceStore workspace,
        AppState appState,
        ISitesService sites,
        SiteGroupsState groups,
        SelectionState selection,
        BrowseStatsState browseStats,
        SearchState search,
        UploadProgressState uploads,
        CrashRecoveryState crashRecovery,
        JobsState jobsState,
        IUserService users,
        IDisplayTimeService displayTime,
        IGraphBrowsingService graph,
        ISettingsService settings)
    {
        _auth = auth;
        _postLogin = postLogin;
        _jobs = jobs;
        _messaging = messaging;
        _workspace = workspace;
        _appState = appState;
        _sites = sites;
        _groups = groups;
        _selection = selection;
        _browseStats = browseStats;
        _search = search;
        _uploads = uploads;
        _crashRecovery = crashRecovery;
        _jobsState = jobsState;
        _users = users;
        _displayTime = displayTime;
        _graph = graph;
        _settings = settings;
    }

    public TenantAccountDescriptor? CurrentTenant => _auth.CurrentTenant;
    /// <summary>
    /// Empty until RefreshTenantListAsync runs, and set back to empty after a successful sign-out.
    /// </summary>
    public IReadOnlyList<TenantAccountDescriptor> AvailableTenants { get; private set; } = Array.Empty<TenantAccountDescriptor>();
    /// <summary>
    /// True from the start of a startup, sign-out or switch until its finally block; listeners see
    /// both changes through OnChange.
    /// </summary>
    public bool IsSwitching { get; private set; }
    public string? LastError { get; private set; }
    public bool HasOpenTabs => _workspace.HasVisibleTabs;

    public event Action? OnChange;
    /// <summary>
    /// Raised with "/explore" after a successful switch and again after a rollback to the previous
    /// tenant.
    /// </summary>
    public event Action<string>? NavigationRequested;
    /// <summary>
    /// Raised when a failed switch or sign-out could not restore the previous session, after all
    /// tenant state has been cleared.
    /// </summary>
    public event Action? AuthenticationRequired;

    /// <summary>
    /// Replaces the list with the auth service's result and notifies; if the lookup throws, the
    /// exception propagates and the old list stays.
    /// </summary>
    public async Task RefreshTenantListAsync(CancellationToken ct = default)
    {
        AvailableTenants = await _auth.GetAvailableTenantsAsync(ct);
        Notify();
    }

    /// <summary>
    /// Projects the session the sign-in screen just made active, as a switch does for its target,
    /// then starts its background work and records the tenant as last used. Nothing runs without
    /// an active tenant. A failure clears the partial projection and reaches the sign-in screen,
    /// which shows it.
    /// </summary>
    public async Task InitializeStartupSessionAsync(CancellationToken ct = default)
    {
        await _switchGate.WaitAsync(ct);
        try
        {
            // With no active tenant the method returns at once; the finally block still clears
            // IsSwitching, notifies and releases the gate.
            if (_auth.CurrentTenant is not { } tenant)
                return;

            IsSwitching = true;
            LastError = null;
            Notify();

            await ActivateTargetAsync(tenant, ct, restoreWorkspaceSnapshot: true);
            await RefreshTenantListAsync(ct);
            // A sign-out leaves the job pipeline quiesced, so a sign-in after it admits work
            // again here, once the tenant is projected.
            _jobs.ResumeTenantSession();
            _postLogin.StartBackgroundTasks();
            StartSiteSync();
            // Committed with CancellationToken.None so a caller cancelling after activation cannot
            // stop the last-used time from being recorded.
            await _auth.CommitTenantProfileAsync(
                tenant with { LastUsedUtc = DateTimeOffset.UtcNow },
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Starting the signed-in tenant session failed");
            LastError = ex.Message;
            // The partial projection is cleared before the exception is rethrown, so no half-built
            // tenant state outlives the failure.
            ResetTenantProjection();
            throw;
        }
        finally
        {
            IsSwitching = false;
            Notify();
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Signs out: stops all current-tenant work, flushes the workspace, clears the projection and
    /// logs out, and reports a failure through the result when any stage cannot finish.
    /// </summary>
    public async Task<TenantSwitchResult> EndSessionAsync(CancellationToken ct = default)
    {
        await _switchGate.WaitAsync(ct);
        // The outgoing session is captured while it is still active, so a failure after teardown
        // can reactivate it; projectionReset records whether teardown has happened.
        PreparedTenantSession? outgoing = null;
        var projectionReset = false;
        try
        {
            if (_auth.CurrentTenant is not null)
                outgoing = await _auth.CaptureCurrentSessionAsync();

            IsSwitching = true;
            LastError = null;
            Notify();

            CancelSiteSync();
            await _postLogin.CancelAndWaitAsync();
            var jobsQuiesced = await _jobs.QuiesceTenantSessionAsync(JobQuiesceTimeout);
            // Nothing has changed yet, so sign-out is abandoned: jobs and background work resume
            // and a failed result is returned.
            if (!jobsQuiesced)
            {
                _jobs.ResumeTenantSession();
                RestoreOutgoingBackgroundWork();
                LastError = "Sign out was cancelled because current-tenant work could not be stopped safely.";
                Notify();
                return new TenantSwitchResult(false, LastError);
            }

            await _messaging.DrainAsync(ct);

            var workspaceQuiesced = await _workspace.CancelRequestsAndWaitAsync(ct);
            // The workspace gets the same treatment, and its request pause is lifted along with
            // the job pause.
            if (!workspaceQuiesced)
            {
                _workspace.ResumeRequests();
                _jobs.ResumeTenantSession();
                RestoreOutgoingBackgroundWork();
                LastError = "Sign out was cancelled because the current workspace was still busy.";
                Notify();
                return new TenantSwitchResult(false, LastError);
            }

            // Teardown starts here. The workspace is flushed before detached tabs are cleared.
            // projectionReset is set right after the reset, so the catch knows the outgoing
            // session must be projected again rather than just resumed.
            await _workspace.FlushAsync(ct);
            _workspace.ClearDetachedTenantTabs();
            ResetTenantProjection();
            projectionReset = true;
            await _auth.LogoutAsync();

            AvailableTenants = Array.Empty<TenantAccountDescriptor>();
            LastError = null;
            Notify();
            return new TenantSwitchResult(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Ending the tenant session failed");
            try
            {
                // For example, if LogoutAsync throws, projectionReset is true, so the captured
                // session is reactivated and projected again with its work restarted. If
                // DrainAsync throws instead, only the paused work is resumed.
                if (outgoing is not null && projectionReset)
                {
                    _auth.ActivatePreparedSession(outgoing);
                    await RestoreFailedEndProjectionAsync(outgoing.Tenant);
                }
                else
                {
                    _workspace.ResumeRequests();
                    _jobs.ResumeTenantSession();
                    RestoreOutgoingBackgroundWork();
                }
            }
            catch (Exception restoreEx)
            {
                // If recovery itself fails, every tenant-scoped state is cleared and the UI is
                // told to sign in again.
                Serilog.Log.Fatal(restoreEx, "Failed to recover the current tenant after sign-out failed");
                ResetTenantProjection();
                AuthenticationRequired?.Invoke();
                return new TenantSwitchResult(false,
                    "Sign out failed and the current session could not be restored. Please sign in again.");
            }

            LastError = "Could not sign out safely: " + ex.Message;
            return new TenantSwitchResult(false, LastError);
        }
        finally
        {
            // The captured session is disposed on every path, including after it was reactivated.
            outgoing?.Dispose();
            IsSwitching = false;
            Notify();
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Switching to the tenant already active (same auth kind, tenant id and account locator)
    /// succeeds without preparing anything. A failure in preparation, or one that escapes the core,
    /// becomes a failed result with LastError set instead of an exception.
    /// </summary>
    public async Task<TenantSwitchResult> SwitchAsync(TenantAccountDescriptor target, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        await _switchGate.WaitAsync(ct);
        try
        {
            if (SameTenant(_auth.CurrentTenant, target))
                return new TenantSwitchResult(true);

            // The prepared session is disposed when this method returns, after the core has either
            // activated it or rolled back.
            using var prepared = await _auth.PrepareTenantAsync(target, ct);
            return await SwitchPreparedCoreAsync(prepared, ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Tenant preparation failed for {TenantId}", target.TenantId);
            LastError = ex.Message;
            Notify();
            return new TenantSwitchResult(false, ex.Message);
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Always forces the interactive sign-in prompt, then switches to the resulting session under
    /// the gate.
    /// </summary>
    public async Task<TenantSwitchResult> AddInteractiveTenantAsync(CancellationToken ct = default)
    {
        await _switchGate.WaitAsync(ct);
        try
        {
            using var prepared = await _auth.PrepareInteractiveLoginAsync(forcePrompt: true, ct);
            return await SwitchPreparedCoreAsync(prepared, ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Adding an interactive tenant failed");
            LastError = ex.Message;
            Notify();
            return new TenantSwitchResult(false, ex.Message);
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Prepares a session from service-account credentials and switches to it. The credentials go
    /// straight to the auth service and are not kept in any field here.
    /// </summary>
    public async Task<TenantSwitchResult> AddServiceAccountTenantAsync(
        string tenantId,
        string clientId,
        string clientSecret,
        string username,
        string password,
        CancellationToken ct = default)
    {
        await _switchGate.WaitAsync(ct);
        try
        {
            using var prepared = await _auth.PrepareServiceAccountLoginAsync(
                tenantId, clientId, clientSecret, username, password, ct);
            return await SwitchPreparedCoreAsync(prepared, ct);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Adding a service-account tenant failed");
            LastError = ex.Message;
            Notify();
            return new TenantSwitchResult(false, ex.Message);
        }
        finally
        {
            _switchGate.Release();
        }
    }

    /// <summary>
    /// Called only while the caller holds the gate. The outgoing session and the tab setting are
    /// read before anything changes, so the forward path and the rollback use the same tab choice.
    /// destructiveBoundaryCrossed turns true once the workspace has been closed or retained for the
    /// switch, and jobsResumed once the new tenant's jobs were admitted.
    /// </summary>
    private async Task<TenantSwitchResult> SwitchPreparedCoreAsync(PreparedTenantSession prepared, CancellationToken ct)
    {
        using var outgoing = await _auth.CaptureCurrentSessionAsync();
        var closeAllTabs = _settings.GetTenantDataGuardrails().CloseAllOpenTabs;
        var destructiveBoundaryCrossed = false;
        var jobsResumed = false;

        IsSwitching = true;
        LastError = null;
        Notify();

        try
        {
            CancelSiteSync();
            await _postLogin.CancelAndWaitAsync();

            var jobsQuiesced = await _jobs.QuiesceTenantSessionAsync(JobQuiesceTimeout);
            // Nothing has been torn down yet, so the outgoing tenant's jobs, post-login tasks and
            // site sync restart, and the finally block notifies.
            if (!jobsQuiesced)
            {
                _jobs.ResumeTenantSession();
                _postLogin.StartBackgroundTasks();
                StartSiteSync();
                LastError = "The current tenant still has work that could not be stopped safely.";
                return new TenantSwitchResult(false, LastError);
            }

            await _messaging.DrainAsync(ct);

            // With CloseAllOpenTabs set, the target tenant starts without its workspace snapshot;
            // otherwise tabs are retained and the snapshot is restored on activation.
            if (closeAllTabs)
                await _workspace.CloseAllForTenantSwitchAsync(ct);
            else
                await _workspace.RetainForTenantSwitchAsync(ct);
            destructiveBoundaryCrossed = true;

            // The old projection is cleared before the prepared session becomes active, so no
            // outgoing tenant state shows under the new one.
            ResetTenantProjection();
            _auth.ActivatePreparedSession(prepared);
            await ActivateTargetAsync(prepared.Tenant, ct, restoreWorkspaceSnapshot: !closeAllTabs);

            await RefreshTenantListAsync(ct);
            _jobs.ResumeTenantSession();
            jobsResumed = true;
            _postLogin.StartBackgroundTasks();
            StartSiteSync();
            NavigationRequested?.Invoke("/explore");
            await _auth.CommitTenantProfileAsync(
                prepared.Tenant with { LastUsedUtc = DateTimeOffset.UtcNow },
                CancellationToken.None);
            return new TenantSwitchResult(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Tenant activation failed for {TenantId}", prepared.Tenant.TenantId);
            LastError = ex.Message;

            // Before the boundary the outgoing tenant is still projected, so only its paused work
            // resumes and the tenant list is refreshed.
            if (!destructiveBoundaryCrossed)
            {
                _workspace.ResumeRequests();
                _jobs.ResumeTenantSession();
                RestoreOutgoingBackgroundWork();
                await RefreshTenantListAsync(CancellationToken.None);
                return new TenantSwitchResult(false, ex.Message);
            }

            // After the boundary, rollback stops what the new tenant started. It quiesces the new
            // jobs only if they were resumed, then reactivates the captured session and projects
            // it with CancellationToken.None, so the caller's cancellation cannot interrupt
            // recovery.
            try
            {
                CancelSiteSync();
                await _postLogin.CancelAndWaitAsync();
                if (jobsResumed && !await _jobs.QuiesceTenantSessionAsync(JobQuiesceTimeout))
                    throw new InvalidOperationException("The new tenant's jobs could not be stopped before restoring the previous tenant.");
                _auth.ActivatePreparedSession(outgoing);
                await ActivateTargetAsync(outgoing.Tenant, CancellationToken.None, restoreWorkspaceSnapshot: !closeAllTabs);
                await _auth.CommitTenantProfileAsync(
                    outgoing.Tenant with { LastUsedUtc = DateTimeOffset.UtcNow },
                    CancellationToken.None);
                _jobs.ResumeTenantSession();
                _postLogin.StartBackgroundTasks();
                StartSiteSync();
                await RefreshTenantListAsync(CancellationToken.None);
                NavigationRequested?.Invoke("/explore");
            }
            catch (Exception rollbackEx)
            {
                // If rollback fails, all tenant state is cleared and AuthenticationRequired asks
                // the UI to sign in again.
                Serilog.Log.Fatal(rollbackEx,
                    "Tenant rollback failed after activation of {TenantId}",
                    prepared.Tenant.TenantId);
                ResetTenantProjection();
                AuthenticationRequired?.Invoke();
                return new TenantSwitchResult(false,
                    "The tenant switch failed and the previous session could not be restored. Please sign in again.");
            }

            return new TenantSwitchResult(false, destructiveBoundaryCrossed
                ? "The tenant could not be opened. The previous tenant was restored: " + ex.Message
                : ex.Message);
        }
        finally
        {
            // IsSwitching is cleared here, but the gate is released by the calling method.
            IsSwitching = false;
            Notify();
        }
    }

    /// <summary>
    /// Projects the tenant, passing ResetTenantProjection as the clear step, then flushes the
    /// workspace.
    /// </summary>
    private async Task ActivateTargetAsync(
        TenantAccountDescriptor tenant,
        CancellationToken ct,
        bool restoreWorkspaceSnapshot)
    {
        await ProjectTenantSessionAsync(tenant, ResetTenantProjection, restoreWorkspaceSnapshot, ct);
        await _workspace.FlushAsync(ct);
    }

    /// <summary>
    /// Projects the outgoing tenant again after a failed sign-out and restarts its jobs, post-login
    /// tasks and site sync, with no cancellation.
    /// </summary>
    private async Task RestoreFailedEndProjectionAsync(TenantAccountDescriptor tenant)
    {
        await ProjectTenantSessionAsync(tenant, ResetTenantProjection, restoreWorkspaceSnapshot: true, CancellationToken.None);
        _jobs.ResumeTenantSession();
        _postLogin.StartBackgroundTasks();
        StartSiteSync();
    }

    /// <summary>
    /// Runs three stages. First, off the UI thread, it initializes the tenant, then projects the
    /// user and refreshes display time. Second, it runs clearProjection on the calling context.
    /// Third, off the UI thread, it primes sites and reloads groups, and afterwards initializes the
    /// workspace with or without its saved snapshot.
    /// </summary>
    private async Task ProjectTenantSessionAsync(
        TenantAccountDescriptor tenant,
        Action clearProjection,
        bool restoreWorkspaceSnapshot,
        CancellationToken ct)
    {
        IReadOnlyList<RecoveredJobInfo> recovered = [];
        await OffUiThread.RunAsync(_ =>
        {
            _postLogin.InitializeTenantRequired(tenant.TenantId);
            // Opening the tenant's database publishes the jobs its last run left running; that
            // prompt belongs to this tenant and is published again after the clear.
            recovered = _crashRecovery.Jobs;
            ProjectAuthenticatedUser();
            _displayTime.Refresh();
            return Task.CompletedTask;
        }, ct);

        clearProjection();
        // Only a non-empty list is published again, so a tenant with nothing to recover leaves
        // crash recovery cleared.
        if (recovered.Count > 0)
            _crashRecovery.Publish(recovered);

        await OffUiThread.RunAsync(_ =>
        {
            PrimeSites();
            _groups.Reload();
            return Task.CompletedTask;
        }, ct);

        await _workspace.InitializeAsync(ct, restoreWorkspaceSnapshot);
    }

    /// <summary>
    /// The directory object id is passed only for an interactive tenant, and null for every other
    /// auth kind; the captured session is disposed once its values are read.
    /// </summary>
    private void ProjectAuthenticatedUser()
    {
        using var session = _auth.CaptureCurrentSession();
        _users.UpdateFromAad(
            _auth.UserEmail,
            _auth.UserDisplayName,
            _auth.CurrentTenant?.AuthKind is TenantAuthKind.Interactive ? session.AadObjectId : null,
            _auth.EffectiveTenantId);
    }
    /// <summary>
    /// Clears every tenant-scoped state holder, workspace first. Callers run it before a new
    /// session is activated and again inside projection.
    /// </summary>
    private void ResetTenantProjection()
    {
        _workspace.ResetTenantSession();
        _appState.ResetTenantSession();
        _sites.ClearSession();
        _groups.Clear();
        _selection.Clear();
        _browseStats.Clear();
        _search.Clear();
        _uploads.Clear();
        _crashRecovery.Clear();
        _jobsState.ResetTenantSession();
    }

    /// <summary>
    /// A cache failure is logged and swallowed so activation goes on; the site sync started
    /// afterwards can still fill the list.
    /// </summary>
    private void PrimeSites()
    {
        try
        {
            _sites.PrimeFromCache();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to prime tenant sites from cache");
        }
    }

    /// <summary>
    /// Starts a fire-and-forget fetch of the user's sites, skipped when there is no user email.
    /// Example: with the generation at 5, the cancel step makes it 6 and this step makes it 7,
    /// which the task captures; any later cancel makes it 8, and the task then drops its results.
    /// </summary>
    private void StartSiteSync()
    {
        CancelSiteSync();

        var generation = Interlocked.Increment(ref _sessionGeneration);
        var tenantId = _auth.CurrentTenant?.TenantId;
        var userEmail = _auth.UserEmail;

        var cts = new CancellationTokenSource();
        _siteSyncCts = cts;

        _ = Task.Run(async () =>
        {
            try
            {
                if (string.IsNullOrWhiteSpace(userEmail))
                    return;

                var freshSites = await _graph.GetSitesForCurrentUserAsync(cts.Token);

                // Results are dropped if the token was cancelled, the generation moved on, or the
                // active tenant changed meanwhile (tenant ids compared ignoring case).
                if (cts.IsCancellationRequested
                    || generation != Volatile.Read(ref _sessionGeneration)
                    || !string.Equals(tenantId, _auth.CurrentTenant?.TenantId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                _sites.SyncUserSites(
                    freshSites.Select(site => (site.SiteId, site.SiteName, site.SiteUrl)).ToList(),
                    userEmail);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to synchronize sites for tenant {TenantId}", tenantId);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// The generation is bumped first, so a sync that finishes before Cancel runs still finds
    /// itself stale. The source is then taken out atomically, and an already-disposed source is
    /// ignored when cancelled, before it is disposed.
    /// </summary>
    private void CancelSiteSync()
    {
        Interlocked.Increment(ref _sessionGeneration);
        var old = Interlocked.Exchange(ref _siteSyncCts, null);
        if (old is null)
            return;

        try
        {
            old.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        old.Dispose();
    }

    /// <summary>
    /// Restarts post-login tasks and site sync for a tenant that stays active after an aborted
    /// operation.
    /// </summary>
    private void RestoreOutgoingBackgroundWork()
    {
        _postLogin.StartBackgroundTasks();
        StartSiteSync();
    }

    /// <summary>
    /// A null current tenant never matches. Otherwise the auth kinds must be equal, and tenant id
    /// and account locator must match ignoring case, so ids "T1" and "t1" with the same kind and
    /// locator count as one tenant.
    /// </summary>
    private static bool SameTenant(TenantAccountDescriptor? left, TenantAccountDescriptor right) =>
        left is not null &&
        left.AuthKind == right.AuthKind &&
        string.Equals(left.TenantId, right.TenantId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.AccountLocator, right.AccountLocator, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Invokes OnChange synchronously, so handlers run inside whichever operation called it.
    /// </summary>
    private void Notify() => OnChange?.Invoke();

    /// <summary>
    /// Later calls return early; the first one cancels any site sync and disposes the gate.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        CancelSiteSync();
        _switchGate.Dispose();
    }
}
