/*
 * Contract for asynchronous license operations against a license source.
 */
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

public interface ILicenseProvider
{
    /// <summary>
    /// Here the instance id is optional, but DeactivateLicenseAsync requires one.
    /// </summary>
    Task<LicenseResponse> ValidateLicenseAsync(string licenseKey, string? instanceId = null);
    Task<LicenseResponse> ActivateLicenseAsync(string licenseKey, string instanceName);
    Task<LicenseResponse> DeactivateLicenseAsync(string licenseKey, string instanceId);
    Task<LicenseSignupResult> RequestLicenseAsync(string email, CancellationToken ct = default);
}
