using FenneRia.Models;
using FenneRia.Persistence.Data;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Browse-path operation behind the drive tree and grid. Lives in the operations layer so the app can
/// resolve Graph/cache browsing through IFileBrowsingService/IGraphBrowsingService instead of reaching
/// into core directly. Cache-first: a warm child cache never pays the Graph path resolution.
/// </summary>
public class FileBrowsingService : IFileBrowsingService
{
    /// <summary>
    /// A present scope row younger than this is trusted from cache; older is proof-checked against
    /// Graph (NeedsRefresh). Independent of scope existence — staleness no longer implies empty.
    /// </summary>
    private const int DefaultScopeTtlMinutes = 5;

    private readonly IDriveIndexRepository _driveIndex;
    private readonly IAnalysisRepository _analysis;
    private readonly IGraphBrowsingService _graph;
    private readonly ILogger<FileBrowsingService> _logger;

    public FileBrowsingService(
        IDriveIndexRepository driveIndex,
        IAnalysisRepository analysis,
        IGraphBrowsingService graph,
        ILogger<FileBrowsingService> logger)
    {
        _driveIndex = driveIndex;
        _analysis = analysis;
        _graph = graph;
        _logger = logger;
    }

    /// <summary>
    /// Resolution order: the path is resolved to an id, then the cache is tried, then Graph, and
    /// only then is the cache written. A path resolution failure is only logged, so itemId stays
    /// null and the Graph path-based browse is used.
    /// </summary>
    public async Task<BrowseResult> BrowseAsync(string driveId, string? path = null, string? itemId = null, int maxItems = 0, bool forceRefresh = false, CancellationToken ct = default)
    {
        var result = new BrowseResult();
        var fromCache = false;
        var needsRefresh = false;

        // Step 1: Resolve path → itemId if needed
        if (string.IsNullOrEmpty(itemId) && !string.IsNullOrEmpty(path))
        {
            try
            {
                itemId = _analysis.ResolveFolderIdByPath(driveId, path);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "ResolveFolderIdByPath failed for {Path}", path);
            }
        }

        var unresolvedPath = string.IsNullOrEmpty(itemId) && !string.IsNullOrEmpty(path);

        // Step 2: Cache-first lookup. A present scope row is served from cache even when its
        // observed_at is stale — staleness marks the scope for proof-check, it no longer implies
        // empty. Absence (null) or an unresolved path are the only bypasses to the network;
        // scope-present-with-zero-children is a trustworthy hit, never a miss.
        if (!forceRefresh && !unresolvedPath)
        {
            var cached = _driveIndex.QueryChildrenOfFolder(driveId, itemId);
            if (cached != null)
            {
                result.Items = cached;
                fromCache = true;

                // A scope not fresh-covered within the TTL is still served, but flagged so the
                // caller proof-checks it against Graph.
                var scopeFolderId = itemId ?? DownloadWorkListEnumerator.RootScopeId;
                var coveredFresh = _driveIndex.IsScopeCovered(driveId, scopeFolderId, path, DefaultScopeTtlMinutes);
                needsRefresh = !coveredFresh;
            }
        }

        // Step 3: Cache miss or forced — fetch from Graph
        if (!fromCache)
        {
            try
            {
                if (string.IsNullOrEmpty(itemId))
                {
                    result = await _graph.BrowseAsync(driveId, path, maxItems, ct);
                }
                else
                {
                    result = await _graph.BrowseByItemIdAsync(driveId, itemId, maxItems, ct);
                }
            }
            catch (Exception gex)
            {
                _logger.LogWarning(gex, "Graph API browse failed for drive {DriveId} path {Path}, falling back to cache", driveId, path);
                var cachedItems = unresolvedPath ? null : _driveIndex.QueryChildrenOfFolder(driveId, itemId);
                // A bare throw rethrows the original Graph exception with its stack trace intact.
                if (cachedItems == null) throw; // cache unreadable and Graph failed → propagate rather than report a false-empty success
                result = new BrowseResult { Items = cachedItems };
                fromCache = true;
            }
        }

        // Step 4: Write Graph results to cache.
        // Only insert real Graph content — NOT cache hits, NOT cache fallbacks.
        if (!fromCache)
        {
            // IsCompleteListing (the enumeration executed and a well-formed response was parsed)
            // is the load-bearing signal; Items.Count > 0 alone would skip the legitimate wipe of
            // a folder the user emptied elsewhere (the complete listing was empty — it must still
            // reconcile, or the cache keeps serving the gone items).
            if (result.IsCompleteListing || result.Items.Count > 0)
            {
                try
                {
                    // Strip "root:" prefix from parentPath before caching (Graph API returns "root:/path")
                    var cleanItems = result.Items.Select(i =>
                    {
                        if (!string.IsNullOrEmpty(i.ParentPath))
                        {
                            var idx = i.ParentPath.IndexOf("root:");
                            // Everything up to and including "root:" is dropped, along with
                            // leading slashes. For example, "/drive/root:/A/B" becomes "A/B", and
                            // "/drive/root:" becomes empty. The items are changed in place, so the
                            // returned result sees the cleaned paths as well.
                            if (idx >= 0) i.ParentPath = i.ParentPath.Substring(idx + 5).TrimStart('/');
                        }
                        return i;
                    }).ToList();
                    if (result.IsCompleteListing && !unresolvedPath)
                    {
                        // Complete listing: reconcile the cached children of this folder.
                        _driveIndex.ReconcileFolderChildren(driveId, itemId, cleanItems);
                    }
                    else
                    {
                        // Truncated listing or unresolved folder: merge only — absence from a truncated listing proves
                        // nothing, so nothing is pruned.
                        _driveIndex.InsertItems(driveId, cleanItems);
                    }
                }
                catch (Exception iex)
                {
                    // A cache write failure never fails the browse. The caller still gets the
                    // Graph result, with FromCache set to false.
                    _logger.LogWarning(iex, "Failed to insert browse items into cache — browse continues from Graph");
                }
            }
        }

        result.FromCache = fromCache;
        result.NeedsRefresh = needsRefresh;
        return result;
    }
}
