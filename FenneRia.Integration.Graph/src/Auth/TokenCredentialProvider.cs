using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FenneRia.Integration.Graph.Auth;

/// <summary>
/// Service-account sign-in through Azure.Identity: the user's name and password for the tenant and
/// client (resource-owner password grant) when a user is set, otherwise app-only with the client
/// secret. The credential caches and refreshes its tokens.
/// </summary>
public sealed class TokenCredentialProvider : IGraphAccessTokenProvider, IResourceScopedTokenProvider, IUserDelegatedTokenProvider
{
    private readonly GraphOptions _options;
    private readonly ILogger<TokenCredentialProvider> _logger;
    private readonly TokenCredential _credential;

    public TokenCredentialProvider(IOptions<GraphOptions> options, ILogger<TokenCredentialProvider> logger)
    {
        _options = options.Value;
        _logger = logger;
        _credential = IsUserSignIn
            ? new UsernamePasswordCredential(_options.ServiceAccountUsername, _options.ServiceAccountPassword, _options.TenantId, _options.ClientId)
            : new ClientSecretCredential(_options.TenantId, _options.ClientId, _options.ClientSecret);
    }

    private bool IsUserSignIn => !string.IsNullOrEmpty(_options.ServiceAccountUsername);

    /// <summary>A Graph token for the configured scopes.</summary>
    public Task<string> GetTokenAsync(CancellationToken ct = default) => AcquireAsync(_options.Scopes, ct);

    /// <summary>A token for the resource's host, e.g. <c>https://contoso.sharepoint.com/.default</c>.</summary>
    public Task<string> GetTokenForResourceAsync(string resourceUri, CancellationToken ct = default)
        => AcquireAsync([new Uri(resourceUri).GetLeftPart(UriPartial.Authority) + "/.default"], ct);

    /// <summary>Only a service-account user can act for a user; app-only sign-in has none.</summary>
    public Task<string> GetUserDelegatedTokenForResourceAsync(string resourceUri, CancellationToken ct = default)
        => IsUserSignIn
            ? GetTokenForResourceAsync(resourceUri, ct)
            : Task.FromException<string>(new InvalidOperationException("App-only sign-in has no user to act for."));

    private async Task<string> AcquireAsync(string[] scopes, CancellationToken ct)
    {
        var token = await _credential.GetTokenAsync(new TokenRequestContext(scopes), ct).ConfigureAwait(false);
        _logger.LogDebug("Service-account token for {Scopes} valid until {ExpiresOn}", string.Join(' ', scopes), token.ExpiresOn);
        return token.Token;
    }
}
