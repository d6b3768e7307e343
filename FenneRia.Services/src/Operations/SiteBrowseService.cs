using Microsoft.Extensions.Logging;
using FenneRia.Integration.Graph;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Service for site and library browse operations.
/// Handles site enumeration, library resolution, and progressive cache+API browsing.
/// </summary>
public sealed class SiteBrowseService : ISiteBrowseService
{
    private readonly IRecycleBinService _recycleBinService;
    private readonly IGraphBrowsingService _browsingService;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IJobService _jobService;
    private readonly ISettingsService _settings;
    private readonly AuthService _authService;
    private readonly ISiteScanService _siteScan;
    private readonly ISitesService _sites;
    private readonly ISiteRepository _siteRepo;
    private readonly ILogger<SiteBrowseService> _logger;

    public SiteBrowseService(
        IRecycleBinService recycleBinService,
        IGraphBrowsingService browsingService,
        IDriveIndexRepository driveIndex,
        IJobService jobService,
        ISettingsService settings,
        AuthService authService,
        ISiteScanService siteScan,
        ISitesService sites,
        ISiteRepository siteRepo,
        ILogger<SiteBrowseService> logger)
    {
        _recycleBinService = recycleBinService;
        _browsingService = browsingService;
        _driveIndex = driveIndex;
        _jobService = jobService;
        _settings = settings;
        _authService = authService;
        _siteScan = siteScan;
        _sites = sites;
        _siteRepo = siteRepo;
        _logger = logger;
    }

    /// <summary>
    /// Returns the list as object because the two auth modes yield different site types; both are
    /// upserted under the current user's email before returning.
    /// </summary>
    public async Task<object> GetSitesAsync(CancellationToken ct)
    {
        if (_authService.CurrentMode == AuthMode.Interactive)
        {
            _logger.LogInformation("Interactive mode: using search-based site discovery");
            var userSites = await _browsingService.GetSitesForCurrentUserAsync(ct);
            _siteRepo.UpsertSites(userSites.Select(s => (s.SiteId, s.SiteName, s.SiteUrl)).ToList(), _authService.UserEmail);
            return userSites;
        }

        var siteInfos = await _recycleBinService.GetAllSitesAsync(ct);
        _siteRepo.UpsertSites(siteInfos.Select(s => (s.SiteId, s.SiteName, s.SiteUrl)).ToList(), _authService.UserEmail);
        return siteInfos;
    }

    /// <summary>
    /// Returns null when the list cannot be mapped to a drive. Cached children are served first
    /// unless forceRefresh is set; Graph results are written back to the cache.
    /// </summary>
    public async Task<BrowseResponse?> BrowseItemsAsync(
        string siteId,
        string? listId,
        string? path,
        string? itemId,
        int maxItems,
        string? siteName,
        string? libraryName,
        bool forceRefresh,
        CancellationToken ct)
    {
        // Resolve siteId + listId → driveId (cached so future calls skip Graph)
        var driveId = await _browsingService.GetDriveIdForListAsync(siteId, listId!, ct);
        // listId is passed with a null-forgiving operator, so a null listId reaches the lookup
        // unchanged.
        if (driveId is null) return null;

        // Resolve and persist scope metadata (siteName, siteUrl, libraryName)
        _sites.EnsureLibrary(driveId, siteId, listId!, libraryName ?? listId);

        // Check cache first (unless forceRefresh is set)
        bool fromCache = false;
        // Only set on a cache hit; Graph-served and fallback results always report false.
        bool needsRefresh = false;
        BrowseResult result;

        if (!forceRefresh)
        {
            var cached = _driveIndex.QueryChildrenOfFolder(driveId, itemId);
            if (cached != null)
            {
                result = new BrowseResult { Items = cached };
                fromCache = true;

                // Staleness gate (R4): if a CompleteListing recorded this folder within the
                // 5-day TTL, return it as-is. Otherwise mark stale and let the Browse→Graph
                // path below refresh it.
                var folderKey = itemId ?? "root";
                // With no itemId the folder key is "root", and the path is used to match the
                // scope.
                bool covered = _driveIndex.IsScopeCovered(driveId, folderKey, path, ttlMinutes: 5 * 24 * 60);
                needsRefresh = !covered;
            }
            else
            {
                try
                {
                    // Always use byItemId if we have one — faster, direct, doesn't
                    // depend on cached ParentPath prefixes.
                    if (!string.IsNullOrEmpty(itemId))
                    {
                        result = await _browsingService.BrowseByItemIdAsync(driveId, itemId, maxItems, ct);
                    }
                    else
                    {
                        result = await _browsingService.BrowseAsync(driveId, path, maxItems, ct);
                    }
                }
                catch (Exception graphEx)
                {
                    // Graph API unavailable — fall back to cache
                    _logger.LogWarning(graphEx, "Graph API unavailable for browse, falling back to cache");
                    var fallbackCached = _driveIndex.QueryChildrenOfFolder(driveId, itemId);
                    // The rethrow keeps the original Graph exception and stack when neither Graph
                    // nor the cache can answer.
                    if (fallbackCached == null) throw; // No cache available either
                    result = new BrowseResult { Items = fallbackCached };
                    fromCache = true;
                }
            }
        }
        else
        {
            // A forced refresh skips the cache read but still falls back to it when Graph fails.
            try
            {
                if (!string.IsNullOrEmpty(itemId))
                {
                    result = await _browsingService.BrowseByItemIdAsync(driveId, itemId, maxItems, ct);
                }
                else
                {
                    result = await _browsingService.BrowseAsync(driveId, path, maxItems, ct);
                }
            }
            catch (Exception graphEx)
            {
                _logger.LogWarning(graphEx, "Graph API unavailable for browse, falling back to cache");
                var fallbackCached = _driveIndex.QueryChildrenOfFolder(driveId, itemId);
                if (fallbackCached == null) throw;
                result = new BrowseResult { Items = fallbackCached };
                fromCache = true;
            }
        }

        // If Graph returned a partial page, cache it — but only if we got items
        // or this was a confirmed complete listing WITH items.
        // Empty results from Graph (e.g. scope mismatch) must not poison the cache.
        if (!fromCache && (result.IsCompleteListing || result.Items.Count > 0))
        {
            try
            {
                // This changes ParentPath on the returned items in place, so the response carries
                // the trimmed relative paths too, e.g. "/drives/x/root:/A" becomes "A".
                var progressiveItems = result.Items.Select(i =>
                {
                    var rootIdx = i.ParentPath.IndexOf("root:");
                    i.ParentPath = rootIdx >= 0
                        ? i.ParentPath[(rootIdx + 5)..].TrimStart('/')
                        : i.ParentPath;
                    return i;
                }).ToList();

                // Only a complete listing may remove cached children; a partial page is
                // insert-only, so missing items are not taken as deleted.
                if (result.IsCompleteListing)
                {
                    // Reconcile: insert listed items, purge cached children no longer present
                    _driveIndex.ReconcileFolderChildren(driveId, itemId, progressiveItems);
                }
                else
                {
                    _driveIndex.InsertItems(driveId, progressiveItems);
                }
            }
            catch (Exception cacheEx)
            {
                // Cache write failures are logged and swallowed, so the browse result still goes
                // back to the caller.
                _logger.LogWarning(cacheEx, "Progressive browse cache insert failed — browse continues from Graph");
            }
        }

        await _siteScan.ScanLibraryAsync(driveId);

        var itemIds = result.Items.Select(i => i.Id).ToList();
        // Tells the caller which of the returned items are present in the local index, including
        // items just inserted above.
        var cachedIds = _driveIndex.GetCachedItemIds(driveId, itemIds);

        return new BrowseResponse
        {
            DriveId = driveId,
            Items = result.Items,
            CachedItemIds = cachedIds,
            FromCache = fromCache,
            NeedsRefresh = needsRefresh
        };
    }
}
