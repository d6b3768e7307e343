/*
 * Runs a library scan against one drive as a fixed series of stages. The scan is either a
 * metadata-only quick path, or a delta enumeration into the drive index followed by post-scan
 * analysis, optional permission acquisition, exposure analysis and custom-column field values.
 * Every stage reports progress through the job service under the same job id. After enumeration,
 * the count read from the index is the figure reported for the remaining stages. The optional
 * stages log their failures and let the scan go on, but rethrow cancellation, while enumeration is
 * not wrapped, so its exceptions end the job. The site report path reuses the cached index when it
 * covers the drive root within the configured TTL.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using System.Text.Json;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Orchestrates the scan pipeline: delta fetch → post-scan analysis → permissions → exposure analysis → metadata.
/// Depends only on repositories and services.
/// </summary>
public class ScanExecutionService : IScanExecutionService
{
    private readonly IJobService _jobService;
    private readonly IGraphBrowsingService _browsingService;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IAnalysisRepository _analysisRepo;
    private readonly ISiteRepository _siteRepo;
    private readonly AnalysisService _analysisService;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Gates parallel delta enumeration together with the parallelDelta setting.
    /// </summary>
    private readonly FenneRia.Services.Services.Licensing.ILicenseService _license;
    /// <summary>
    /// Resolves the permission, exposure and Graph write services only when their stage actually
    /// runs.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ScanExecutionService> _logger;

    public ScanExecutionService(
        IJobService jobService,
        IGraphBrowsingService browsingService,
        IDriveIndexRepository driveIndex,
        IAnalysisRepository analysisRepo,
        ISiteRepository siteRepo,
        AnalysisService analysisService,
        ISettingsService settings,
        FenneRia.Services.Services.Licensing.ILicenseService license,
        IServiceProvider serviceProvider,
        ILogger<ScanExecutionService> logger)
    {
        _jobService = jobService;
        _browsingService = browsingService;
        _driveIndex = driveIndex;
        _analysisRepo = analysisRepo;
        _siteRepo = siteRepo;
        _analysisService = analysisService;
        _settings = settings;
        _license = license;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Scan pipeline:
    /// 1. Index (delta fetch → file processing → UPSERT via SaveIndexBatch)
    /// 2. Post-scan analysis (RunPostScanAnalysis)
    /// 3. Permissions (if included)
    /// 4. Exposure analysis (if permissions included)
    /// 5. Metadata (if included)
    /// </summary>
    public async Task ExecuteScanAsync(string jobId, string driveId, ScanRequest? request,
        string? scopePath, CancellationToken ct)
    {
        // Checked before any work, so a job cancelled while queued never touches the index or
        // reports progress.
        ct.ThrowIfCancellationRequested();

        // Falls back to "root" when there is no request or no folder id.
        string folderId = request?.FolderId ?? "root";

        // Quick scan: just metadata, no file enumeration
        bool isQuickScan = request?.ScanDepth == ScanDepth.MetadataOnly;
        // Returns early, so none of the settings-driven stages below run for a MetadataOnly scan.
        if (isQuickScan)
        {
            // Marked before the fetch, so the job carries the metadata flag even if the metadata
            // call throws.
            _jobService.MarkMetadataScan(jobId);
            await ExecuteQuickScanAsync(jobId, driveId, request, ct);
            return;
        }

        // Full scan: clear stale cache for Everything scans so we truly re-enumerate
        bool isEverything = request?.ScanDepth == ScanDepth.Everything;
        if (isEverything)
        {
            // Runs before enumeration, so both the enumeration and its preserved-count report see
            // the drive after invalidation.
            _driveIndex.InvalidateDrive(driveId);
            _jobService.ReportProgress(jobId, 0, "Full scan: clearing cached data...");
        }

        // Segment 1: Index — delta fetch backfills estimate and enumerates
        await RunIndexEnumeration(jobId, driveId, folderId, scopePath,
            request?.SiteName, request?.LibraryName, ct);

        // Read from the index after enumeration rather than taken from the callback; this single
        // value is reused for every later progress report in this method, including "Scan
        // complete".
        int indexed = _driveIndex.GetIndexedItemCount(driveId);
        _jobService.ReportProgress(jobId, indexed, "Running analysis...");

        // Update site_libraries table so dashboards show the right library name
        if (!string.IsNullOrEmpty(request?.SiteId))
            _siteRepo.UpsertLibrary(driveId, request.SiteId,
                request.ListId ?? "", request.LibraryName ?? "");

        // Post-scan analysis (summary, role concentration, gap metrics)
        try { _analysisService.RunPostScanAnalysis(driveId, scopePath, jobId); }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and swallowed here, so the optional
            // stages still run over the indexed data.
            _logger.LogWarning(ex, "Post-scan analysis failed for library {Library} — index data is intact",
                request?.LibraryName ?? "(unmapped library)");
        }

        // Segment 2: Permission acquisition (opt-in, runs before exposure analysis)
        if (_settings.GetBool("includePermissions", false) && !string.IsNullOrEmpty(request?.SiteId))
        {
            try
            {
                // A missing or empty site URL skips acquisition without logging anything.
                var siteUrl = _siteRepo.GetSiteUrl(request.SiteId);
                if (!string.IsNullOrEmpty(siteUrl))
                {
                    var acqContext = new FenneRia.Services.Services.Accessibility.PermissionAcquisitionContext
                    {
                        DriveId = driveId,
                        SiteId = request.SiteId,
                        ListId = request!.ListId,
                        SiteWebUrl = siteUrl,
                        ScanJobId = jobId,
                        ScannedAt = DateTimeOffset.UtcNow
                    };
                    // Resolved per scan and only when permissions are enabled and a site id is
                    // present.
                    var acquisitionSvc = _serviceProvider.GetRequiredService<FenneRia.Services.Services.Accessibility.IPermissionAcquisitionService>();
                    // Awaited to completion before exposure analysis, which works over the
                    // permissions acquired here.
                    await acquisitionSvc.AcquireForDriveAsync(acqContext, ct);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Permission acquisition failed for library {Library} — scan continues",
                    request?.LibraryName ?? "(unmapped library)");
            }
        }

        // Exposure analysis over the acquired permissions
        if (_settings.GetBool("includePermissions", false))
        {
            // Exposure analysis runs whenever permissions are enabled and a site id exists, even
            // if acquisition was skipped for lack of a URL or failed above.
            if (!string.IsNullOrEmpty(request?.SiteId))
            {
                try
                {
                    var exposureSvc = _serviceProvider.GetRequiredService<FenneRia.Services.Services.Protect.IExposureAnalysisService>();
                    // Called synchronously with its own UtcNow, which is separate from the
                    // acquisition context's ScannedAt.
                    exposureSvc.AnalyzeDrive(driveId, request.SiteId, jobId, DateTime.UtcNow);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Exposure analysis failed for library {Library} — scan continues",
                        request?.LibraryName ?? "(unmapped library)");
                }
            }
        }

        // Segment 3: Metadata (opt-in)
        var siteId = request?.SiteId;
        var listId = request?.ListId;
        // Unlike the permission stage, metadata needs both a site id and a list id.
        if (_settings.GetBool("includeMetadata", false) && !string.IsNullOrEmpty(siteId) && !string.IsNullOrEmpty(listId))
        {
            try
            {
                var graphWrite = _serviceProvider.GetRequiredService<IGraphWriteService>();

                // Fetch column definitions and save to DB
                _jobService.ReportProgress(jobId, indexed, "Fetching metadata columns...");
                // All column definitions, built-in ones included, are saved before filtering.
                var columns = await graphWrite.GetListColumnsAsync(siteId, listId, ct);
                _driveIndex.SaveListColumns(driveId, columns);

                // Names are compared with the default case-sensitive string comparer. For example,
                // Title (built-in) plus Project and Owner (custom) gives {Project, Owner}.
                var customCols = columns.Where(c => c.IsCustom).Select(c => c.ColumnName).ToHashSet();
                // With zero custom columns the field fetch is skipped, but the column definitions
                // are still saved.
                if (customCols.Count > 0)
                {
                    // Fetch field values for custom columns only (not built-in system columns)
                    _jobService.ReportProgress(jobId, indexed,
                        $"Fetching field values for {customCols.Count} custom columns...");
                    // The callback reports fetch counts under the same job, temporarily replacing
                    // the indexed figure in progress.
                    var fieldData = await graphWrite.GetListItemFieldsBatchAsync(
                        siteId, listId, ct,
                        onProgress: (count, msg) => _jobService.ReportProgress(
                            jobId, count, msg));

                    // Filter to custom columns only
                    var filtered = new Dictionary<string, Dictionary<string, string>>();
                    foreach (var (itemId, allFields) in fieldData)
                    {
                        // Keeps only custom-column keys; an item with {Title: "A", Project: "X"}
                        // becomes {Project: "X"}.
                        var customFields = allFields
                            .Where(kv => customCols.Contains(kv.Key))
                            .ToDictionary(kv => kv.Key, kv => kv.Value);
                        // Items with no custom values are left out of the saved map entirely.
                        if (customFields.Count > 0)
                            filtered[itemId] = customFields;
                    }

                    _driveIndex.SaveItemFieldValues(driveId, filtered);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Metadata field fetch failed for library {Library} — scan continues",
                    request?.LibraryName ?? "(unmapped library)");
            }
        }

        // Reports the indexed count, not the field-fetch count.
        _jobService.ReportProgress(jobId, indexed, "Scan complete");
    }

    /// <summary>
    /// Quick scan: fetch drive metadata only, skip file enumeration and analysis.
    /// </summary>
    private async Task ExecuteQuickScanAsync(string jobId, string driveId, ScanRequest? request, CancellationToken ct)
    {
        _jobService.ReportProgress(jobId, 0, "Quick scan: fetching drive metadata...");

        // The quick path only fetches drive-level metadata and never enumerates items.
        var metadata = await _browsingService.GetDriveMetadataAsync(driveId, ct);
        // Stays 0 on this path and is passed both to the metadata upsert and to the final progress
        // report.
        int estimated = 0;

        // Update site_libraries table so UI picks up estimated/quota data
        if (!string.IsNullOrEmpty(request?.SiteId))
            _siteRepo.UpsertLibrary(driveId, request.SiteId,
                request.ListId ?? "", request.LibraryName ?? "");

        _analysisRepo.UpsertDriveMetadata(driveId, jobId, metadata, estimated);

        _jobService.ReportProgress(jobId, estimated, "Quick scan complete");
    }

    /// <summary>
    /// Site Report: reuse the cached index when it still covers the drive, otherwise enumerate,
    /// then run post-scan analysis.
    /// </summary>
    public async Task ExecuteSiteReportAsync(string jobId, SiteReportRequest request, string? scopePath, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Used only when enumeration runs; the cache check below always looks at "root".
        var folderId = request.FolderId ?? "root";

        var ttl = _settings.DefaultTtlMinutes;
        DriveAnalysisResult result;

        // Shared logic: use existing cache or do fresh enumeration
        var driveId = request.DriveId;
        // Coverage is tested for the drive root regardless of the requested folder, so a fresh
        // root index serves any folder request.
        bool cacheExpired = !_driveIndex.IsScopeCovered(driveId, "root", null, ttl);
        if (!cacheExpired)
        {
            int cached = _driveIndex.GetIndexedItemCount(driveId);
            _jobService.ReportProgress(jobId, cached, $"Using cached index ({cached:N0} items)");
        }
        else
        {
            await RunIndexEnumeration(jobId, driveId, folderId, scopePath, request.SiteName, request.LibraryName, ct);
        }

        // Read after either branch, so it reflects either the cached index or the fresh
        // enumeration.
        int indexed = _driveIndex.GetIndexedItemCount(driveId);
        _jobService.ReportProgress(jobId, indexed, "Running analysis...");

        // Update site_libraries table so dashboards read the right library name
        if (!string.IsNullOrEmpty(request.SiteId))
            _siteRepo.UpsertLibrary(driveId, request.SiteId,
                request.ListId ?? "", request.LibraryName ?? "");

        // Not wrapped, unlike the scan path, so an analysis failure fails the site report; the
        // final figure is the result's file count plus folder count.
        result = _analysisService.RunPostScanAnalysis(request.DriveId, scopePath, jobId);

        // Report site report completion
        _jobService.ReportProgress(jobId, result.FileCount + result.FolderCount, "Report complete");
    }

    /// <summary>
    /// Run the delta query enumeration phase for a scan job.
    /// </summary>
    public async Task RunIndexEnumeration(string jobId, string driveId, string folderId,
        string? scopePath, string? siteName, string? libraryName,
        CancellationToken ct)
    {
        var siteLabel = siteName ?? "site";
        // Siteless and libraryless calls read "Indexing site…"; "Finance" and "Docs" give
        // "Indexing Finance / Docs…".
        var libLabel = libraryName != null ? " / " + libraryName : "";

        // May be null; null flows through unchanged as both the reported total and the item count
        // hint.
        var estimatedTotal = _analysisRepo.GetEstimatedItemCount(driveId);

        // Report previous progress if re-indexing.
        var preserved = _driveIndex.GetIndexedItemCount(driveId);
        // Starts a re-index at the count already in the index rather than at zero.
        _jobService.ReportProgress(jobId, preserved,
            "Indexing " + siteLabel + libLabel + "…", estimatedTotal);

        // MinValue makes the first callback always pass the throttle.
        var lastProgressSent = DateTime.MinValue;
        var progressInterval = TimeSpan.FromMilliseconds(500);
        // Page size defaults to 500. Parallel mode needs both the setting and the license feature.
        // The hint is the estimate at call time, before any extension made in the callback.
        await _browsingService.EnumerateDeltaAsync(driveId,
            onProgress: (count, folderPath) =>
            {
                var now = DateTime.UtcNow;
                // Callbacks within 500 ms of the last sent report are dropped; callbacks at 0, 200
                // and 600 ms send at 0 and 600. Because the last count can be dropped, callers
                // read the final count from the index.
                if (now - lastProgressSent < progressInterval) return;
                // When the count reaches the estimate, the estimate is raised to 1% above the
                // count plus one, so 1000 becomes 1011. The long cast and Min keep it within int
                // range.
                lastProgressSent = now;
                // Auto-extend estimate incrementally when actual > estimate
                if (estimatedTotal.HasValue && count >= estimatedTotal.Value)
                    estimatedTotal = (int)Math.Min(int.MaxValue, (long)(count * 1.01) + 1);
                _jobService.ReportProgress(jobId, count, "Indexing " + siteLabel + libLabel + "…", estimatedTotal);
            },
            ct: ct,
            cache: _driveIndex,
            deltaPageSize: _settings.GetInt("deltaPageSize", 500),
            parallel: _settings.GetBool("parallelDelta", false) && _license.IsFeatureAllowed("parallel-site-index"),
            itemCountHint: estimatedTotal);
    }
}
