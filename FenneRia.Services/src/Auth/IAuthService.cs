using Microsoft.Graph;

namespace FenneRia.Services.Services.Auth;

public interface IAuthService
{
    /// <summary>
    /// These values are null until a session has been authenticated.
    /// </summary>
    string? UserDisplayName { get; }
    string? UserEmail { get; }
    /// <summary>The tenant the active session was authenticated against.</summary>
    string? EffectiveTenantId { get; }

    Task<SilentAuthResult> TrySilentAuthAsync(CancellationToken ct = default);

    /// <summary>
    /// Unlike SaveServiceAccountCredentials, this call starts a session with the supplied
    /// credentials.
    /// </summary>
    Task LoginAsServiceAccountAsync(string tenantId, string clientId, string clientSecret, string serviceAccountUsername, string serviceAccountPassword);

    /// <summary>Saves service account credentials without starting a session.</summary>
    void SaveServiceAccountCredentials(string tenantId, string clientId, string clientSecret, string serviceAccountUsername, string serviceAccountPassword);

    Task LoginInteractiveAsync(CancellationToken ct);

    /// <summary>How the active session signed in.</summary>
    AuthMode CurrentMode { get; }

    /// <summary>The tenant and account of the active session; null while signed out.</summary>
    TenantAccountDescriptor? CurrentTenant { get; }

    /// <summary>Ends the active session and forgets its cached sign-in.</summary>
    Task LogoutAsync();

    // A prepared session is signed in and holds its tokens without replacing the active one; a
    // failure while preparing leaves the current session as it was.

    Task<PreparedTenantSession> PrepareInteractiveLoginAsync(bool forcePrompt, CancellationToken ct);

    Task<PreparedTenantSession> PrepareServiceAccountLoginAsync(string tenantId, string clientId, string clientSecret, string username, string password, CancellationToken ct);

    /// <summary>Signs in again to a tenant from <see cref="GetAvailableTenantsAsync"/>.</summary>
    Task<PreparedTenantSession> PrepareTenantAsync(TenantAccountDescriptor target, CancellationToken ct);

    /// <summary>Makes the prepared session the active one.</summary>
    void ActivatePreparedSession(PreparedTenantSession session);

    /// <summary>The active session, so it can be activated again after a failed switch.</summary>
    PreparedTenantSession CaptureCurrentSession();

    Task<PreparedTenantSession> CaptureCurrentSessionAsync();

    /// <summary>Records the tenant as the last one used; never stores a secret in the profile list.</summary>
    Task CommitTenantProfileAsync(TenantAccountDescriptor tenant, CancellationToken ct);

    /// <summary>The tenants this installation has signed in to, newest first.</summary>
    Task<IReadOnlyList<TenantAccountDescriptor>> GetAvailableTenantsAsync(CancellationToken ct);
}
