using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// <see cref="ILicenseProvider"/> implementation that calls the FenneRia license server over HTTP.
/// Registered via IHttpClientFactory so the named "FenneRiaLicensing" client carries the functions key
/// and Polly resilience pipeline (AD-026). Log-and-degrade: if the server is unreachable or the outcome
/// is uncertain, the resilience layer has already retried — we surface an Invalid response so the app
/// can fall back to offline-mode heuristics or cached state (LicenseStore) without crashing.
/// </summary>
/// <remarks>
/// The <c>instanceId</c> parameter of <see cref="ValidateLicenseAsync"/> is reserved (always null today)
/// for a post-activation verify path, re-checking an already-tagged instance without consuming a seat.
/// It is <em>not</em> a fast-path ping for the persisted instance before activation: the server must see
/// the full key and machine identity to return the authoritative signed prune, so the unactivated path
/// requests that with a full validate (AD-044), which re-reports the already-held seat idempotently.
/// </remarks>
public class FenneRiaLicenseProvider : ILicenseProvider
{
    /// <summary>Wire casing must match the site's JSON endpoints, which deserialise with web defaults.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Sent to the license server as os_type; snake_case enum values per the server contract.</summary>
    private static readonly string OsType = ResolveOsType();

    private static readonly string AppVersion = ResolveAppVersion();

    private readonly HttpClient _http;
    private readonly FenneRiaLicensingOptions _options;
    private readonly IInstallationIdProvider _installation;
    private readonly ILicenseResponseVerifier _verifier;
    private readonly Microsoft.Extensions.Logging.ILogger<FenneRiaLicenseProvider> _logger;

    private string? _installationId;

    public FenneRiaLicenseProvider(
        HttpClient http,
        Microsoft.Extensions.Options.IOptions<FenneRiaLicensingOptions> options,
        IInstallationIdProvider installation,
        ILicenseResponseVerifier verifier,
        Microsoft.Extensions.Logging.ILogger<FenneRiaLicenseProvider> logger)
    {
        _http = http;
        _options = options.Value;
        _installation = installation;
        _verifier = verifier;
        _logger = logger;
    }

    public async Task<LicenseResponse> ValidateLicenseAsync(string licenseKey, string? instanceId = null)
    {
        try
        {
            var request = new LicenseValidateRequest
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                InstallationId = InstallationId(),
                OsType = OsType,
                AppVersion = AppVersion
            };

            return await PostAsync("license/validate", request, InstallationId());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License validation failed");
            return LicenseResponse.Invalid(ex.Message);
        }
    }

    public async Task<LicenseResponse> ActivateLicenseAsync(string licenseKey, string instanceName)
    {
        try
        {
            var request = new LicenseActivateRequest
            {
                LicenseKey = licenseKey,
                InstanceName = instanceName,
                InstallationId = InstallationId(),
                OsType = OsType,
                AppVersion = AppVersion
            };

            return await PostAsync("license/activate", request, InstallationId());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License activation failed");
            return LicenseResponse.Invalid(ex.Message);
        }
    }

    public async Task<LicenseResponse> DeactivateLicenseAsync(string licenseKey, string instanceId)
    {
        try
        {
            var request = new LicenseDeactivateRequest
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                InstallationId = InstallationId()
            };

            return await PostAsync("license/deactivate", request, InstallationId());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License deactivation failed");
            return LicenseResponse.Invalid(ex.Message);
        }
    }

    public async Task<LicenseSignupResult> RequestLicenseAsync(string email, CancellationToken ct = default)
    {
        try
        {
            var request = new LicenseSignupRequest
            {
                Email = email,
                InstallationId = InstallationId(),
                OsType = OsType,
                AppVersion = AppVersion
            };

            return await PostSignupAsync("license/request", request, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License request failed");
            return new LicenseSignupResult { Accepted = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Signup POST: parses the <see cref="LicenseSignupResult"/> straight from the response body. The
    /// endpoint returns the same generic confirmation whether or not the address is known (AD-029), so
    /// there is no unknown-email case to disambiguate here — <see cref="PostAsync"/>'s transport-failure
    /// fallback is reused so a non-JSON body surfaces honestly rather than being mislabeled a delivery
    /// problem (which is reserved for Accepted == true, Sent == false).
    /// </summary>
    private async Task<LicenseSignupResult> PostSignupAsync(string path, object body, CancellationToken ct)
    {
        var url = $"{_options.BaseUrl.TrimEnd('/')}/api/{path}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Json) };

        if (!string.IsNullOrEmpty(_options.FunctionKey))
        {
            request.Headers.Add("x-functions-key", _options.FunctionKey);
        }

        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (string.IsNullOrWhiteSpace(raw))
        {
            _logger.LogWarning("License request returned {Status} with no body", (int)response.StatusCode);
            return new LicenseSignupResult { Accepted = false, Error = $"License server returned {(int)response.StatusCode}" };
        }

        try
        {
            return JsonSerializer.Deserialize<LicenseSignupResult>(raw, Json)
                ?? new LicenseSignupResult { Accepted = false, Error = "No response from license server" };
        }
        catch (JsonException)
        {
            _logger.LogWarning("License request returned {Status} (non-JSON body)", (int)response.StatusCode);
            return new LicenseSignupResult { Accepted = false, Error = $"License server returned {(int)response.StatusCode}" };
        }
    }

    /// <summary>
    /// Posts the request and deserialises the body. The license endpoints answer 4xx on a *refused
    /// decision* — invalid key, seats exhausted, revoked — with a complete <see cref="LicenseResponse"/>
    /// envelope whose status field carries the real outcome (WS-2 verdicts, task 5.4; AD-031 dominance).
    /// That envelope is returned exactly as the server framed it, so a refusal reaches the caller with
    /// its reason intact — most visibly as the modal's "couldn't add another activation" upgrade path.
    /// Only a body that cannot be deserialised at all (no body, or non-JSON) degrades to Invalid carrying
    /// the transport error; running the verifier on a parsed framing would surface as "signature
    /// verification failed", since non-Active outcomes ship zero signature cover by design.
    /// </summary>
    private async Task<LicenseResponse> PostAsync(string path, object body, string installationId)
    {
        var url = $"{_options.BaseUrl.TrimEnd('/')}/api/{path}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, options: Json) };

        if (!string.IsNullOrEmpty(_options.FunctionKey))
        {
            request.Headers.Add("x-functions-key", _options.FunctionKey);
        }

        using var response = await _http.SendAsync(request);
        var raw = await response.Content.ReadAsStringAsync();

        if (string.IsNullOrWhiteSpace(raw))
        {
            _logger.LogWarning("License server returned {Status} with no body for {Path}", (int)response.StatusCode, path);
            return LicenseResponse.Invalid($"License server returned {(int)response.StatusCode}");
        }

        LicenseResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<LicenseResponse>(raw, Json);
        }
        catch (JsonException)
        {
            _logger.LogWarning("License server returned {Status} (non-JSON body) for {Path}", (int)response.StatusCode, path);
            return LicenseResponse.Invalid($"License server returned {(int)response.StatusCode}");
        }

        if (parsed is null)
        {
            return LicenseResponse.Invalid("No response from license server");
        }

        if (!_verifier.Verify(parsed, installationId))
        {
            return LicenseResponse.Invalid("License response failed signature verification");
        }

        return parsed;
    }

    private string InstallationId() => _installationId ??= _installation.GetOrCreate();

    private static string ResolveOsType() =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "windows" :
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "mac" :
        RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "linux" :
        "unknown";

    /// <summary>
    /// App version for the license-activation banner. Prefer the entry assembly's
    /// InformationalVersion (the shell's own version); fall back through the executing assembly and
    /// finally to "unknown" rather than throwing — a missing version string must never break licensing.
    /// </summary>
    private static string ResolveAppVersion() =>
        (Assembly.GetEntryAssembly()
            ?? Assembly.GetExecutingAssembly())
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? (Assembly.GetEntryAssembly()
            ?? Assembly.GetExecutingAssembly())
            .GetName().Version?.ToString()
        ?? "unknown";
}
