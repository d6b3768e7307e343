using FenneRia.Common.Models.Protect;

namespace FenneRia.Services.Services.Protect;

/// <summary>
/// Per-finding live permission checks and remediation actions.
/// </summary>
public interface IExposureRemediationService
{
    /// <summary>Live permission check for the finding's remediation.</summary>
    Task<RemediationCheck> CheckRemediationAsync(
        Guid findingId, CancellationToken ct = default);

    /// <summary>Remediates the finding.</summary>
    Task<RemediationResult> RemediateAsync(
        Guid findingId, string actor = null, CancellationToken ct = default);
}
