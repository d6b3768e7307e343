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
}
