using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;

namespace FenneRia.State;

public sealed record WorkspaceBrowseRequest(
    Guid OwnerId,
    string RequestKind,
    string BranchId,
    string? DriveId,
    string? Path,
    string? ItemId,
    int MaxItems = 0
);

public sealed record WorkspaceBrowseOperation(Task<BrowseResult> Initial, Task<BrowseResult> Refresh);

public sealed partial class WorkspaceBrowseCoordinator
{
    private readonly IFileBrowsingService _browser;
    private readonly WorkspaceRequestCoordinator _requests;
    private readonly ILogger<WorkspaceBrowseCoordinator> _logger;

    public WorkspaceBrowseCoordinator(
        IFileBrowsingService browser,
        WorkspaceRequestCoordinator requests,
        ILogger<WorkspaceBrowseCoordinator> logger)
    {
        _browser = browser;
        _requests = requests;
        _logger = logger;
    }

    public WorkspaceBrowseOperation Start(
        WorkspaceBrowseRequest request,
        bool forceRefresh = false,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Continuations run asynchronously, so code awaiting these tasks does not run inline on
        // the thread that completes them inside RunAsync.
        var initial = new TaskCompletionSource<BrowseResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var refresh = new TaskCompletionSource<BrowseResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // RunAsync is not awaited. Start returns at once, and results and failures reach callers
        // only through the Initial and Refresh tasks.
        _ = RunAsync(request, forceRefresh, cancellationToken, initial, refresh);
        return new WorkspaceBrowseOperation(initial.Task, refresh.Task);
    }

    /// <summary>
    /// Browses under a request lease (a newer request of the same owner, kind and branch cancels
    /// this one): first the listing as the service serves it, then, when that came from a stale
    /// cache, a refresh from Graph. Refresh completes with null when nothing newer follows.
    /// </summary>
    private async Task RunAsync(
        WorkspaceBrowseRequest request,
        bool forceRefresh,
        CancellationToken cancellationToken,
        TaskCompletionSource<BrowseResult> initial,
        TaskCompletionSource<BrowseResult> refresh)
    {
        try
        {
            using var lease = _requests.Begin(request.OwnerId, request.RequestKind, request.BranchId, cancellationToken);
            var first = await _browser.BrowseAsync(
                request.DriveId!, request.Path!, request.ItemId!, request.MaxItems, forceRefresh, lease.Token);
            initial.TrySetResult(first);
            if (forceRefresh || !first.NeedsRefresh)
            {
                refresh.TrySetResult(null!);
                return;
            }
            var fresh = await _browser.BrowseAsync(
                request.DriveId!, request.Path!, request.ItemId!, request.MaxItems, forceRefresh: true, lease.Token);
            refresh.TrySetResult(fresh);
        }
        catch (OperationCanceledException ex)
        {
            initial.TrySetCanceled(ex.CancellationToken);
            refresh.TrySetResult(null!);
        }
        catch (Exception ex)
        {
            // A failed refresh keeps the listing already shown; only a failed first load fails.
            if (!initial.TrySetException(ex))
                _logger.LogWarning(ex, "Browse refresh failed for drive {DriveId}", request.DriveId);
            refresh.TrySetResult(null!);
        }
    }
}
