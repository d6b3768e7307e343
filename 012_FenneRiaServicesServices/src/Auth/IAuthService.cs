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
}
