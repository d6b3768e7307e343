using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Tenant-wide scan dispatcher.
/// </summary>
public interface ISiteScanService
{
    /// <summary>
    /// Discovers every scannable library and scans each library with
    /// <see cref="ScanLibraryAsync"/>.
    /// </summary>
    Task ScanAllSitesAsync(ScanDepth mode, CancellationToken ct = default);

    /// <summary>
    /// Discovers libraries for the given site ids and scans them.
    /// </summary>
    Task ScanSitesAsync(IEnumerable<string> siteIds, ScanDepth mode, CancellationToken ct = default);

    /// <summary>Scans one library through the full execution core
    /// (<see cref="IScanExecutionService.ExecuteScanAsync"/>).</summary>
    Task<ScanDispatchOutcome> ScanLibraryAsync(
        string driveId, ScanDepth mode = ScanDepth.Standard, ScanRequest? request = null, CancellationToken ct = default);

    /// <summary>
    /// Makes sure the index covers the requested scope: reuses it while it is fresh (unless a
    /// refresh is forced), otherwise dispatches a scan and returns the job that will cover it.
    /// </summary>
    Task<IndexScanDispatchReceipt> EnsureIndexAsync(IndexScanRequest request, CancellationToken ct = default);
}
