/*
 * Reports health from the last heartbeat that BackgroundTaskMonitor recorded for the
 * "license-check" task, checked against the configured staleness threshold in seconds. A missing
 * heartbeat is still Healthy, with a "not started" note, while a stale one is Degraded, never
 * Unhealthy. The epoch of the heartbeat, when present, is returned in the result data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Health;

public class BackgroundTaskHealthCheck : IHealthCheck
{
    private readonly BackgroundTaskMonitor _monitor;
    /// <summary>
    /// Read once in the constructor, so changes to the options after construction are not seen.
    /// </summary>
    private readonly long _stalenessThresholdSeconds;

    public const string LicenseCheckTask = "license-check";

    public BackgroundTaskHealthCheck(BackgroundTaskMonitor monitor, IOptions<PerformanceOptions> performanceOptions)
    {
        _monitor = monitor;
        _stalenessThresholdSeconds = performanceOptions.Value.StalenessThresholdSeconds;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var licenseHeartbeat = _monitor.GetLastHeartbeatEpoch(LicenseCheckTask);
        var data = new Dictionary<string, object>();

        if (licenseHeartbeat.HasValue)
            data["last_license_check_epoch"] = licenseHeartbeat.Value;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var isHealthy = true;
        var issues = new List<string>();

        if (!licenseHeartbeat.HasValue)
        {
            issues.Add("license-check: not started");
        }
        else if (now - licenseHeartbeat.Value > _stalenessThresholdSeconds)
        {
            isHealthy = false;
            issues.Add($"license-check: stale ({now - licenseHeartbeat.Value}s ago)");
        }

        return Task.FromResult(isHealthy
            ? HealthCheckResult.Healthy(issues.Count > 0 ? string.Join("; ", issues) : "All background tasks reporting", data)
            : HealthCheckResult.Degraded(string.Join("; ", issues), data: data));
    }
}
