/*
 * Maps the current license status from LicenseService to a health result: Active and Free are
 * Healthy, Grace is Degraded, and any other status is Degraded with the status named in the
 * message. This check never reports Unhealthy.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using FenneRia.Licensing.Common;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Health;

public class LicenseHealthCheck : IHealthCheck
{
    private readonly LicenseService _license;

    public LicenseHealthCheck(LicenseService license)
    {
        _license = license;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        var state = _license.GetCurrentState();

        var result = state.Status switch
        {
            LicenseStatus.Active => HealthCheckResult.Healthy("License active"),
            LicenseStatus.Grace => HealthCheckResult.Degraded("License in grace period"),
            LicenseStatus.Free => HealthCheckResult.Healthy("Running as Free tier (unlicensed)"),
            _ => HealthCheckResult.Degraded($"License status: {state.Status}")
        };

        return Task.FromResult(result);
    }
}
