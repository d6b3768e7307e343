using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Dispatches scans: every library of the tenant's sites, of chosen sites, or one library, each
/// as a <see cref="ScanJob"/> through the job engine. A library whose index is still fresh
/// (within the cache TTL) is not scanned again unless the full depth is asked for, and a library
/// that is already being scanned gets no second scan.
/// </summary>
public sealed class SiteScanService : ISiteScanService
{
    private readonly IGraphBrowsingService _browsing;
    private readonly ISitesService _sites;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IJobService _jobs;
    private readonly IScanExecutionService _scanExec;
    private readonly ISettingsService _settings;
    private readonly ILogger<SiteScanService> _logger;

    public SiteScanService(
        IGraphBrowsingService browsing,
        ISitesService sites,
        IDriveIndexRepository driveIndex,
        IJobService jobs,
        IScanExecutionService scanExec,
        ISettingsService settings,
        ILogger<SiteScanService> logger)
    {
        _browsing = browsing;
        _sites = sites;
        _driveIndex = driveIndex;
        _jobs = jobs;
        _scanExec = scanExec;
        _settings = settings;
        _logger = logger;
    }

    public async Task ScanAllSitesAsync(ScanDepth mode, CancellationToken ct = default)
    {
        // Only the sites the current user can see are scanned.
        var sites = await _browsing.GetSitesForCurrentUserAsync(ct).ConfigureAwait(false);
        await ScanSitesAsync(sites.Select(s => s.SiteId), mode, ct).ConfigureAwait(false);
    }

    /// <summary>A site whose libraries cannot be listed is logged and skipped.</summary>
    public async Task ScanSitesAsync(IEnumerable<string> siteIds, ScanDepth mode, CancellationToken ct = default)
    {
        // Sites and their libraries are dispatched one after another. Per-library outcomes are not
        // collected.
        foreach (var siteId in siteIds)
        {
            IReadOnlyList<LibraryRef> libraries;
            // Cancellation is not swallowed here and ends the whole run.
            try { libraries = await _sites.RefreshLibrariesAsync(siteId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to enumerate libraries for site {SiteId}", siteId);
                continue;
            }
            // Each library goes through ScanLibraryAsync, so running and fresh libraries are
            // skipped. A null request takes names from the stored site context.
            foreach (var library in libraries)
                await ScanLibraryAsync(library.DriveId, mode, null, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Queues the scan; site, list and library names the request leaves out come from the
    /// library's stored site context.
    /// </summary>
    public async Task<ScanDispatchOutcome> ScanLibraryAsync(
        string driveId, ScanDepth mode = ScanDepth.Standard, ScanRequest? request = null, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The running check comes first, so a library being scanned reports AlreadyRunning even
        // when its index is fresh.
        if (_jobs.FindActiveOrRecentJob(driveId, JobType.Scan).IsActive)
            return ScanDispatchOutcome.AlreadyRunning;
        // Freshness is judged on the drive root with no path. Everything bypasses it.
        if (mode != ScanDepth.Everything && IsFresh(driveId, "root", null))
            return ScanDispatchOutcome.UpToDate;
        return (await DispatchAsync(driveId, mode, request, silent: false).ConfigureAwait(false)).Outcome;
    }

    /// <summary>
    /// The scan enumerates the whole drive through delta, so whatever scope is asked for is
    /// acquired by a root delta scan.
    /// </summary>
    public async Task<IndexScanDispatchReceipt> EnsureIndexAsync(IndexScanRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // An empty or missing scope means the drive root.
        var scopeFolderId = string.IsNullOrEmpty(request.ScopeFolderId) ? "root" : request.ScopeFolderId;
        // A Skipped receipt carries no job id; callers must not read JobId for that outcome.
        if (!request.ForceRefresh && IsFresh(request.DriveId, scopeFolderId, request.ScopePath))
            return new IndexScanDispatchReceipt(ScanDispatchOutcome.Skipped, null!, JobDispatchDisposition.SkippedFresh,
                IndexScanAcquisitionKind.CurrentIndex, scopeFolderId, request.ScopePath);

        // Both sets are taken before dispatch, so the returned id shows whether the engine reused
        // a running job, resumed a paused one, or created a new one.
        var active = _jobs.GetActiveJobs().Select(j => j.JobId).ToHashSet(StringComparer.Ordinal);
        var paused = _jobs.GetResumableScanJobs(request.DriveId).Select(j => j.JobId).ToHashSet(StringComparer.Ordinal);
        var scan = new ScanRequest
        {
            DriveId = request.DriveId, SiteId = request.SiteId, SiteName = request.SiteName,
            ListId = request.ListId, LibraryName = request.LibraryName,
        };
        // The depth is always Standard here, whatever scope was asked for.
        var (outcome, jobId) = await DispatchAsync(request.DriveId, ScanDepth.Standard, scan, request.Silent).ConfigureAwait(false);
        // A null id only comes from DispatchAsync catching an exception, and the outcome is then
        // Failed.
        var disposition = jobId is null ? JobDispatchDisposition.AcceptedUnknown
            : active.Contains(jobId) ? JobDispatchDisposition.ReusedActive
            : paused.Contains(jobId) ? JobDispatchDisposition.Resumed
            : JobDispatchDisposition.Created;
        // The receipt names the root scope because the delta scan covers the whole drive.
        return new IndexScanDispatchReceipt(outcome, jobId!, disposition, IndexScanAcquisitionKind.RootDeltaScan, "root", null);
    }

    private bool IsFresh(string driveId, string scopeFolderId, string? scopePath) =>
        _driveIndex.IsScopeCovered(driveId, scopeFolderId, scopePath, _settings.DefaultTtlMinutes);

    private async Task<(ScanDispatchOutcome Outcome, string? JobId)> DispatchAsync(
        string driveId, ScanDepth mode, ScanRequest? request, bool silent)
    {
        try
        {
            // The caller's request object is changed in place.
            var (siteId, listId, siteName, libraryName) = _jobs.LookupSiteContextPublic(driveId);
            request ??= new ScanRequest();
            request.DriveId = driveId;
            request.ScanDepth = mode;
            // Ids replace an empty string as well as null, while the names below are filled only
            // when null, so an empty name is kept.
            request.SiteId = string.IsNullOrEmpty(request.SiteId) ? NullIfEmpty(siteId) : request.SiteId;
            request.ListId = string.IsNullOrEmpty(request.ListId) ? NullIfEmpty(listId) : request.ListId;
            request.SiteName ??= NullIfEmpty(siteName);
            request.LibraryName ??= NullIfEmpty(libraryName);

            // The dedup key combines drive and depth, so scans of one drive at different depths
            // get different keys.
            var jobId = await _jobs.DispatchDriveJobAsync(JobType.Scan, driveId, ScanJob.DedupKeyFor(driveId, mode),
                () => new ScanJob(driveId, request, scopePath: null, silent, _scanExec)).ConfigureAwait(false);
            return (ScanDispatchOutcome.Scanned, jobId);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, becomes Failed with no job id.
            _logger.LogWarning(ex, "Failed to start a scan of drive {DriveId}", driveId);
            return (ScanDispatchOutcome.Failed, null);
        }
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
}
