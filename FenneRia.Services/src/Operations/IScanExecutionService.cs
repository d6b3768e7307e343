using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The scan execution core the host runner calls for a rehydrated job.
/// </summary>
public interface IScanExecutionService
{
    /// <summary>
    /// The scan core: Graph discovery, progress writes, persistence and
    /// terminal state for one drive.
    /// </summary>
    Task ExecuteScanAsync(
        string jobId, string driveId, ScanRequest request,
        string scopePath, CancellationToken ct);

    /// <summary>The site-report body for a rehydrated site report job.</summary>
    Task ExecuteSiteReportAsync(
        string jobId, SiteReportRequest request, string scopePath, CancellationToken ct);
}
