using FenneRia.Common.Models.Cost;

namespace FenneRia.Services.Services.Cost;

/// <summary>
/// Reads M365 license and dormant-user data.
/// </summary>
public interface IM365LicenseService
{
    /// <summary>
    /// Latest license summary for a scope.
    /// </summary>
    Task<LicenseSummaryDto> GetLicenseSummaryAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Capability status for the license feature.
    /// </summary>
    CapabilityStatusDto GetCapabilityStatus();

    /// <summary>
    /// Requests consent for the license scopes. Returns true when granted.
    /// </summary>
    Task<bool> RequestCapabilityConsentAsync(CancellationToken ct = default);

    /// <summary>
    /// Capability status for sign-in activity.
    /// </summary>
    CapabilityStatusDto GetSignInActivityCapability();

    /// <summary>
    /// Requests consent for sign-in activity. Returns true when granted.
    /// </summary>
    Task<bool> RequestSignInActivityConsentAsync(CancellationToken ct = default);

    /// <summary>
    /// Dormant-license candidates for a scope.
    /// </summary>
    Task<DormantLicensesSummaryDto> GetDormantCandidatesAsync(CostScope scope, CancellationToken ct = default);

    /// <summary>
    /// Scans license data for a scope and persists it, reporting progress through <paramref name="onProgress"/>.
    /// </summary>
    Task ScanAndPersistAsync(CostScope scope, Action<int, string>? onProgress = null, CancellationToken ct = default);
}
