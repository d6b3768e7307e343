using FenneRia.Common.Models.Remediation;
using FenneRia.Models;

namespace FenneRia.Services.Services.Cleanup;

public interface ICleanupExecutionService
{
    /// <summary>
    /// Executes the supplied cleanup actions, reporting progress through <paramref name="onProgress"/>.
    /// </summary>
    Task<CleanupResult> ExecuteActionsAsync(CleanupExecuteRequest request, Action<int, string>? onProgress = null, CancellationToken ct = default, RemediationOutcomeKind? outcomeKind = null);
}
