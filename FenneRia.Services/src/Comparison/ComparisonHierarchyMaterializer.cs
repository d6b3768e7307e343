/*
 * Builds the flat list of comparison items under one drive root. It reads from the local drive
 * index when it can, and falls back to a live recursive enumeration through the browsing service
 * only when the caller allows it. MaterializeAsync looks for an index scope covering the root. If
 * none exists, or a refresh is forced, it dispatches an index scan, waits for that job, and then
 * reads items through MaterializeIndex. Both paths apply the profile's depth and item-count
 * limits, add to one shared warning list that ends up in the snapshot, and mark the snapshot
 * partial when a limit drops items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Comparison;

public sealed class ComparisonHierarchyMaterializer : IComparisonHierarchyMaterializer
{
    private readonly IDriveIndexRepository _index;
    private readonly ISiteScanService _scans;
    private readonly IJobService _jobs;
    private readonly IGraphBrowsingService _graph;
    private readonly ILogger<ComparisonHierarchyMaterializer> _logger;

    public ComparisonHierarchyMaterializer(
        IDriveIndexRepository index,
        ISiteScanService scans,
        IJobService jobs,
        IGraphBrowsingService graph,
        ILogger<ComparisonHierarchyMaterializer> logger)
    {
        _index = index;
        _scans = scans;
        _jobs = jobs;
        _graph = graph;
        _logger = logger;
    }

    /// <summary>
    /// Cancellation always propagates. A failed index job, or any other exception from index
    /// materialization, switches to the live path only when allowLiveFallback is true. Otherwise
    /// the job failure becomes an InvalidOperationException and other exceptions are rethrown
    /// unchanged.
    /// </summary>
    public async Task<ComparisonHierarchySnapshot> MaterializeAsync(
        ComparisonRoot root,
        ComparisonProfile profile,
        bool forceIndexRefresh,
        bool allowLiveFallback,
        IProgress<ComparisonProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(profile);
        cancellationToken.ThrowIfCancellationRequested();

        var warnings = new List<string>();
        // This may be null, for example at the drive root when the root has no stored path.
        var rootPath = ResolveRootPath(root, warnings);
        var scopeFolderId = NormalizeScopeFolderId(root.ItemId);
        IndexScanDispatchReceipt? dispatch = null;
        // A null scope means no index covers this root yet, which forces a scan even when no
        // refresh was requested.
        var coveringScope = _index.GetCoveringScope(root.DriveId, scopeFolderId, rootPath);
        if (forceIndexRefresh || coveringScope is null)
        {
            dispatch = await _scans.EnsureIndexAsync(
                new IndexScanRequest(
                    root.DriveId,
                    scopeFolderId,
                    rootPath,
                    forceIndexRefresh,
                    SiteId: root.SiteId,
                    ListId: root.ListId,
                    LibraryName: root.DisplayName),
                cancellationToken).ConfigureAwait(false);
            var jobId = dispatch.JobId;
            // When the receipt carries no job id, there is nothing to wait for, and the covering
            // scope is simply looked up again.
            if (jobId is not null)
            {
                progress?.Report(new ComparisonProgress(
                    ComparisonRunStage.EnumeratingStructure,
                    0,
                    0,
                    0,
                    $"Waiting for indexed coverage of {root.DisplayName}..."));
                var terminal = await _jobs.WaitForTerminalStatusAsync(jobId, cancellationToken).ConfigureAwait(false);
                // Any terminal status other than Completed counts as failure, whether or not
                // fallback is allowed.
                if (terminal != FenneRia.Models.JobStatus.Completed)
                {
                    var message = $"Index job {jobId} ended with status {terminal}.";
                    if (!allowLiveFallback)
                    {
                        throw new InvalidOperationException(message);
                    }

                    warnings.Add($"{message} Using the explicitly enabled bulk fallback.");
                    return await MaterializeLiveAsync(root, rootPath, profile, warnings, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The path is resolved again because the finished scan may now know the folder's
                // path, which ResolveRootPath prefers over the stored one. A repeated mismatch
                // warning is not added twice, because ResolveRootPath checks the list first.
                rootPath = ResolveRootPath(root, warnings);
            }

            // This can still be null. In that case MaterializeIndex throws, and the catch below
            // decides whether to fall back.
            coveringScope = _index.GetCoveringScope(root.DriveId, scopeFolderId, rootPath);
        }

        try
        {
            var snapshot = MaterializeIndex(
                root, rootPath, profile, dispatch, coveringScope, warnings, cancellationToken);
            progress?.Report(new ComparisonProgress(
                ComparisonRunStage.EnumeratingStructure,
                snapshot.Items.Count,
                0,
                0,
                $"Loaded {root.DisplayName} from the local index: {snapshot.Items.Count:N0} items."));
            return snapshot;
        }
        catch (OperationCanceledException)
        {
            // This catch comes before the filtered one so that cancellation never triggers the
            // bulk fallback.
            throw;
        }
        catch (Exception ex) when (allowLiveFallback)
        {
            // When allowLiveFallback is false, the filter does not match and the original
            // exception leaves this method unchanged.
            _logger.LogWarning(
                ex,
                "Indexed comparison materialization failed for drive {DriveId}; using explicit bulk fallback",
                root.DriveId);
            warnings.Add("Indexed materialization failed. Using the explicitly enabled bulk fallback.");
            return await MaterializeLiveAsync(root, rootPath, profile, warnings, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Items deeper than MaxDepth are skipped, but enumeration continues past them. Reaching
    /// MaxItems stops enumeration. Both cases set the partial flag, and together they add at most
    /// one limit warning per call.
    /// </summary>
    private ComparisonHierarchySnapshot MaterializeIndex(
        ComparisonRoot root,
        string? rootPath,
        ComparisonProfile profile,
        IndexScanDispatchReceipt? dispatch,
        DriveIndexInfo? coveringScope,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var scopeFolderId = NormalizeScopeFolderId(root.ItemId);
        // Callers may pass a null scope; it is looked up here, and an uncovered root is an error.
        coveringScope ??= _index.GetCoveringScope(root.DriveId, scopeFolderId, rootPath);
        if (coveringScope is null)
        {
            throw new InvalidOperationException(
                $"No complete index covers comparison root {root.DisplayName}.");
        }

        var items = new List<ComparisonItem>();
        var partial = false;
        var limitWarningAdded = false;
        foreach (var (item, relativePath) in EnumerateIndexedItems(root, rootPath, scopeFolderId, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Depth counts path segments. With MaxDepth 2, "a/b" (depth 2) is kept and "a/b/c"
            // (depth 3) is skipped.
            if (PathDepth(relativePath) > profile.MaxDepth)
            {
                partial = true;
                if (!limitWarningAdded)
                {
                    warnings.Add($"Comparison materialization reached a configured limit for {root.DisplayName}.");
                    limitWarningAdded = true;
                }
                continue;
            }

            // The count is checked only when a further item arrives. With MaxItems 100 and exactly
            // 100 eligible items, partial stays false.
            if (items.Count >= profile.MaxItems)
            {
                partial = true;
                if (!limitWarningAdded)
                {
                    warnings.Add($"Comparison materialization reached a configured limit for {root.DisplayName}.");
                    limitWarningAdded = true;
                }
                break;
            }

            items.Add(ComparisonItem.FromDriveItem(
                root.DriveId, item, relativePath, ParentPath(relativePath)));
        }

        // Without a dispatch, the kind maps to CurrentIndex. Completeness comes from the stored
        // scope flag being 1, not from whether limits dropped items.
        var acquisition = new ComparisonAcquisitionInfo(
            MapAcquisition(dispatch?.AcquisitionKind),
            root.DriveId,
            coveringScope.ScopeFolderId,
            NullIfEmpty(coveringScope.ScopePath),
            ParseTimestamp(coveringScope.IndexedAt),
            coveringScope.IsComplete == 1,
            dispatch?.JobId);
        return new ComparisonHierarchySnapshot(items, acquisition, warnings, partial);
    }

    /// <summary>
    /// This uses one of two strategies. With a root path, or at the drive root, it queries items by
    /// path and makes each path relative by stripping the root prefix. Otherwise it walks
    /// breadth-first from scopeFolderId over descendants grouped by parent id.
    /// </summary>
    private IEnumerable<(DriveItemInfo Item, string Path)> EnumerateIndexedItems(
        ComparisonRoot root,
        string? rootPath,
        string scopeFolderId,
        CancellationToken cancellationToken)
    {
        if (rootPath is not null || scopeFolderId == "root")
        {
            foreach (var item in _index.QueryItems(root.DriveId, rootPath))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // When there is no root path, items with a blank ParentId are skipped.
                if (rootPath is null && string.IsNullOrWhiteSpace(item.ParentId))
                {
                    continue;
                }

                var absolutePath = CombinePath(item.ParentPath, item.Name);
                // For example, with rootPath "Docs", "Docs/a/b.txt" becomes "a/b.txt". Both "Docs"
                // itself and "Other/x" become empty and are dropped below. The prefix match
                // ignores case.
                var relativePath = rootPath is null
                    ? absolutePath
                    : absolutePath.StartsWith(rootPath + "/", StringComparison.OrdinalIgnoreCase)
                        ? absolutePath[(rootPath.Length + 1)..]
                        : string.Empty;
                if (relativePath.Length > 0)
                {
                    yield return (item, relativePath);
                }
            }
            yield break;
        }

        var descendants = _index.QueryDescendants(root.DriveId, scopeFolderId).ToList();
        // Looking up a parent id that has no children returns an empty sequence, so leaves need no
        // special case.
        var children = descendants.ToLookup(item => item.ParentId, StringComparer.Ordinal);
        var queue = new Queue<(DriveItemInfo Item, string Path)>();
        foreach (var child in children[scopeFolderId])
        {
            queue.Enqueue((child, child.Name));
        }

        // Each item id is yielded at most once, even if parent links would reach it again.
        var visited = new HashSet<string>(StringComparer.Ordinal);
        while (queue.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = queue.Dequeue();
            if (!visited.Add(current.Item.Id))
            {
                continue;
            }

            // Each item is yielded before its children are queued, so the output is in
            // breadth-first order. Each child's path extends its parent's path by one segment.
            yield return current;
            foreach (var child in children[current.Item.Id])
            {
                queue.Enqueue((child, current.Path + "/" + child.Name));
            }
        }
    }

    /// <summary>
    /// This enumerates live from the root item. Over-deep items are skipped without stopping. Once
    /// MaxItems is exceeded, all later items are ignored. The snapshot records no index time and is
    /// complete only when nothing was dropped.
    /// </summary>
    private async Task<ComparisonHierarchySnapshot> MaterializeLiveAsync(
        ComparisonRoot root,
        string? rootPath,
        ComparisonProfile profile,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var items = new List<ComparisonItem>();
        var partial = false;
        var itemLimitReached = false;
        await _graph.EnumerateRecursiveAsync(
            root.DriveId,
            NormalizeScopeFolderId(root.ItemId),
            relativePath: string.Empty,
            onItem: item =>
            {
                // Once the item limit is hit, the remaining callbacks are ignored. The enumeration still
                // runs to its end, because the callback cannot stop it.
                if (itemLimitReached)
                {
                    return;
                }

                var relativePath = CombinePath(item.ParentPath, item.Name);
                // Unlike the item limit, an over-deep item does not cut off later items that are
                // shallow enough.
                if (PathDepth(relativePath) > profile.MaxDepth)
                {
                    partial = true;
                    return;
                }

                if (items.Count >= profile.MaxItems)
                {
                    partial = true;
                    itemLimitReached = true;
                    return;
                }

                items.Add(ComparisonItem.FromDriveItem(
                    root.DriveId,
                    item,
                    relativePath,
                    ParentPath(relativePath)));
            },
            ct: cancellationToken).ConfigureAwait(false);
        // One warning is added after enumeration rather than one per dropped item.
        if (partial)
        {
            warnings.Add($"Bulk materialization reached a configured limit for {root.DisplayName}.");
        }

        var acquisition = new ComparisonAcquisitionInfo(
            ComparisonAcquisitionKind.ExplicitBulkFallback,
            root.DriveId,
            NormalizeScopeFolderId(root.ItemId),
            rootPath,
            IndexedAtUtc: null,
            IsComplete: !partial);
        return new ComparisonHierarchySnapshot(items, acquisition, warnings, partial);
    }

    /// <summary>
    /// For the drive root, this returns the stored path, or null. Otherwise it prefers the folder
    /// path known to the index and falls back to the stored path when the index has none. A
    /// mismatch is warned about only when the two differ ignoring case, so "Docs/Reports" against
    /// "docs/reports" adds no warning.
    /// </summary>
    private string? ResolveRootPath(ComparisonRoot root, List<string> warnings)
    {
        var stored = NormalizePath(root.Path);
        if (NormalizeScopeFolderId(root.ItemId) == "root")
        {
            return NullIfEmpty(stored);
        }

        var indexed = NormalizePath(_index.ResolveFolderPath(root.DriveId, root.ItemId));
        if (indexed.Length == 0)
        {
            return NullIfEmpty(stored);
        }

        if (stored.Length > 0 && !string.Equals(stored, indexed, StringComparison.OrdinalIgnoreCase))
        {
            var warning =
                $"The indexed path for {root.DisplayName} was '{indexed}', not the stored workspace path '{stored}'. " +
                "The authoritative indexed item path was used.";
            if (!warnings.Contains(warning, StringComparer.Ordinal))
            {
                warnings.Add(warning);
            }
        }

        return indexed;
    }

    /// <summary>
    /// A null kind, or any kind not listed, maps to CurrentIndex.
    /// </summary>
    private static ComparisonAcquisitionKind MapAcquisition(
        IndexScanAcquisitionKind? kind)
    {
        return kind switch
        {
            IndexScanAcquisitionKind.ExactScopedScan => ComparisonAcquisitionKind.ExactScopedScan,
            IndexScanAcquisitionKind.AncestorScopedScan => ComparisonAcquisitionKind.AncestorScopedScan,
            IndexScanAcquisitionKind.RootScan => ComparisonAcquisitionKind.RootScan,
            IndexScanAcquisitionKind.RootDeltaScan => ComparisonAcquisitionKind.RootDelta,
            IndexScanAcquisitionKind.ScopedRecursiveScan => ComparisonAcquisitionKind.ScopedRecursive,
            _ => ComparisonAcquisitionKind.CurrentIndex
        };
    }

    /// <summary>
    /// Blank ids become "root", the marker the rest of the class tests for the drive root.
    /// </summary>
    private static string NormalizeScopeFolderId(string? itemId)
        => string.IsNullOrWhiteSpace(itemId) ? "root" : itemId.Trim();

    /// <summary>
    /// For example, "\A\B\" becomes "A/B". Blank input becomes an empty string, never null.
    /// </summary>
    private static string NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? "" : path.Replace('\\', '/').Trim('/');

    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// For example, ("A/", "b") gives "A/b". A blank parent gives just the name.
    /// </summary>
    private static string CombinePath(string? parent, string name)
        => string.IsNullOrWhiteSpace(parent) ? name : parent.TrimEnd('/') + "/" + name;

    /// <summary>
    /// "a/b/c" gives "a/b". A path without a slash gives an empty string.
    /// </summary>
    private static string ParentPath(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator < 0 ? "" : path[..separator];
    }

    /// <summary>
    /// "a/b/c" gives 3, "a" gives 1, and a blank path gives 0.
    /// </summary>
    private static int PathDepth(string path)
        => string.IsNullOrWhiteSpace(path) ? 0 : path.Count(character => character == '/') + 1;

    /// <summary>
    /// Null or unparseable text yields null instead of throwing.
    /// </summary>
    private static DateTimeOffset? ParseTimestamp(string? value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed : null;
}
