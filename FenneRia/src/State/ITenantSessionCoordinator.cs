using FenneRia.Services.Services.Auth;

namespace FenneRia.State;

/// <summary>
/// App-wide login/tenant session lifecycle. There is exactly one active tenant at a time
/// (the workspace tab store reloads when the switch commits); <c>AvailableTenants</c> is
/// simply the list of tenants the user could switch to, captured from
/// <see cref="IPersistenceConfig.ProfileInfo"/> after each consent flow.
/// </summary>
public interface ITenantSessionCoordinator
{
    /// <summary>
    /// Tenants this user could switch to. Captured once at the end of the first consent
    /// (sign-in) flow and again after each successful add-tenant flow — not refreshed on
    /// every switch, since the per-session switch path (an <c>ITokenStore</c> swap) cannot
    /// fetch a new profile's tenant list. Empty until the initial sign-in populates it.
    /// </summary>
    IReadOnlyList<TenantAccountDescriptor> AvailableTenants { get; }

    /// <summary>The currently active tenant, or <c>null</c> before any sign-in or after <see cref="EndSessionAsync"/>.</summary>
    TenantAccountDescriptor CurrentTenant { get; }

    /// <summary>True while a switch (drain + swap + per-tenant init) is in flight. Disables the top-bar selector.</summary>
    bool IsSwitching { get; }

    /// <summary>Friendly message from the last failed switch; cleared when the next attempt starts.</summary>
    string LastError { get; }

    /// <summary>
    /// True if the active tenant has at least one open workspace tab — i.e. there is work to
    /// drain before the outgoing provider is disposed. False both before any tab is opened and
    /// after a sign-out (which closes every tab).
    /// </summary>
    bool HasOpenTabs { get; }

    /// <summary>
    /// Raised when any of the state properties above changes.
    /// </summary>
    event Action? OnChange;

    /// <summary>
    /// Fired when a switch wants the workspace surface pinned to a specific exact tab content
    /// (a file <c>SurfaceId</c> or a folder <c>RouteKey</c>). <see cref="TenantSwitchTransaction.FailedTransition"/>
    /// uses this to land a partially-loaded, closed tenant somewhere the user can retry from —
    /// the same exact-content navigation the startup restore uses.
    /// </summary>
    event Action<string> NavigationRequested;

    /// <summary>
    /// Fired once, during startup login, after the client's ID-token sign-in has completed.
    /// The already-signed-in root renders the workspace shell synchronously; app-owned
    /// two-step-verification enrollment then runs while that shell is visible.
    /// </summary>
    event Action AuthenticationRequired;

    /// <summary>
    /// Initializes the first tenant session when launch did not already authenticate it.
    /// Client identity must stay bound to that tenant; the connection prefers silent
    /// authentication and uses one extra user sign-in only when silent restore declines.
    /// After a successful refresh-token login the coordinator saves the client's ID-token
    /// marker through the startup backup consent flow.
    /// </summary>
    Task InitializeStartupSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Unified Profiles sign-out: anonymizes the active device row and the last usage event,
    /// freezes and closes every open workspace tab, preserves resumable transfer rows, dismisses
    /// and disposes every gateway-launched run, drains and disposes the active connection,
    /// clears <see cref="CurrentTenant"/>, and invalidates the per-session token cache. After
    /// this returns, <see cref="CurrentTenant"/> is null, every cached tenant gateway's
    /// connection has been disposed, no workspace tab survives (frozen zero-tab restore is
    /// established), and no gateway-owned run remains executable — yet the next startup is
    /// still a silent account restore rather than a fresh sign-in, because the per-tenant
    /// refresh tokens are deliberately NOT revoked (Profiles hides the profile but does not
    /// forget the login). The fenced teardown sequence is owned by
    /// <see cref="TenantSwitchTransaction.EndSessionAsync"/>. Idempotent.
    /// </summary>
    Task<TenantSwitchResult> EndSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Re-fetches the shared profile document and replaces the My Account submenu
    /// with it (alphabetized), so accounts added or removed outside this app
    /// instance appear without a restart. No-op when
    /// <see cref="IPersistenceConfig.ProfileInfo"/> is null (username/password sign-in),
    /// not signed in, or while a switch is in flight. The currently active tenant is
    /// re-centered on its own live <c>MeInfoAsync</c> result
    /// (<see cref="ITenantConnection.ActiveAccount"/>), not taken from the profile
    /// document's cached label — which can be stale across tenant renames — so a renamed
    /// active tenant reflects its current name even when the profile fetch itself fails.
    /// Failures are swallowed; a stale list is harmless.
    /// </summary>
    Task RefreshTenantListAsync(CancellationToken ct = default);

    /// <summary>
    /// Returns a result with an outcome rather than throwing when the switch fails; IsSwitching
    /// stays true while it runs and LastError is cleared when it starts.
    /// </summary>
    Task<TenantSwitchResult> SwitchAsync(TenantAccountDescriptor target, CancellationToken ct = default);

    /// <summary>
    /// Interactive add-tenant flow from My Account: runs the on-demand interactive multi-tenant
    /// consent (<see cref="IPersistenceConfig.AuthenticateInteractiveAsync"/> — browser on the
    /// first ever add, then an automatic silent attempt against the shared refresh token on
    /// subsequent adds that may resolve without further UI before falling back to
    /// the browser), refreshes the profile document so the My Account submenu shows the new
    /// tenant, then switches safely to it. The profile refresh happens before the switch
    /// and does NOT depend on the switch succeeding — so a transient failure draining/closing
    /// the current tenant's tabs (a busy job) can still leave the new tenant listed in the
    /// submenu even though <see cref="CurrentTenant"/> is unchanged. On success returns the
    /// switch's outcome; on a consent/auth shortfall returns
    /// <see cref="TenantSwitchOutcome.Failed"/> with the consent error and never switches (the
    /// profile document is still re-read in that case, preserving a pre-existing tenant
    /// submenu). Returns <see cref="TenantSwitchOutcome.Failed"/> outcome
    /// (<c>LastError = "Not signed in."</c>) if no committed tenant exists to add to.
    /// </summary>
    Task<TenantSwitchResult> AddInteractiveTenantAsync(CancellationToken ct = default);

    /// <summary>
    /// App-only add-tenant flow from My Account: stores a client-secret credential for
    /// <paramref name="tenantId"/> in the shared profile document
    /// (<see cref="IPersistenceConfig.AddServiceAccountTenantAsync"/>), refreshes the
    /// <see cref="AvailableTenants"/> list so the new tenant appears even if it
    /// is not the active one, then switches safely to it. Requires a committed current
    /// tenant of the SharePoint provider type (the only type that supports app-only).
    /// </summary>
    Task<TenantSwitchResult> AddServiceAccountTenantAsync(
        string tenantId,
        string clientId,
        string clientSecret,
        string username,
        string password,
        CancellationToken ct = default);
}
