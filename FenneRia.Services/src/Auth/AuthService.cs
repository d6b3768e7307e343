using System.Net.Http.Json;
using Azure.Core;
using Azure.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;
using FenneRia.Common;
using FenneRia.Integration.Graph;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Persistence.Configuration;
using FenneRia.Services.Services.Settings;
using static FenneRia.Persistence.Configuration.CredentialStore;

namespace FenneRia.Services.Services.Auth;

/// <summary>
/// Authentication service with dual-mode support:
/// Mode 1: Resource Owner Password Credential (pre-configured service account)
/// Mode 2: Interactive browser login (OAuth 2.0 authorization code)
/// </summary>
public class AuthService : IAuthService, IGraphAccessTokenProvider, IResourceScopedTokenProvider, IUserDelegatedTokenProvider, IGraphClientFactory
{
    // Public client application id used for interactive (MSAL) sign-in.
    private const string MsalClientId = "00000000-0000-0000-0000-000000000000";

    private readonly IOptions<GraphOptions> _graphOptions;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AuthService> _logger;
    private readonly ICredentialStore _credentialStore;
    private readonly ISettingsService? _settings;
    private readonly IHttpClientFactory? _httpClientFactory;
    private readonly ITenantProfileStore? _profiles;

    private TokenCredentialProvider? _serviceAccountProvider;
    private GraphOptions? _activeServiceAccountOptions;
    private IPublicClientApplication? _msalApp;
    private AuthenticationResult? _msalAuthResult;
    private AccessToken? _cachedInteractiveToken;
    /// <summary>The active session's tenant and account; null while signed out.</summary>
    private TenantAccountDescriptor? _currentTenant;
    /// <summary>The credentials the active service-account session signed in with, saved on commit.</summary>
    private ServiceAccountCredentials? _activeServiceCredentials;

    /// <summary>
    /// The currently active auth mode
    /// </summary>
    public AuthMode CurrentMode { get; internal set; } = AuthMode.None;

    /// <summary>
    /// Display name of the logged-in user (or "Service Account")
    /// </summary>
    public string? UserDisplayName { get; internal set; }

    /// <summary>
    /// Email of the logged-in user
    /// </summary>
    public string? UserEmail { get; internal set; }

    /// <summary>
    /// Azure AD home object ID of the signed-in user. Populated after interactive login.
    /// </summary>
    public string? AadObjectId => _msalAuthResult?.Account?.HomeAccountId?.ObjectId;

    /// <summary>
    /// Azure AD tenant ID the current token was issued for.
    /// Interactive: taken from the MSAL authentication result. Service account: taken from configured options.
    /// Falls back to GraphOptions.TenantId (env/config) as a last resort.
    /// </summary>
    public string? EffectiveTenantId =>
        _msalAuthResult?.TenantId
        ?? _activeServiceAccountOptions?.TenantId
        ?? _graphOptions.Value.TenantId;

    /// <summary>
    /// When true, TrySilentAuthAsync skips the MSAL cache and goes straight to
    /// stored service-account credentials.
    /// </summary>
    internal bool SkipMsalCache { get; set; }

    /// <summary>
    /// Invoked after a successful interactive (MSAL) sign-in completes.
    /// Synchronous by design — subscribers that need async work should
    /// kick off a fire-and-forget task and return immediately.
    /// </summary>
    public Action? OnInteractiveLoginComplete { get; set; }

    /// <summary>
    /// Service-account options typed into the UI override the configured GraphOptions. Once those
    /// are cleared on logout or failure, reads fall back to the configured values.
    /// </summary>
    private GraphOptions _options => _activeServiceAccountOptions ?? _graphOptions.Value;

    /// <summary>
    /// Base scopes included in every login.
    /// Optional scopes are opt-in via separate probes + incremental consent:
    /// Sites.Read.All via <see cref="MetadataScopes"/> (metadata features),
    /// LicenseAssignment.Read.All via <see cref="LicenseScopes"/> (license features),
    /// AuditLog.Read.All via <see cref="SignInActivityScopes"/> (sign-in activity),
    /// Reports.Read.All via <see cref="UsageReportsScopes"/> (usage reports).
    ///
    /// Keeping them out of the base set means a consent-blocked optional scope
    /// cannot make the core login fail.
    /// </summary>
    private static readonly string[] BaseScopes = ["User.Read", "Files.Read.All", "Files.ReadWrite.All"];
    private static readonly string[] MetadataScopes = ["Sites.Read.All"];
    private static readonly string[] LicenseScopes = ["LicenseAssignment.Read.All"];
    private static readonly string[] SignInActivityScopes = ["AuditLog.Read.All"];
    private static readonly string[] UsageReportsScopes = ["Reports.Read.All"];

    // Base scopes plus metadata scopes, used by the metadata consent probe.
    private static readonly string[] AllScopes = [.. BaseScopes, .. MetadataScopes];

    /// <summary>
    /// Computes the scopes to request on the next AcquireToken* call. Callers whose
    /// corresponding consent has been confirmed get that group added, so incremental
    /// consent happens transparently on the next silent call. If the token then lacks
    /// the claim (e.g., still MsalUiRequired), the caller's fallback clears the flag.
    /// </summary>
    private string[] EffectiveScopes()
    {
        var scopes = new List<string>(BaseScopes);
        if (MetadataConsentAvailable) scopes.AddRange(MetadataScopes);
        if (LicenseConsentAvailable) scopes.AddRange(LicenseScopes);
        if (SignInActivityConsentAvailable) scopes.AddRange(SignInActivityScopes);
        if (UsageReportConsentAvailable) scopes.AddRange(UsageReportsScopes);
        return scopes.ToArray();
    }

    public AuthService(IOptions<GraphOptions> graphOptions, ILoggerFactory loggerFactory, ICredentialStore credentialStore, ISettingsService? settings = null, IHttpClientFactory? httpClientFactory = null, ITenantProfileStore? profiles = null)
    {
        _profiles = profiles;
        _graphOptions = graphOptions;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AuthService>();
        _credentialStore = credentialStore;
        _settings = settings;
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Try to restore a previous authentication session without UI.
    /// 1. Check MSAL cache for an existing account → silent token acquire
    /// 2. Check DPAPI store for saved service account credentials → CreateAsync
    /// Returns false if no usable session found (user needs to log in via UI).
    /// </summary>
    public async Task<SilentAuthResult> TrySilentAuthAsync(System.Threading.CancellationToken ct = default)
    {
        // Path 1: Try silent MSAL token acquisition.
        // SkipMsalCache bypasses this entirely and goes to the stored service-account credentials.
        if (!SkipMsalCache)
        try
        {
            var pca = await BuildMsalAppAsync();
            var accounts = await pca.GetAccountsAsync();
            // The last active tenant's account is restored when the cache holds several.
            var account = accounts.FirstOrDefault(a => a.HomeAccountId?.Identifier == _profiles?.LastActive?.AccountLocator) ?? accounts.FirstOrDefault();

            if (account is not null)
            {
                _logger.LogDebug("Found cached MSAL account: {Username}, attempting silent auth...", account.Username);
                // Silent refresh asks for every group whose consent flag is set. If one of those
                // consents was revoked, this throws MsalUiRequiredException and the inner catch
                // retries with base scopes only.
                var silentScopes = EffectiveScopes().Select(s => $"https://graph.microsoft.com/{s}").ToArray();
                AuthenticationResult result;
                try
                {
                    result = await pca.AcquireTokenSilent(silentScopes, account)
                        .ExecuteAsync(ct);
                }
                catch (MsalUiRequiredException) when (MetadataConsentAvailable || LicenseConsentAvailable || SignInActivityConsentAvailable || UsageReportConsentAvailable)
                {
                    // An optional consent was revoked — the token refresh asks for it and fails.
                    // Retry with only base scopes and clear the flags so subsequent silent
                    // calls stop asking for the optional groups.
                    MetadataConsentAvailable = false;
                    LicenseConsentAvailable = false;
                    SignInActivityConsentAvailable = false;
                    UsageReportConsentAvailable = false;
                    // The flags are cleared before this retry. If the base-only call also throws,
                    // the outer MsalUiRequiredException handler still runs and the optional flags
                    // stay false.
                    var baseOnly = BaseScopes.Select(s => $"https://graph.microsoft.com/{s}").ToArray();
                    result = await pca.AcquireTokenSilent(baseOnly, account).ExecuteAsync(ct);
                }

                // MSAL state is stored only after a token was obtained. A failure above leaves
                // _msalApp unset, so BuildMsalAppAsync creates a fresh client on the next attempt.
                _msalApp = pca;
                _msalAuthResult = result;
                _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);

                // Fetch user profile
                (UserDisplayName, UserEmail) = await FetchUserProfile(result.AccessToken, ct);
                CurrentMode = AuthMode.Interactive;
                _currentTenant = DescribeSession(TenantAuthKind.Interactive);
                _logger.LogInformation("User authentication successful: {Email}", UserEmail);
                return new SilentAuthResult(true, CurrentMode, UserDisplayName, UserEmail, null);
            }
        }
        catch (MsalUiRequiredException ex)
        {
            // A cached account whose refresh needs UI ends the silent attempt here. The stored
            // service-account credentials are not tried as a fallback.
            _logger.LogInformation("Silent auth failed — UI required: {Message}", ex.Message);
            // The cached token couldn't be refreshed without UI interaction.
            // Drop the in-memory MSAL state and ask the user to sign in again.
            _msalApp = null;
            _msalAuthResult = null;
            _cachedInteractiveToken = null;
            return new SilentAuthResult(false, AuthMode.None, null, null,
                "Your session has expired. Please sign in again.");
        }
        catch (Exception ex)
        {
            // Any other MSAL failure, such as a broken cache, is only logged, and control falls
            // through to the stored service-account path.
            _logger.LogWarning(ex, "Silent MSAL auth failed");
        }

        // Path 2: Try stored service account credentials (DPAPI)
        try
        {
            var stored = _credentialStore.TryGetServiceAccountCredentials();
            if (stored is not null)
            {
                _logger.LogDebug("Found stored service account credentials, attempting auth...");

                await LoginAsServiceAccountAsync(
                    stored.TenantId, stored.ClientId, stored.ClientSecret,
                    stored.ServiceAccountUsername, stored.ServiceAccountPassword);

                _logger.LogInformation("Silent service account auth succeeded");
                return new SilentAuthResult(true, CurrentMode, UserDisplayName, UserEmail, null);
            }
        }
        catch (Exception ex) when (IsTransientNetworkError(ex))
        {
            // On a network failure the stored credentials are kept so the next start can retry.
            // Only the in-memory service-account state is reset.
            _logger.LogWarning(ex, "Silent service account auth failed due to network error — keeping stored credentials");
            _serviceAccountProvider = null;
            _activeServiceAccountOptions = null;
            CurrentMode = AuthMode.None;
            return new SilentAuthResult(false, AuthMode.None, null, null,
                "Could not connect to Microsoft. Check your network connection.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Silent service account auth failed — clearing stored credentials");
            // Any non-network failure is treated as a credential rejection, and the stored secret
            // is deleted so it is not retried on every start.
            _credentialStore.ClearServiceAccountCredentials();
            _serviceAccountProvider = null;
            _activeServiceAccountOptions = null;
            CurrentMode = AuthMode.None;
            return new SilentAuthResult(false, AuthMode.None, null, null,
                "Service account credentials are no longer valid. Please re-enter them.");
        }

        // Reached when there is no cached MSAL account and no stored credentials. The null message
        // means nothing failed and the user simply has to log in.
        return new SilentAuthResult(false, AuthMode.None, null, null, null);
    }

    /// <summary>
    /// Login as service account using Resource Owner Password Credential.
    /// Uses env/config credentials (GraphOptions).
    /// </summary>
    public async Task LoginAsServiceAccountAsync()
    {
        _logger.LogInformation("Logging in with pre-configured service account...");

        _serviceAccountProvider = new TokenCredentialProvider(_graphOptions,
            _loggerFactory.CreateLogger<TokenCredentialProvider>());

        // The token fetch runs before CurrentMode is set. If it throws, the mode stays as it was
        // and callers are not told they are signed in.
        await _serviceAccountProvider.GetTokenAsync();

        CurrentMode = AuthMode.ServiceAccount;
        UserDisplayName = "Service Account";
        // _activeServiceAccountOptions is not reset here, so any previously entered custom options
        // still win in _options.
        UserEmail = _options.ServiceAccountUsername;
        _currentTenant = DescribeSession(TenantAuthKind.ServiceAccount);

        _logger.LogInformation("Service account login successful: {Email}", UserEmail);
    }

    /// <summary>
    /// Login as service account using user-entered credentials (from UI form).
    /// </summary>
    public async Task LoginAsServiceAccountAsync(
        string tenantId, string clientId, string clientSecret,
        string serviceAccountUsername, string serviceAccountPassword)
    {
        _logger.LogInformation("Logging in with custom service account for tenant {TenantId}...", tenantId);

        var options = new GraphOptions
        {
            TenantId = tenantId,
            ClientId = clientId,
            ClientSecret = clientSecret,
            ServiceAccountUsername = serviceAccountUsername ?? "",
            ServiceAccountPassword = serviceAccountPassword ?? ""
        };

        // This is assigned before the token fetch, so EffectiveTenantId and _options already
        // reflect these values even if GetTokenAsync throws.
        _activeServiceAccountOptions = options;
        _serviceAccountProvider = new TokenCredentialProvider(
            Options.Create(options), _loggerFactory.CreateLogger<TokenCredentialProvider>());

        var token = await _serviceAccountProvider.GetTokenAsync();
        tenantId = options.TenantId = TokenTenantId(token) ?? tenantId;

        CurrentMode = AuthMode.ServiceAccount;
        UserDisplayName = "Service Account";
        UserEmail = string.IsNullOrEmpty(serviceAccountUsername)
            ? $"{tenantId} (app-only)"
            : serviceAccountUsername;
        _activeServiceCredentials = new ServiceAccountCredentials(tenantId, clientId, clientSecret, serviceAccountUsername, serviceAccountPassword);
        _currentTenant = DescribeSession(TenantAuthKind.ServiceAccount);

        _logger.LogInformation("Custom service account login successful: {Email}", UserEmail);
    }

    /// <summary>
    /// Save service account credentials securely (DPAPI-encrypted)
    /// </summary>
    public void SaveServiceAccountCredentials(
        string tenantId, string clientId, string clientSecret,
        string serviceAccountUsername, string serviceAccountPassword)
    {
        _credentialStore.SaveServiceAccountCredentials(new CredentialStore.ServiceAccountCredentials(
            tenantId, clientId, clientSecret, serviceAccountUsername, serviceAccountPassword));
    }

    /// <summary>
    /// Login interactively via browser using OAuth 2.0 authorization code flow.
    /// MSAL automatically opens the system browser and handles the PKCE flow.
    /// </summary>
    public async Task LoginInteractiveAsync(CancellationToken ct)
    {
        _logger.LogInformation("Starting interactive browser login...");

        _msalApp = await BuildMsalAppAsync();

        // Interactive login asks only for base scopes, so a tenant that blocks an optional scope
        // can still sign in. The optional groups are probed afterwards.
        var graphScopes = BaseScopes
            .Select(s => $"https://graph.microsoft.com/{s}")
            .ToArray();

        _msalAuthResult = await _msalApp
            .AcquireTokenInteractive(graphScopes)
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess = SuccessHtml
            })
            .ExecuteAsync(ct);
        // The cache is refreshed from the interactive result first; each probe that succeeds then
        // replaces it with a token carrying more scopes.
        _cachedInteractiveToken = new AccessToken(_msalAuthResult.AccessToken, _msalAuthResult.ExpiresOn);

        _logger.LogDebug("Interactive token acquired, fetching user profile...");

        (UserDisplayName, UserEmail) = await FetchUserProfile(_msalAuthResult.AccessToken, ct);

        // Probe for each OPTIONAL consent group in sequence. Each probe does a
        // silent token acquisition against the cache entry that was just populated
        // by the interactive call, so no new user interaction is triggered.
        //
        // Each probe runs in its own try/catch so a consent failure on one group
        // cannot abort the login.
        await ProbeMetadataConsentAsync(ct);
        await ProbeLicenseConsentAsync(ct);
        await ProbeSignInActivityConsentAsync(ct);
        await ProbeUsageReportConsentAsync(ct);

        CurrentMode = AuthMode.Interactive;
        _currentTenant = DescribeSession(TenantAuthKind.Interactive);
        _logger.LogInformation("Interactive login successful: {DisplayName} ({Email}), metadataConsent={MetadataConsent}, licenseConsent={LicenseConsent}, signInActivityConsent={SignInActivityConsent}, usageReportConsent={UsageReportConsent}",
            UserDisplayName, UserEmail,
            MetadataConsentAvailable, LicenseConsentAvailable, SignInActivityConsentAvailable, UsageReportConsentAvailable);

        // This is invoked synchronously after CurrentMode is set, so a slow subscriber delays the
        // return of LoginInteractiveAsync.
        OnInteractiveLoginComplete?.Invoke();
    }

    /// <summary>
    /// Silently acquire a token covering <see cref="AllScopes"/> to check whether
    /// the tenant admin has granted consent. If successful → consent available.
    /// If MSAL throws MsalUiRequiredException → consent needed.
    /// </summary>
    private async Task ProbeMetadataConsentAsync(CancellationToken ct)
    {
        // Without an MSAL client there is nothing to probe, and the stored flag is left untouched
        // rather than cleared.
        if (_msalApp is null) return;

        try
        {
            var allGraphScopes = AllScopes
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();

            var accounts = await _msalApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            if (account is null) return;

            var result = await _msalApp.AcquireTokenSilent(allGraphScopes, account)
                .ExecuteAsync(ct);

            // A successful probe replaces the current token, so later Graph calls carry
            // Sites.Read.All without another refresh.
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            MetadataConsentAvailable = true;
            _logger.LogInformation("Metadata consent available (Sites.Read.All in token)");
        }
        catch (MsalUiRequiredException)
        {
            MetadataConsentAvailable = false;
            _logger.LogInformation("Metadata consent NOT available — admin consent required for Sites.Read.All");
        }
        catch (Exception ex)
        {
            // Non-consent failures such as network errors also turn the flag off, so the feature
            // stays disabled until the next successful probe or request.
            _logger.LogDebug(ex, "Metadata consent probe failed — disabling");
            MetadataConsentAvailable = false;
        }
    }

    /// <summary>
    /// Whether the tenant admin has granted Sites.Read.All consent for SharePoint metadata.
    /// Persisted via ISettingsService under the "includeMetadata" key.
    /// Default false — admin consent is never assumed present.
    /// </summary>
    public bool MetadataConsentAvailable
    {
        get
        {
            // With no settings service, every consent reads as false, so only base scopes are ever
            // requested. InvalidOperationException from the store is also read as not consented.
            try { return _settings?.GetBool("includeMetadata", false) ?? false; }
            catch (InvalidOperationException) { return false; }
        }
        private set
        {
            // A write that fails is dropped silently, so the flag may still hold its previous
            // value on the next read.
            try { _settings?.Set("includeMetadata", value ? "true" : "false"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Attempt to obtain Sites.Read.All consent via incremental (dynamic) consent.
    /// Unlike the probe, this uses an interactive request so the consent prompt
    /// can be shown.
    /// Returns true if the token now contains Sites.Read.All.
    /// </summary>
    public async Task<bool> RequestMetadataConsentAsync(CancellationToken ct)
    {
        if (_msalApp is null) return false;

        try
        {
            // Only Sites.Read.All is requested here. MSAL adds default OIDC scopes, and the base
            // scopes are not listed explicitly.
            var graphScopes = MetadataScopes
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();

            var result = await _msalApp
                .AcquireTokenInteractive(graphScopes)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = SuccessHtml
                })
                .ExecuteAsync(ct);

            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            MetadataConsentAvailable = true;
            _logger.LogInformation("Metadata consent granted via incremental consent");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Metadata incremental consent failed");
            // Cancelling the browser prompt lands here as well and clears the flag, even if
            // consent had been granted earlier.
            MetadataConsentAvailable = false;
            return false;
        }
    }

    /// <summary>
    /// Whether the tenant admin has granted LicenseAssignment.Read.All consent for
    /// license detection. Persisted via ISettingsService. Default false. When true,
    /// LicenseScopes are added to the next silent AcquireToken call.
    /// </summary>
    public bool LicenseConsentAvailable
    {
        get
        {
            try { return _settings?.GetBool("licenseConsentAvailable", false) ?? false; }
            catch (InvalidOperationException) { return false; }
        }
        private set
        {
            try { _settings?.Set("licenseConsentAvailable", value ? "true" : "false"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Silently acquire a token covering BaseScopes, already-consented MetadataScopes
    /// and LicenseScopes to check whether license consent is available. Runs after
    /// the user has signed in, so no new user interaction is triggered.
    /// Any scope without admin consent causes MsalUiRequired.
    /// </summary>
    private async Task ProbeLicenseConsentAsync(CancellationToken ct)
    {
        if (_msalApp is null) return;
        try
        {
            // Include what we already know is consented so the resulting token
            // doesn't lose those scopes.
            var scopes = new[] { BaseScopes, MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(), LicenseScopes }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var accounts = await _msalApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            // With no cached account the probe returns and the flag keeps its persisted value.
            if (account is null) return;
            var result = await _msalApp.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            LicenseConsentAvailable = true;
            _logger.LogInformation("License consent available (LicenseAssignment.Read.All in token)");
        }
        catch (MsalUiRequiredException)
        {
            LicenseConsentAvailable = false;
            _logger.LogInformation("License consent NOT available — admin consent required for LicenseAssignment.Read.All");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "License consent probe failed — disabling");
            LicenseConsentAvailable = false;
        }
    }

    /// <summary>
    /// Attempt to obtain LicenseAssignment.Read.All consent via incremental consent.
    /// Cached value persisted via ISettingsService so silent calls automatically
    /// shape the scope list to include LicenseScopes.
    /// </summary>
    public async Task<bool> RequestLicenseConsentAsync(CancellationToken ct = default)
    {
        if (_msalApp is null) return false;
        try
        {
            // Preserve any already-consented groups on this request so the granted
            // token doesn't drop them.
            var graphScopes = new[] { MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(), LicenseScopes }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var result = await _msalApp
                .AcquireTokenInteractive(graphScopes)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = SuccessHtml
                })
                .ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            LicenseConsentAvailable = true;
            _logger.LogInformation("License consent granted via incremental consent");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License incremental consent failed");
            LicenseConsentAvailable = false;
            return false;
        }
    }

    /// <summary>
    /// Whether the tenant admin has granted AuditLog.Read.All consent for reading
    /// sign-in activity on user objects. Persisted as the
    /// `signInActivityConsentAvailable` setting. Default false.
    /// </summary>
    public bool SignInActivityConsentAvailable
    {
        get
        {
            try { return _settings?.GetBool("signInActivityConsentAvailable", false) ?? false; }
            catch (InvalidOperationException) { return false; }
        }
        private set
        {
            try { _settings?.Set("signInActivityConsentAvailable", value ? "true" : "false"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Mirror of <see cref="ProbeLicenseConsentAsync"/> for AuditLog.Read.All.
    /// Preserves any already-consented groups (BaseScopes/Metadata/License) on
    /// the silent request.
    /// </summary>
    private async Task ProbeSignInActivityConsentAsync(CancellationToken ct)
    {
        if (_msalApp is null) return;
        try
        {
            // This relies on the metadata and license probes having run first, so their flags
            // reflect the current sign-in.
            var scopes = new[]
                {
                    BaseScopes,
                    MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(),
                    LicenseConsentAvailable ? LicenseScopes : Array.Empty<string>(),
                    SignInActivityScopes
                }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var accounts = await _msalApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            if (account is null) return;
            var result = await _msalApp.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            SignInActivityConsentAvailable = true;
            _logger.LogInformation("Sign-in activity consent available (AuditLog.Read.All in token)");
        }
        catch (MsalUiRequiredException)
        {
            SignInActivityConsentAvailable = false;
            _logger.LogInformation("Sign-in activity consent NOT available — admin consent required for AuditLog.Read.All");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Sign-in activity consent probe failed — disabling");
            SignInActivityConsentAvailable = false;
        }
    }

    /// <summary>
    /// Attempt to obtain AuditLog.Read.All consent via incremental consent.
    /// Cached value persisted via ISettingsService.
    /// </summary>
    public async Task<bool> RequestSignInActivityConsentAsync(CancellationToken ct = default)
    {
        if (_msalApp is null) return false;
        try
        {
            var graphScopes = new[]
                {
                    MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(),
                    LicenseConsentAvailable ? LicenseScopes : Array.Empty<string>(),
                    SignInActivityScopes
                }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var result = await _msalApp
                .AcquireTokenInteractive(graphScopes)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = SuccessHtml
                })
                .ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            SignInActivityConsentAvailable = true;
            _logger.LogInformation("Sign-in activity consent granted via incremental consent");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Sign-in activity incremental consent failed");
            SignInActivityConsentAvailable = false;
            return false;
        }
    }

    /// <summary>
    /// Whether the tenant admin has granted Reports.Read.All consent for usage
    /// reports. Persisted via ISettingsService. Default false.
    /// </summary>
    public bool UsageReportConsentAvailable
    {
        get
        {
            try { return _settings?.GetBool("usageReportConsentAvailable", false) ?? false; }
            catch (InvalidOperationException) { return false; }
        }
        private set
        {
            try { _settings?.Set("usageReportConsentAvailable", value ? "true" : "false"); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Silent probe for Reports.Read.All, mirroring
    /// <see cref="ProbeLicenseConsentAsync"/>. Preserves already-consented groups
    /// on the request.
    /// </summary>
    private async Task ProbeUsageReportConsentAsync(CancellationToken ct)
    {
        if (_msalApp is null) return;
        try
        {
            // This is the last probe. Its scope list is the widest and matches what
            // EffectiveScopes would build when all flags are true.
            var scopes = new[]
                {
                    BaseScopes,
                    MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(),
                    LicenseConsentAvailable ? LicenseScopes : Array.Empty<string>(),
                    SignInActivityConsentAvailable ? SignInActivityScopes : Array.Empty<string>(),
                    UsageReportsScopes
                }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var accounts = await _msalApp.GetAccountsAsync();
            var account = accounts.FirstOrDefault();
            if (account is null) return;
            var result = await _msalApp.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            UsageReportConsentAvailable = true;
            _logger.LogInformation("Usage report consent available (Reports.Read.All in token)");
        }
        catch (MsalUiRequiredException)
        {
            UsageReportConsentAvailable = false;
            _logger.LogInformation("Usage report consent NOT available — admin consent required for Reports.Read.All");
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Usage report consent probe failed — disabling");
            UsageReportConsentAvailable = false;
        }
    }

    /// <summary>
    /// User-initiated incremental consent for Reports.Read.All.
    /// </summary>
    public async Task<bool> RequestUsageReportConsentAsync(CancellationToken ct = default)
    {
        if (_msalApp is null) return false;
        try
        {
            var graphScopes = new[]
                {
                    MetadataConsentAvailable ? MetadataScopes : Array.Empty<string>(),
                    LicenseConsentAvailable ? LicenseScopes : Array.Empty<string>(),
                    SignInActivityConsentAvailable ? SignInActivityScopes : Array.Empty<string>(),
                    UsageReportsScopes
                }
                .SelectMany(s => s)
                .Select(s => $"https://graph.microsoft.com/{s}")
                .ToArray();
            var result = await _msalApp
                .AcquireTokenInteractive(graphScopes)
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = SuccessHtml
                })
                .ExecuteAsync(ct);
            _msalAuthResult = result;
            _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
            UsageReportConsentAvailable = true;
            _logger.LogInformation("Usage report consent granted via incremental consent");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Usage report incremental consent failed");
            UsageReportConsentAvailable = false;
            return false;
        }
    }

    // ── Tenant sessions ──
    // A prepared session signs in and acquires its tokens without touching the active one, so a
    // failed sign-in leaves the current tenant running; ActivatePreparedSession then swaps it in.

    /// <summary>The tenant and account of the active session; null while signed out.</summary>
    public TenantAccountDescriptor? CurrentTenant => _currentTenant;

    /// <summary>Signs in through the system browser (optionally forcing the account picker).</summary>
    public async Task<PreparedTenantSession> PrepareInteractiveLoginAsync(bool forcePrompt, CancellationToken ct)
    {
        var pca = await BuildMsalAppAsync();
        var request = pca.AcquireTokenInteractive(BaseScopes.Select(s => $"https://graph.microsoft.com/{s}").ToArray())
            .WithSystemWebViewOptions(new SystemWebViewOptions { HtmlMessageSuccess = SuccessHtml });
        if (forcePrompt)
            request = request.WithPrompt(Prompt.SelectAccount);
        var result = await request.ExecuteAsync(ct);
        OnInteractiveLoginComplete?.Invoke();
        return await PrepareDelegatedSessionAsync(pca, result, ct);
    }

    /// <summary>Signs a service account in (app-only when no username is given) through <see cref="TokenCredentialProvider"/>.</summary>
    public async Task<PreparedTenantSession> PrepareServiceAccountLoginAsync(
        string tenantId, string clientId, string clientSecret, string username, string password, CancellationToken ct)
    {
        var options = new GraphOptions
        {
            TenantId = tenantId,
            ClientId = clientId,
            ClientSecret = clientSecret,
            ServiceAccountUsername = username ?? "",
            ServiceAccountPassword = password ?? ""
        };
        var provider = new TokenCredentialProvider(Options.Create(options), _loggerFactory.CreateLogger<TokenCredentialProvider>());
        // A refused sign-in throws here, before anything about the session exists.
        tenantId = options.TenantId = TokenTenantId(await provider.GetTokenAsync(ct)) ?? tenantId;

        var email = string.IsNullOrEmpty(username) ? $"{tenantId} (app-only)" : username;
        var tenant = new TenantAccountDescriptor(tenantId, FriendlyName(tenantId, username), TenantAuthKind.ServiceAccount,
            string.IsNullOrEmpty(username) ? clientId : username, DateTimeOffset.UtcNow, username);
        return new PreparedTenantSession(tenant, "Service Account", email)
        {
            ServiceAccountProvider = provider,
            ServiceAccountOptions = options,
            ServiceCredentials = new ServiceAccountCredentials(tenantId, clientId, clientSecret, username, password),
        };
    }

    /// <summary>
    /// Signs in again to a tenant from the profile list: a delegated account from the token cache
    /// (the browser only when its refresh needs it), a service account from its saved credentials.
    /// </summary>
    public async Task<PreparedTenantSession> PrepareTenantAsync(TenantAccountDescriptor target, CancellationToken ct)
    {
        if (target.AuthKind == TenantAuthKind.ServiceAccount)
        {
            var stored = _credentialStore.TryGetServiceAccountCredentials();
            if (stored is null
                || !string.Equals(stored.TenantId, target.TenantId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(string.IsNullOrEmpty(stored.ServiceAccountUsername) ? stored.ClientId : stored.ServiceAccountUsername, target.AccountLocator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"The saved credentials for {target.FriendlyName} are gone; add the tenant again.");
            return await PrepareServiceAccountLoginAsync(stored.TenantId, stored.ClientId, stored.ClientSecret,
                stored.ServiceAccountUsername, stored.ServiceAccountPassword, ct);
        }

        var pca = await BuildMsalAppAsync();
        var account = (await pca.GetAccountsAsync()).FirstOrDefault(a => a.HomeAccountId?.Identifier == target.AccountLocator)
                      ?? throw new InvalidOperationException($"The sign-in for {target.FriendlyName} has expired; add the tenant again.");
        var scopes = BaseScopes.Select(s => $"https://graph.microsoft.com/{s}").ToArray();
        AuthenticationResult result;
        try
        {
            result = await pca.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
        }
        catch (MsalUiRequiredException)
        {
            result = await pca.AcquireTokenInteractive(scopes).WithAccount(account)
                .WithSystemWebViewOptions(new SystemWebViewOptions { HtmlMessageSuccess = SuccessHtml })
                .ExecuteAsync(ct);
            OnInteractiveLoginComplete?.Invoke();
        }
        return await PrepareDelegatedSessionAsync(pca, result, ct);
    }

    /// <summary>Makes <paramref name="session"/> the active one: its tokens, user and tenant.</summary>
    public void ActivatePreparedSession(PreparedTenantSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        _msalApp = session.MsalApp;
        _msalAuthResult = session.MsalResult;
        _cachedInteractiveToken = session.InteractiveToken;
        _serviceAccountProvider = session.ServiceAccountProvider;
        _activeServiceAccountOptions = session.ServiceAccountOptions;
        _activeServiceCredentials = session.ServiceCredentials;
        UserDisplayName = session.UserDisplayName;
        UserEmail = session.UserEmail;
        _currentTenant = session.Tenant;
        CurrentMode = session.ServiceAccountProvider is not null ? AuthMode.ServiceAccount
            : session.MsalResult is not null ? AuthMode.Interactive
            : AuthMode.None;
    }

    /// <summary>The active session as a prepared one, so it can be activated again after a failed switch.</summary>
    public PreparedTenantSession CaptureCurrentSession() =>
        new(_currentTenant!, UserDisplayName, UserEmail, AadObjectId)
        {
            MsalApp = _msalApp,
            MsalResult = _msalAuthResult,
            InteractiveToken = _cachedInteractiveToken,
            ServiceAccountProvider = _serviceAccountProvider,
            ServiceAccountOptions = _activeServiceAccountOptions,
            ServiceCredentials = _activeServiceCredentials,
        };

    public Task<PreparedTenantSession> CaptureCurrentSessionAsync() => Task.FromResult(CaptureCurrentSession());

    /// <summary>
    /// Records <paramref name="tenant"/> as the last active profile; a service account's
    /// credentials go to the OS credential store, never into the profile list.
    /// </summary>
    public Task CommitTenantProfileAsync(TenantAccountDescriptor tenant, CancellationToken ct)
    {
        _profiles?.CommitActivated(tenant);
        if (tenant.AuthKind == TenantAuthKind.ServiceAccount && _activeServiceCredentials is { } credentials
            && string.Equals(credentials.TenantId, tenant.TenantId, StringComparison.OrdinalIgnoreCase))
            _credentialStore.SaveServiceAccountCredentials(credentials);
        return Task.CompletedTask;
    }

    /// <summary>The saved tenant profiles, newest first, with the active tenant included.</summary>
    public Task<IReadOnlyList<TenantAccountDescriptor>> GetAvailableTenantsAsync(CancellationToken ct)
    {
        var tenants = (_profiles?.GetAll() ?? []).ToList();
        if (_currentTenant is { } current && !tenants.Any(t => t.AuthKind == current.AuthKind
                && string.Equals(t.TenantId, current.TenantId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(t.AccountLocator, current.AccountLocator, StringComparison.OrdinalIgnoreCase)))
            tenants.Insert(0, current);
        return Task.FromResult<IReadOnlyList<TenantAccountDescriptor>>(tenants);
    }

    private async Task<PreparedTenantSession> PrepareDelegatedSessionAsync(IPublicClientApplication pca, AuthenticationResult result, CancellationToken ct)
    {
        var (displayName, email) = await FetchUserProfile(result.AccessToken, ct);
        var tenant = new TenantAccountDescriptor(result.TenantId, FriendlyName(result.TenantId, result.Account?.Username),
            TenantAuthKind.Interactive, result.Account?.HomeAccountId?.Identifier ?? "", DateTimeOffset.UtcNow, result.Account?.Username);
        return new PreparedTenantSession(tenant, displayName, email, result.Account?.HomeAccountId?.ObjectId)
        {
            MsalApp = pca,
            MsalResult = result,
            InteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn),
        };
    }

    /// <summary>Describes the session the legacy sign-in paths just made active.</summary>
    private TenantAccountDescriptor DescribeSession(TenantAuthKind kind)
    {
        var tenantId = EffectiveTenantId ?? "";
        var username = kind == TenantAuthKind.Interactive ? _msalAuthResult?.Account?.Username : _options.ServiceAccountUsername;
        var locator = kind == TenantAuthKind.Interactive
            ? _msalAuthResult?.Account?.HomeAccountId?.Identifier ?? ""
            : string.IsNullOrEmpty(_options.ServiceAccountUsername) ? _options.ClientId : _options.ServiceAccountUsername;
        return new TenantAccountDescriptor(tenantId, FriendlyName(tenantId, username), kind, locator, DateTimeOffset.UtcNow, username);
    }

    /// <summary>
    /// The tenant the token was issued for (its tid claim): a domain typed as Tenant ID signs in,
    /// and the session and its database folder take the tenant's GUID from here.
    /// </summary>
    private static string? TokenTenantId(string token)
    {
        using var payload = FenneRia.Integration.Graph.Copilot.CopilotTokenShape.TryReadPayload(token);
        return payload is not null && payload.RootElement.TryGetProperty("tid", out var tid) ? tid.GetString() : null;
    }

    /// <summary>The signed-in user's domain (e.g. contoso.onmicrosoft.com), else the tenant id.</summary>
    private static string FriendlyName(string tenantId, string? username)
    {
        var at = username?.IndexOf('@') ?? -1;
        return at > 0 ? username![(at + 1)..] : tenantId;
    }

    public async Task LogoutAsync()
    {
        _logger.LogInformation("Logging out (was: {Mode})", CurrentMode);

        // Clear MSAL cache if interactive login
        if (CurrentMode == AuthMode.Interactive && _msalApp is not null)
        {
            try
            {
                var accounts = await _msalApp.GetAccountsAsync();
                foreach (var account in accounts)
                    await _msalApp.RemoveAsync(account);

                _logger.LogDebug("Cleared MSAL token cache");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error clearing MSAL cache during logout");
            }
        }

        // Clear saved service account credentials
        if (CurrentMode == AuthMode.ServiceAccount)
        {
            // Logging out of a service account deletes the saved credentials, so the next start
            // cannot silently sign in with them.
            _credentialStore.ClearServiceAccountCredentials();
        }

        // All in-memory state is cleared in every mode. Persisted consent flags survive logout and
        // shape the scopes of the next session.
        _serviceAccountProvider = null;
        _activeServiceAccountOptions = null;
        _msalApp = null;
        _msalAuthResult = null;
        _cachedInteractiveToken = null;

        CurrentMode = AuthMode.None;
        UserDisplayName = null;
        UserEmail = null;
        _currentTenant = null;
        _activeServiceCredentials = null;
    }

    public async Task<string> GetTokenAsync(CancellationToken ct = default)
    {
        EnsureAuthenticated();

        if (CurrentMode == AuthMode.ServiceAccount)
        {
            // The null-forgiving operator relies on every path that sets ServiceAccount mode
            // having assigned _serviceAccountProvider first.
            return await _serviceAccountProvider!.GetTokenAsync(ct);
        }

        // Interactive mode — use cached token or acquire silently
        if (_cachedInteractiveToken.HasValue &&
            _cachedInteractiveToken.Value.ExpiresOn > DateTimeOffset.UtcNow.AddMinutes(2))
        {
            return _cachedInteractiveToken.Value.Token;
        }

        var graphScopes = EffectiveScopes().Select(s => $"https://graph.microsoft.com/{s}").ToArray();
        // In interactive mode _msalApp is assigned before CurrentMode becomes Interactive, which
        // the null-forgiving operator depends on.
        // The active session's own account: the shared cache may hold other tenants' accounts.
        var account = _msalAuthResult?.Account ?? (await _msalApp!.GetAccountsAsync()).FirstOrDefault();

        if (account is not null)
        {
            try
            {
                var result = await _msalApp.AcquireTokenSilent(graphScopes, account)
                    .ExecuteAsync(ct);
                _msalAuthResult = result;
                _cachedInteractiveToken = new AccessToken(result.AccessToken, result.ExpiresOn);
                return result.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // An expired refresh token or a revoked consent needs the interactive flow below.
            }
        }

        // Fallback: interactive prompt.
        var fallback = await _msalApp.AcquireTokenInteractive(graphScopes)
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess = SuccessHtml
            })
            .ExecuteAsync(ct);
        _msalAuthResult = fallback;
        _cachedInteractiveToken = new AccessToken(fallback.AccessToken, fallback.ExpiresOn);
        return fallback.AccessToken;
    }

    /// <summary>
    /// Get token for a specific resource (used for direct REST API calls).
    /// </summary>
    public async Task<string> GetTokenForResourceAsync(string resourceUri, CancellationToken ct = default)
    {
        EnsureAuthenticated();

        if (CurrentMode == AuthMode.ServiceAccount)
        {
            return await _serviceAccountProvider!.GetTokenForResourceAsync(resourceUri, ct);
        }

        // Interactive mode — acquire for specific resource (e.g., https://tenant.sharepoint.com/.default)
        var scope = $"{ExtractSharePointRootUrl(resourceUri).TrimEnd('/')}/.default";

        // The active session's own account: the shared cache may hold other tenants' accounts.
        var account = _msalAuthResult?.Account ?? (await _msalApp!.GetAccountsAsync()).FirstOrDefault();
        if (account is not null)
        {
            try
            {
                // Resource tokens are neither cached here nor stored in _msalAuthResult, so
                // EffectiveTenantId and the Graph token cache stay tied to Graph.
                var result = await _msalApp.AcquireTokenSilent(new[] { scope }, account)
                    .ExecuteAsync(ct);
                return result.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // Need interactive flow for this resource
            }
        }

        var interactiveResult = await _msalApp.AcquireTokenInteractive(new[] { scope })
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                HtmlMessageSuccess = SuccessHtml
            })
            .ExecuteAsync(ct);
        return interactiveResult.AccessToken;
    }

    /// <summary>
    /// Get a user-delegated token for a specific resource.
    /// </summary>
    public async Task<string> GetUserDelegatedTokenForResourceAsync(string resourceUri, CancellationToken ct = default)
    {
        EnsureAuthenticated();

        if (CurrentMode == AuthMode.ServiceAccount)
        {
            return await _serviceAccountProvider!.GetUserDelegatedTokenForResourceAsync(resourceUri, ct);
        }

        // Interactive mode — same as regular token for resource
        return await GetTokenForResourceAsync(resourceUri, ct);
    }

    public GraphServiceClient Create()
    {
        EnsureAuthenticated();

        // Both modes use a delegating credential that calls our auth service: the service
        // account's token provider (password or app-only) or the interactive token.
        return new GraphServiceClient(new DelegatingTokenCredential(this));
    }

    private void EnsureAuthenticated()
    {
        if (CurrentMode == AuthMode.None)
            throw new InvalidOperationException("Not authenticated. Please log in first.");
    }

    /// <summary>
    /// Build MSAL public client app with persistent cache.
    /// Authority: /organizations (work + school accounts)
    /// </summary>
    private async Task<IPublicClientApplication> BuildMsalAppAsync()
    {
        // If already built with cache registered, return it
        if (_msalApp is not null)
            return _msalApp;

        var pca = PublicClientApplicationBuilder.Create(MsalClientId)
            .WithAuthority(AzureCloudInstance.AzurePublic, "organizations")
            .WithRedirectUri("http://localhost")
            .Build();

        // Register token cache IMMEDIATELY after building client so all subsequent
        // calls (silent auth, token acquisition) share the same persisted cache.
        try
        {
            var cacheDir = AppIdentity.DataRoot;
            // The cache directory must exist before MsalCacheHelper creates its file in it.
            Directory.CreateDirectory(cacheDir);

            var storageProps = new StorageCreationPropertiesBuilder("msal_token_cache.bin", cacheDir)
                .WithMacKeyChain(AppIdentity.AppName, "MSALCache")
                .WithLinuxKeyring("com.mimetix." + AppIdentity.AppName.ToLowerInvariant(), "default", "MSAL token cache for " + AppIdentity.AppName,
                    new System.Collections.Generic.KeyValuePair<string, string>("Version", "1"),
                    new System.Collections.Generic.KeyValuePair<string, string>("ProductGroup", "Mimetix"))
                .Build();

            var cacheHelper = await MsalCacheHelper.CreateAsync(storageProps);
            cacheHelper.RegisterCache(pca.UserTokenCache);
            _logger.LogDebug("MSAL persistent token cache registered at {CacheDir}", cacheDir);
        }
        catch (Exception ex)
        {
            // Cache setup failure is not fatal. Sign-in still works, but the silent restore in
            // TrySilentAuthAsync will find no accounts after a restart.
            _logger.LogWarning(ex, "Failed to set up persistent MSAL cache — tokens will only persist in memory");
        }

        return pca;
    }

    private async Task<(string DisplayName, string Email)> FetchUserProfile(string accessToken, CancellationToken ct)
    {
        string displayName, email;
        try
        {
            // A client from the factory is disposed here as well. Without a factory a new
            // HttpClient is created for each call.
            using var http = _httpClientFactory?.CreateClient() ?? new HttpClient();
            http.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            var json = await http.GetStringAsync(
                "https://graph.microsoft.com/v1.0/me?$select=displayName,mail,userPrincipalName", ct);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            displayName = root.TryGetProperty("displayName", out var dn) ? dn.GetString() ?? "Unknown User" : "Unknown User";
            // Accounts without a mailbox can return a null mail value, so userPrincipalName is
            // used as the email in that case.
            email = root.TryGetProperty("mail", out var m) ? m.GetString() ?? "" : "";
            if (string.IsNullOrEmpty(email))
                email = root.TryGetProperty("userPrincipalName", out var upn) ? upn.GetString() ?? "unknown" : "unknown";
        }
        catch (Exception fetchEx)
        {
            // A profile fetch failure never fails the login. Placeholder values are shown instead.
            _logger.LogWarning(fetchEx, "Could not fetch /me profile");
            displayName = "Microsoft User";
            email = "authenticated";
        }
        return (displayName, email);
    }

    /// <summary>
    /// Classifies transient network exceptions that should NOT be treated as credential failure.
    /// Walks the inner-exception chain because SDK wrappers
    /// frequently box the underlying network error.
    /// </summary>
    internal static bool IsTransientNetworkError(Exception ex)
    {
        // The chain is walked because wrappers such as MSAL or Azure.Identity exceptions can carry
        // the network error as an inner exception.
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is HttpRequestException ||
                cur is System.Net.Sockets.SocketException ||
                cur is TaskCanceledException)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Extract scheme + host from a SharePoint URL.
    /// E.g., "https://tenant.sharepoint.com/sites/foo/Documents" → "https://tenant.sharepoint.com"
    /// </summary>
    private static string ExtractSharePointRootUrl(string url)
    {
        // Only hosts containing ".sharepoint.com" are cut down to scheme and host. Anything else,
        // including a relative or invalid URI, is returned unchanged.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Host.Contains(".sharepoint.com", StringComparison.OrdinalIgnoreCase))
        {
            return $"{uri.Scheme}://{uri.Host}";
        }
        return url;
    }

    // Inline HTML for the browser tab after successful MSAL login.
    // Verbatim string literal (@"…") — do NOT escape the HTML.
    private static readonly string SuccessHtml = @"<!DOCTYPE html>
<html><head><style>
    body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', sans-serif; display: flex; align-items: center; justify-content: center; height: 100vh; margin: 0; background: #0f172a; color: #f1f5f9; }
    .card { text-align: center; padding: 40px; }
    .check { width: 48px; height: 48px; margin: 0 auto 16px; color: #22c55e; }
    h1 { font-size: 18px; font-weight: 600; margin: 0 0 8px; }
    p { font-size: 14px; color: #94a3b8; margin: 0; }
</style></head><body>
<div class=""card"">
    <svg class=""check"" fill=""none"" stroke=""currentColor"" viewBox=""0 0 24 24""><path stroke-linecap=""round"" stroke-linejoin=""round"" stroke-width=""2"" d=""M9 12l2 2 4-4m6 2a9 9 0 11-18 0 9 9 0 0118 0z""/></svg>
    <h1>Signed in successfully</h1>
    <p>This tab is safe to close and will attempt to close automatically.</p>
</div>
<script>setTimeout(function() { window.close(); }, 1500);</script>
</body></html>";

    /// <summary>
    /// Bridges our AuthService to Graph SDK's TokenCredential interface.
    /// SDK calls GetTokenAsync → we delegate to our interactive/service-account flow.
    /// </summary>
    private class DelegatingTokenCredential : TokenCredential
    {
        private readonly AuthService _auth;

        public DelegatingTokenCredential(AuthService auth) => _auth = auth;

        public override async ValueTask<AccessToken> GetTokenAsync(
            TokenRequestContext requestContext, CancellationToken ct)
        {
            var token = await _auth.GetTokenAsync(ct);
            // Interactive mode refreshes _cachedInteractiveToken inside GetTokenAsync, so its
            // expiry matches the token just returned. In service-account mode that field stays
            // null, so the SDK is told the token lasts one hour from now.
            var expiresOn = _auth._cachedInteractiveToken?.ExpiresOn ?? DateTimeOffset.UtcNow.AddHours(1);
            return new AccessToken(token, expiresOn);
        }

        public override AccessToken GetToken(TokenRequestContext requestContext, CancellationToken ct)
        {
            // This is a sync-over-async bridge that blocks the calling thread until the
            // interactive flow finishes, which can include a browser prompt.
            return GetTokenAsync(requestContext, ct).AsTask().GetAwaiter().GetResult();
        }
    }
}

/// <summary>How the active session signed in; <see cref="None"/> while signed out.</summary>
public enum AuthMode
{
    None = 0,
    ServiceAccount = 1,
    Interactive = 2,
}
