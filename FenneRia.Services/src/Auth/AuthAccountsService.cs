/*
 * Defines the tenant account descriptor and a session object that pairs a tenant with the
 * signed-in user's details. The session can also carry either delegated MSAL sign-in state or
 * app-only credentials through internal init-only properties. The constructor sets only the tenant
 * and user fields, so code in the same assembly must supply any credential state with an object
 * initializer.
 */
using System;
using FenneRia.Integration.Graph;
using FenneRia.Integration.Graph.Auth;
using static FenneRia.Persistence.Configuration.CredentialStore;

namespace FenneRia.Services.Services.Auth;

public sealed record TenantAccountDescriptor(
    string TenantId,
    string FriendlyName,
    TenantAuthKind AuthKind,
    string AccountLocator,
    DateTimeOffset LastUsedUtc,
    string? Username = null);

/// <summary>
/// A prepared tenant session holding the signed-in user and the credentials used to reach the tenant.
/// </summary>
public sealed class PreparedTenantSession : IDisposable
{
    public PreparedTenantSession(
        TenantAccountDescriptor tenant,
        string? userDisplayName,
        string? userEmail,
        string? aadObjectId = null)
    {
        Tenant = tenant;
        UserDisplayName = userDisplayName;
        UserEmail = userEmail;
        // The Azure AD object ID is optional and stays null when the caller omits it.
        AadObjectId = aadObjectId;
    }

    public TenantAccountDescriptor Tenant { get; }
    public string? UserDisplayName { get; }
    public string? UserEmail { get; }
    public string? AadObjectId { get; }

    /// <summary>Delegated login state.</summary>
    internal Microsoft.Identity.Client.IPublicClientApplication? MsalApp { get; init; }
    internal Microsoft.Identity.Client.AuthenticationResult? MsalResult { get; init; }
    /// <summary>
    /// Nullable, so an absent interactive token is distinct from a default AccessToken value.
    /// </summary>
    internal Azure.Core.AccessToken? InteractiveToken { get; init; }

    /// <summary>App-only credentials.</summary>
    internal TokenCredentialProvider? ServiceAccountProvider { get; init; }
    internal GraphOptions? ServiceAccountOptions { get; init; }
    internal ServiceAccountCredentials? ServiceCredentials { get; init; }

    public void Dispose()
    {
    }
}
