/*
 * Queues background scan jobs for a single drive, for every library of one site, or for every
 * library of every site returned for the current user, and also queues metadata-scan and
 * site-report jobs. Each entry point builds a request, wraps it in a job object and hands it to
 * the job service, which returns the job id. Folder-scoped drive scans and site reports first turn
 * a folder id into a path relative to the drive root, trying the local drive index before asking
 * Graph. Site and tenant scans refresh each site's library list and report a status per library,
 * so one bad library does not fail the whole call.
 */
using Microsoft.Extensions.Logging;
using FenneRia.Integration.Graph;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Tier-3 use-case: given a user's scan request, resolve site/library IDs
/// and queue the right job type. DriveId is the sole inner identity once
/// queued — the job interface doesn't know about sites.
/// Also handles site-level and tenant-level scans via ISitesService.
/// </summary>
public sealed class ScanOrchestrationService : IScanOrchestrationService
{
    private readonly IGraphBrowsingService _browsingService;
    private readonly IGraphWriteService _writeService;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly ISitesService _sites;
    private readonly IJobService _jobService;
    private readonly ISettingsService _settings;
    private readonly IScanExecutionService _scanExec;
    private readonly ILogger<ScanOrchestrationService> _logger;

    public ScanOrchestrationService(
        IGraphBrowsingService browsingService,
        IGraphWriteService writeService,
        IDriveIndexRepository driveIndex,
        ISitesService sites,
        IJobService jobService,
        ISettingsService settings,
        IScanExecutionService scanExec,
        ILogger<ScanOrchestrationService> logger)
    {
        _browsingService = browsingService;
        _writeService = writeService;
        _driveIndex = driveIndex;
        _sites = sites;
        _jobService = jobService;
        _settings = settings;
        _scanExec = scanExec;
        _logger = logger;
    }

    public async Task<string> StartScanAsync(ScanRequest request, CancellationToken ct)
    {
        // A missing FolderId means the whole drive and leaves scopePath null; any other folder id
        // is resolved to a root-relative path, so the job receives a path rather than an item id.
        var folderId = request.FolderId ?? "root";

        string? scopePath = null;
        if (folderId != "root")
        {
            scopePath = await ResolveScopePathAsync(request.DriveId, folderId, ct);
        }

        var job = new ScanJob(request.DriveId, request, scopePath, silent: false, _scanExec);
        // Only one job is queued, so the id it was given is the first element of the returned
        // list.
        return _jobService.QueueJobs(new[] { job })[0];
    }

    public async Task<ScanSiteResult> ScanSiteAsync(ScanSiteRequest request, CancellationToken ct)
    {
        // The library list is refreshed before anything is queued, and this call is not wrapped,
        // so an exception here ends the whole call, unlike the per-library failures below.
        var libraries = await _sites.RefreshLibrariesAsync(request.SiteId, ct);

        var jobResults = new List<ScanSiteJobResult>();
        foreach (var library in libraries)
        {
            try
            {
                // A drive that already has an active job gets no second job; it is reported as
                // "already_running" with no JobId.
                if (_jobService.GetActiveJobForDrive(library.DriveId) is not null)
                {
                    jobResults.Add(new ScanSiteJobResult
                    {
                        ListId = library.ListId,
                        LibraryName = library.LibraryName,
                        Status = "already_running"
                    });
                    continue;
                }

                // Site scans turn on duplicate and empty-folder detection explicitly and carry the
                // site and library names so the job can be labelled.
                var scanRequest = new ScanRequest
                {
                    DriveId = library.DriveId,
                    ScanDuplicates = true,
                    ScanEmptyFolders = true,
                    ScanDepth = request.ScanDepth,
                    SiteId = request.SiteId,
                    SiteName = request.SiteName,
                    ListId = library.ListId,
                    LibraryName = library.LibraryName
                };

                // Site scans always cover the whole library, so no scope path is passed.
                var job = new ScanJob(library.DriveId, scanRequest, scopePath: null, silent: false, _scanExec);
                var id = _jobService.QueueJobs(new[] { job })[0];
                jobResults.Add(new ScanSiteJobResult
                {
                    ListId = library.ListId,
                    LibraryName = library.LibraryName,
                    JobId = id,
                    Status = "Running"
                });
            }
            catch (Exception ex)
            {
                // Any exception while queueing one library is logged, recorded as "Failed" with
                // its message, and the loop moves on to the next library.
                _logger.LogWarning(ex, "Failed to start scan for library {Library} in site {Site}", library.LibraryName, request.SiteName ?? "(unknown site)");
                jobResults.Add(new ScanSiteJobResult
                {
                    ListId = library.ListId,
                    LibraryName = library.LibraryName,
                    Status = "Failed",
                    Error = ex.Message
                });
            }
        }

        // LibraryCount counts every library returned, including skipped and failed ones, and Jobs
        // holds exactly one entry per library.
        return new ScanSiteResult
        {
            LibraryCount = libraries.Count,
            Jobs = jobResults
        };
    }

    public async Task<ScanTenantResult> ScanTenantAsync(ScanTenantRequest request, CancellationToken ct)
    {
        // Site enumeration is not wrapped, so a failure here propagates to the caller; failures
        // after this point are recorded per site or per library instead.
        var sites = await _browsingService.GetSitesForCurrentUserAsync(ct);
        var allResults = new List<TenantSiteScanResult>();

        foreach (var site in sites)
        {
            IReadOnlyList<LibraryRef> libraries;
            try
            {
                // A site whose libraries cannot be listed gets a "failed" entry with no
                // LibraryCount or Jobs, and the loop continues with the next site.
                libraries = await _sites.RefreshLibrariesAsync(site.SiteId, ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to enumerate libraries for site {Site}", site.SiteName);
                allResults.Add(new TenantSiteScanResult
                {
                    SiteId = site.SiteId,
                    SiteName = site.SiteName,
                    Status = "failed",
                    Error = ex.Message
                });
                continue;
            }

            var jobResults = new List<ScanSiteJobResult>();
            foreach (var library in libraries)
            {
                try
                {
                    // Same per-library flow as ScanSiteAsync: an active job is reported, and an
                    // exception is logged and recorded rather than rethrown.
                    if (_jobService.GetActiveJobForDrive(library.DriveId) is not null)
                    {
                        jobResults.Add(new ScanSiteJobResult
                        {
                            ListId = library.ListId,
                            LibraryName = library.LibraryName,
                            Status = "already_running"
                        });
                        continue;
                    }

                    // Unlike ScanSiteAsync, ScanDuplicates and ScanEmptyFolders are not set here,
                    // so they keep whatever defaults ScanRequest has.
                    var scanRequest = new ScanRequest
                    {
                        DriveId = library.DriveId,
                        ScanDepth = request.ScanDepth,
                        SiteId = site.SiteId,
                        SiteName = site.SiteName,
                        ListId = library.ListId,
                        LibraryName = library.LibraryName
                    };

                    var job = new ScanJob(library.DriveId, scanRequest, scopePath: null, silent: false, _scanExec);
                    var id = _jobService.QueueJobs(new[] { job })[0];
                    jobResults.Add(new ScanSiteJobResult
                    {
                        ListId = library.ListId,
                        LibraryName = library.LibraryName,
                        JobId = id,
                        Status = "Running"
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to start scan for library {Library} in site {Site}", library.LibraryName, site.SiteName);
                    jobResults.Add(new ScanSiteJobResult
                    {
                        ListId = library.ListId,
                        LibraryName = library.LibraryName,
                        Status = "Failed",
                        Error = ex.Message
                    });
                }
            }

            allResults.Add(new TenantSiteScanResult
            {
                SiteId = site.SiteId,
                SiteName = site.SiteName,
                LibraryCount = libraries.Count,
                Jobs = jobResults
            });
        }

        // SiteCount is the number of sites found, and Sites holds one entry per site, whether it
        // succeeded or failed.
        return new ScanTenantResult { SiteCount = sites.Count, Sites = allResults };
    }

    public string StartMetadataScan(MetadataScanRequest request)
    {
        // Eagerly persist scope metadata for the selected library — otherwise the
        // Sites page falls back to listId and the Jobs page renders "<listId> (<driveId>)".
        if (!string.IsNullOrEmpty(request.DriveId) && !string.IsNullOrEmpty(request.SiteId))
        {
            // Library metadata is stored only when both DriveId and SiteId are present; a missing
            // ListId is stored as an empty string, and a missing LibraryName falls back to ListId.
            _sites.EnsureLibrary(request.DriveId!, request.SiteId!, request.ListId ?? "", request.LibraryName ?? request.ListId);
        }

        // Metadata jobs get the write service, drive index and job service instead of the scan
        // execution service, and no scope path is resolved for them.
        var job = new MetadataScanJob(request, _writeService, _driveIndex, _jobService);
        return _jobService.QueueJobs(new[] { job })[0];
    }

    public async Task<SiteReportStartResult> StartSiteReportAsync(SiteReportRequest request, CancellationToken ct)
    {
        var folderId = request.FolderId ?? "root";
        string? scopePath = null;
        if (folderId != "root")
        {
            // Uses the same root-or-folder rule as StartScanAsync, so a report on "root" covers
            // the whole drive.
            scopePath = await ResolveScopePathAsync(request.DriveId, folderId, ct);
        }
        var job = new SiteReportJob(request, scopePath, _scanExec);
        var id = _jobService.QueueJobs(new[] { job })[0];
        // The status is reported as Running as soon as the job is queued, without waiting for it
        // to start.
        return new SiteReportStartResult(id, JobStatus.Running);
    }

    private async Task<string?> ResolveScopePathAsync(string driveId, string folderId, CancellationToken ct)
    {
        // This guard repeats the callers' check, so a direct call with "root" also yields null,
        // meaning the whole drive.
        if (folderId == "root") return null;

        // Fast path: already known from the last byPath browse
        var cached = _driveIndex.ResolveFolderPath(driveId, folderId);
        // A path cached from an earlier browse is returned as is, with no Graph call.
        if (cached is not null) return cached;

        // Slow path: fetch item metadata from Graph and derive path
        var item = await _browsingService.GetItemAsync(driveId, folderId, ct);
        // An item that cannot be found yields null, the same value used for the drive root.
        if (item is null) return null;

        // ParentPath is like "/drives/{id}/root:/Folder1" — strip the prefix
        var pp = item.ParentPath;
        var rootIdx = pp.IndexOf("root:");
        // For example, a ParentPath of "/drives/abc/root:/Folder1" skips the five characters of
        // "root:", and trimming the leading slash gives "Folder1", so an item named "Sub" becomes
        // "Folder1/Sub". A ParentPath ending at "root:", or one without "root:", gives "", so the
        // result is just "Sub".
        var afterRoot = rootIdx >= 0 ? pp[(rootIdx + 5)..].TrimStart('/') : "";
        return string.IsNullOrEmpty(afterRoot) ? item.Name : $"{afterRoot}/{item.Name}";
    }
}
