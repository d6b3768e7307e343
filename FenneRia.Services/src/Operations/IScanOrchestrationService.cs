using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The scan-trigger path: mints the id, registers the job and returns the
/// (possibly existing) job id.
/// </summary>
public interface IScanOrchestrationService
{
    /// <summary>Mints the id, registers the job and returns the (possibly
    /// existing) job id.</summary>
    Task<string> StartScanAsync(ScanRequest request, CancellationToken ct);

    /// <summary>Resolves the site's document-library drives, registers a
    /// site job and sizes every library.</summary>
    Task<ScanSiteResult> ScanSiteAsync(ScanSiteRequest request, CancellationToken ct);

    /// <summary>Discovers every document-library drive the connection can
    /// scan, registers the tenant job, then sizes each library.</summary>
    Task<ScanTenantResult> ScanTenantAsync(ScanTenantRequest request, CancellationToken ct);

    /// <summary>Persists a metadata-only export job and hands it off
    /// to the worker runner. Returns the new jobId.</summary>
    string StartMetadataScan(MetadataScanRequest request);

    /// <summary>Persists a site report job and hands it off to the worker
    /// runner.</summary>
    Task<SiteReportStartResult> StartSiteReportAsync(SiteReportRequest request, CancellationToken ct);
}
