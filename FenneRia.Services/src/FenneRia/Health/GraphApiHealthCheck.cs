/*
 * Probes Microsoft Graph by sending GET /me?$select=id with a token from AuthService, bounded by a
 * configurable timeout. With no auth mode it reports Degraded without touching the network. A
 * success status is Healthy, a non-success status is Unhealthy with the status code, and any
 * exception is Unhealthy with its type name. Only cancellation requested by the caller is
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;

namespace FenneRia.Health;

public class GraphApiHealthCheck : IHealthCheck
{
    private readonly AuthService _auth;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<GraphApiHealthCheck> _logger;
    private readonly IPerformanceOptionsProvider _perfProvider;

    public GraphApiHealthCheck(
        AuthService auth,
        IHttpClientFactory httpClientFactory,
        ILogger<GraphApiHealthCheck> logger,
        IPerformanceOptionsProvider perfProvider)
    {
        _auth = auth;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
        _perfProvider = perfProvider;
    }

    /// <summary>
    /// Read from the provider on every check, so a changed timeout applies to the next probe.
    /// </summary>
    private TimeSpan ProbeTimeout =>
        TimeSpan.FromSeconds(_perfProvider.Current.HealthProbeTimeoutSeconds);

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var data = new Dictionary<string, object> { ["authMode"] = _auth.CurrentMode.ToString() };

        if (_auth.CurrentMode == AuthMode.None)
        {
            return HealthCheckResult.Degraded("Not authenticated to Graph API", data: data);
        }

        try
        {
            // The linked source ends the token request and the HTTP call either when the host
            // cancels or when ProbeTimeout elapses.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(ProbeTimeout);

            var token = await _auth.GetTokenAsync(cts.Token);
            var httpClient = _httpClientFactory.CreateClient("GraphApi");

            using var request = new HttpRequestMessage(HttpMethod.Get, "https://graph.microsoft.com/v1.0/me?$select=id");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            using var response = await httpClient.SendAsync(request, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                return HealthCheckResult.Healthy(
                    $"Graph API reachable ({_auth.CurrentMode})",
                    data);
            }

            data["statusCode"] = (int)response.StatusCode;
            _logger.LogWarning("Graph API probe returned {StatusCode}", (int)response.StatusCode);
            return HealthCheckResult.Unhealthy(
                $"Graph API probe failed with HTTP {(int)response.StatusCode}",
                data: data);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            throw; // Let the host cancel the health check
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Graph API health probe failed");
            data["error"] = ex.GetType().Name;
            return HealthCheckResult.Unhealthy("Graph API unreachable", ex, data);
        }
    }
}
