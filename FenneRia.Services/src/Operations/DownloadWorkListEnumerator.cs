using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Builds the work list for a <see cref="DownloadRequest"/> from local drive-index data
/// when the scope folder is fresh-covered. Pure SQLITE query — no Graph round-trips.
/// When the scope is absent, stale, or the index is being built, falls through to a live
/// Graph walk so the caller gets a valid result rather than an error.
/// </summary>
public sealed class DownloadWorkListEnumerator
{
    // Sentinel folder ids accepted from the renderer when downloading from the drive root.
    // The browse tree's root node id is "root"; the CLI/other callers use the actual Graph item id.
    internal const string RootScopeId = "root";

    // Hard ceiling — a download with more files than this is almost certainly a misconfigured
    // scope (e.g. the entire site when only one folder was intended).
    internal const int MaxDownloadFiles = 50_000;

    // TTL for "scope is queryable from SQLITE".
    public const int CoverageTtlMinutes = 60;

    private readonly IDriveIndexRepository _index;
    private readonly IGraphBrowsingService _graph;
    private readonly IJobService _jobs;
    private readonly IPerformanceOptionsProvider _perf;
    private readonly ILogger<DownloadWorkListEnumerator> _logger;

    public DownloadWorkListEnumerator(
        IDriveIndexRepository index,
        IGraphBrowsingService graph,
        IJobService jobs,
        IPerformanceOptionsProvider perf,
        ILogger<DownloadWorkListEnumerator> logger)
    {
        _index = index;
        _graph = graph;
        _jobs = jobs;
        _perf = perf;
        _logger = logger;
    }

    /// <summary>
    /// Order matters here: check the index first, then do a bounded delta refresh, then fall back
    /// to a live walk. Every path returns a list and never null. Cancellation is checked up front,
    /// before any index or Graph work.
    /// </summary>
    public async Task<IReadOnlyList<DownloadWorkItem>> EnumerateAsync(
        string jobId,
        string driveId,
        TransferTarget target,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var (scopeFolderId, scopePath, isRoot) = ResolveScope(driveId, target);

        // If the folder is not in the drive index (no resolved path), the local index cannot
        // be used at all — fall through to a live walk rather than returning 0 items.
        if (scopePath == null && !isRoot)
        {
            _logger.LogDebug(
                "DownloadWorkListEnumerator: folder {FolderId} not in drive index for drive {DriveId}; using live walk",
                target.ItemId, driveId);
            return await LiveWalkAsync(jobId, driveId, target, ct);
        }

        // Tier 1: try the SQLITE index when the scope is fresh-covered.
        var items = TryIndex(driveId, target, scopeFolderId, scopePath, isRoot, ct);
        if (items != null) return items;

        // Tier 3a: scope is not indexed (stale, absent, or drive never scanned). Download is
        // the ONE browse action that must be exhaustive: if the drive can be delta-refreshed,
        // refresh it under a budget and re-query; if a refresh can't complete (cancel, budget
        // blown, 410 full-resync), fall through to the bounded LiveWalk. No delta token means
        // "refresh unavailable" — escalate to LiveWalk, never return empty.
        if (_index.GetDeltaToken(driveId) != null)
        {
            items = await TryDeltaRefreshAsync(jobId, driveId, target, scopeFolderId, scopePath, isRoot, ct);
            if (items != null) return items;
        }
        else
        {
            _logger.LogDebug(
                "DownloadWorkListEnumerator: no delta token for drive {DriveId}; escalating to live walk",
                driveId);
        }

        // Tier 3b: Live Graph walk.
        return await LiveWalkAsync(jobId, driveId, target, ct);
    }

    /// <summary>
    /// Resolve the requested scope to the (scopeFolderId, scopePath, isRoot) triple used by
    /// <see cref="IDriveIndexRepository.QueryItems"/>, <see cref="IDriveIndexRepository.IsScopeCovered"/>,
    /// and <see cref="IGraphBrowsingService.EnumerateDeltaAsync"/>.
    ///
    /// <c>target.ItemId</c> is either the sentinel "root" (the browse tree's root node)
    /// or a real folder item id. For "root" or the actual drive-root item id, the scope is the
    /// entire drive.
    /// </summary>
    private (string? scopeFolderId, string? scopePath, bool isRoot) ResolveScope(
        string driveId,
        TransferTarget target)
    {
        // The folder path is resolved even for the root scope, but it is discarded in that case.
        // The root is recognized either by the sentinel or by the drive-root item id the index
        // knows.
        var scopePath = _index.ResolveFolderPath(driveId, target.ItemId);
        var indexRootFolderId = _index.GetRootFolderId(driveId);
        var isRoot = target.ItemId == RootScopeId || target.ItemId == indexRootFolderId;

        // For the root scope, scopeFolderId is the "root" sentinel and scopePath is null.
        // For a real folder, scopeFolderId is the same id the renderer sees as target.ItemId.
        return isRoot
            ? (scopeFolderId: RootScopeId, scopePath: null, isRoot: true)
            : (scopeFolderId: target.ItemId, scopePath, isRoot: false);
    }

    /// <summary>
    /// Try to satisfy the request entirely from the local index (fresh within TTL). Returns null
    /// if the scope is absent or stale (caller should escalate).
    /// </summary>
    private IReadOnlyList<DownloadWorkItem>? TryIndex(
        string driveId,
        TransferTarget target,
        string? scopeFolderId,
        string? scopePath,
        bool isRoot,
        CancellationToken ct)
    {
        // Verify the scope is covered (and fresh within TTL) before using the index.
        // Absent/stale scope → null (caller escalates).
        if (!_index.IsScopeCovered(driveId, scopeFolderId!, scopePath, CoverageTtlMinutes))
        {
            _logger.LogDebug(
                "DownloadWorkListEnumerator: scope {ScopeFolderId} not covered (stale/absent) for drive {DriveId}; checking delta",
                scopeFolderId, driveId);
            return null;
        }

        return QueryIndexItems(driveId, target, scopePath, isRoot, ct);
    }

    /// <summary>
    /// The scope was not fresh-covered (stale, absent, or shallow-only). Download is the one
    /// browse action that must be exhaustive: the repair runs a delta pass over the whole drive
    /// under a time budget, then re-queries the index.
    /// Returns null when the refresh can't yield a usable result (cancelled, budget blown,
    /// or 410 full-resync) — the caller escalates to LiveWalk.
    /// </summary>
    private async Task<IReadOnlyList<DownloadWorkItem>?> TryDeltaRefreshAsync(
        string jobId,
        string driveId,
        TransferTarget target,
        string? scopeFolderId,
        string? scopePath,
        bool isRoot,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "DownloadWorkListEnumerator: drive {DriveId} scope {ScopeFolderId} is stale; running bounded delta refresh",
            driveId, scopeFolderId);

        var budgetSeconds = _perf.Current.DeltaEnumerationBudgetSeconds;
        // The budget source is linked to the caller's token. That way a user cancel and an
        // exhausted budget can be told apart in the catch filters below.
        using var deltaCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deltaCts.CancelAfter(TimeSpan.FromSeconds(budgetSeconds));

        try
        {
            await _graph.EnumerateDeltaAsync(driveId, onProgress: null, ct: deltaCts.Token, cache: _index);
        }
        catch (OperationCanceledException) when (deltaCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // Internal delta budget exceeded — fall through to live walk.
            _logger.LogWarning(
                "DownloadWorkListEnumerator: delta refresh budget ({Budget}s) exceeded for drive {DriveId}; falling through to live walk",
                budgetSeconds, driveId);
            return null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any unexpected delta error falls through to live walk rather than failing the download.
            _logger.LogWarning(
                "DownloadWorkListEnumerator: delta refresh failed for drive {DriveId}; falling through to live walk. {Error}",
                driveId, GraphExceptionSanitizer.Summarize(ex));
            return null;
        }

        // Re-query from the now-refreshed index. Verify the delta token is present before
        // trusting the re-query results.
        if (_index.GetDeltaToken(driveId) == null)
        {
            // No delta token after refresh means EnumerateDeltaAsync handled a 410 (FullResync)
            // internally by deleting the old token mid-run. The re-queried index may be partial.
            // Fall through to live walk to guarantee a complete download list.
            _logger.LogWarning(
                "DownloadWorkListEnumerator: delta token absent after refresh for drive {DriveId} " +
                "(410 full-walk detected); falling through to live walk",
                driveId);
            return null;
        }

        _logger.LogInformation(
            "DownloadWorkListEnumerator: delta refresh complete for drive {DriveId}; reading from refreshed index",
            driveId);

        return QueryIndexItems(driveId, target, scopePath, isRoot, ct);
    }

    /// <summary>
    /// Walk the target live through Graph, collecting file items (folders are skipped) up to
    /// <see cref="MaxDownloadFiles"/> and reporting progress every 100 files found.
    /// </summary>
    private async Task<IReadOnlyList<DownloadWorkItem>> LiveWalkAsync(
        string jobId,
        string driveId,
        TransferTarget target,
        CancellationToken ct)
    {
        _logger.LogInformation(
            "DownloadWorkListEnumerator: live walk for drive {DriveId} target {TargetId}",
            driveId, target.ItemId);

        var items = new List<DownloadWorkItem>();
        var workLock = new object();
        var found = 0;
        // The callback may run concurrently, which is why the list is locked and the counter is
        // incremented with Interlocked. Paths here are built from child.ParentPath and are not
        // rebased, unlike the index tier.
        await _graph.EnumerateRecursiveAsync(driveId, target.ItemId, "",
            onProgress: null,
            ct: ct,
            onItem: child =>
            {
                // Filter applied in the callback: the walk also reports folders.
                if (child.IsFolder) return;

                var itemPath = string.IsNullOrEmpty(child.ParentPath)
                    ? child.Name
                    : $"{child.ParentPath}/{child.Name}";
                lock (workLock)
                {
                    // Once the cap is reached, further files are counted but not added. The walk
                    // itself still runs to completion. The progress count can therefore exceed the
                    // list length.
                    if (items.Count < MaxDownloadFiles)
                        items.Add(new DownloadWorkItem(child.Id, itemPath, child.Name));
                }

                var n = Interlocked.Increment(ref found);
                // With this check, progress is reported at 100, 200 and so on. A walk with fewer
                // than 100 files reports nothing.
                if (n % 100 == 0)
                    _jobs.ReportTransientProgress(jobId, n, $"Enumerating… {n:N0} files found");
            });

        _logger.LogDebug(
            "DownloadWorkListEnumerator: live walk complete for drive {DriveId} target {TargetId}; {Count} files",
            driveId, target.ItemId, items.Count);

        return items;
    }

    /// <summary>
    /// Query the local drive index for the work list and exclude folders (directories are not
    /// downloadable). Path rebasing strips the target-relative prefix so the download mirrors
    /// the target folder structure at <c>driveLocalRoot/{itemRelativePath}</c>.
    /// </summary>
    private IReadOnlyList<DownloadWorkItem> QueryIndexItems(
        string driveId,
        TransferTarget target,
        string? scopePath,
        bool isRoot,
        CancellationToken ct)
    {
        // For the root scope: rebase to null so paths stay as stored (drive-root-relative).
        // For non-root scopes: rebase to scopePath so the download mirrors the target folder.
        var rebaseTarget = isRoot ? null : scopePath;

        var items = new List<DownloadWorkItem>();

        foreach (var it in _index.QueryItems(driveId, scopePath))
        {
            ct.ThrowIfCancellationRequested();

            if (it.IsFolder)
                continue; // directories are not downloadable; only file items belong in the work list

            var itemPath = string.IsNullOrEmpty(it.ParentPath)
                ? it.Name
                : $"{it.ParentPath}/{it.Name}";
            var rebasedPath = DownloadPathRebase.RebaseToTarget(itemPath, rebaseTarget);
            items.Add(new DownloadWorkItem(it.Id, rebasedPath, it.Name));

            // The loop stops at exactly MaxDownloadFiles items, so a larger scope is silently
            // truncated to the first 50,000 files in query order.
            if (items.Count >= MaxDownloadFiles)
                break;
        }

        return items;
    }
}
