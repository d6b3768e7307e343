/*
 * Plans and runs copies or moves of drive items into a destination folder, possibly in another
 * library. PlanAsync checks each source against the destination by name, gives it a risk level and
 * decides whether the plan may run. QueueAsync wraps a runnable plan in a job. The job moves items
 * within one library with a single call; otherwise it downloads and uploads files, recreates
 * folders recursively, and deletes each source after a move. Progress reports carry a serialized
 * checkpoint that is mutated throughout the run, so a job rebuilt by the factory can skip work
 * that is already done.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Graph-backed cross-library copy/move coordinator using existing upload/download services.
/// </summary>
public sealed class WorkspaceTransferService : IWorkspaceTransferService
{
    private readonly IGraphDriveService _drive;
    private readonly IFileBrowsingService _browser;
    private readonly ChunkedUploadService _uploads;
    private readonly IJobService _jobs;

    public WorkspaceTransferService(
        IGraphDriveService drive,
        IFileBrowsingService browser,
        ChunkedUploadService uploads,
        IJobService jobs)
    {
        _drive = drive;
        _browser = browser;
        _uploads = uploads;
        _jobs = jobs;
    }

    /// <summary>
    /// Builds the plan without changing anything at the destination. Invalid input returns a plan
    /// with no entries, CanExecute false and a message, rather than throwing; only a null request
    /// throws.
    /// </summary>
    public async Task<WorkspaceTransferPlan> PlanAsync(
        WorkspaceTransferRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Sources.Count == 0)
        {
            return new WorkspaceTransferPlan(request, [], 0, false, false,
                ["Select at least one source item."]);
        }

        if (string.IsNullOrWhiteSpace(request.Destination.DriveId))
        {
            return new WorkspaceTransferPlan(request, [], 0, false, false,
                ["The destination folder could not be resolved."]);
        }

        if (string.IsNullOrWhiteSpace(request.Destination.ParentItemId))
        {
            var rootItemId = await _drive.GetRootItemIdAsync(request.Destination.DriveId, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(rootItemId))
                return new WorkspaceTransferPlan(request, [], 0, false, false,
                    ["The destination library root could not be resolved."]);

            // The request is rewritten so that the plan, and the job serialized from it, carries
            // the resolved root id. The job dereferences ParentItemId with `!` and relies on it
            // being set here.
            request = request with { Destination = request.Destination with { ParentItemId = rootItemId } };
        }

        var warnings = new List<string>();
        var entries = new List<WorkspaceTransferPlanEntry>(request.Sources.Count);
        foreach (var source in request.Sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Issues one name lookup per top-level source in the destination parent; folder
            // contents are not inspected at plan time.
            var existing = await _drive.GetChildItemByNameAsync(
                    request.Destination.DriveId, request.Destination.ParentItemId, source.Name, cancellationToken)
                .ConfigureAwait(false);
            // Conflict means only that the existing item's type differs, file versus folder. A
            // same-type name clash sets TargetExists but not conflict.
            var conflict = existing.HasValue && existing.Value.IsFolder != source.IsFolder;
            // Used only to choose the entry message; execution recomputes same-library itself.
            var sameLibrary = request.Operation == WorkspaceTransferOperation.Move
                && string.Equals(source.DriveId, request.Destination.DriveId, StringComparison.Ordinal);
            // Order matters: a type conflict under Replace is High, any clash under Ask blocks
            // execution, then any move, or a replace of an existing item, is Medium because data is
            // removed.
            var risk = conflict && request.ConflictStrategy == WorkspaceConflictStrategy.Replace ? WorkspaceTransferRisk.High
                : existing.HasValue && request.ConflictStrategy == WorkspaceConflictStrategy.Ask ? WorkspaceTransferRisk.Blocked
                : request.Operation == WorkspaceTransferOperation.Move
                    || existing.HasValue && request.ConflictStrategy == WorkspaceConflictStrategy.Replace ? WorkspaceTransferRisk.Medium
                : WorkspaceTransferRisk.Low;
            entries.Add(new WorkspaceTransferPlanEntry(source, source.Name, existing.HasValue, conflict, risk,
                !existing.HasValue ? (sameLibrary ? "Ready to move in the same library." : "Destination name is available.")
                : request.ConflictStrategy == WorkspaceConflictStrategy.Ask ? "A destination item has the same name; choose a conflict strategy."
                : request.ConflictStrategy == WorkspaceConflictStrategy.Skip ? "The existing destination item will be retained and this source skipped."
                : request.ConflictStrategy == WorkspaceConflictStrategy.KeepBoth ? "A unique copy name will be generated."
                : conflict ? "The existing item has a different type and will be replaced."
                : "The existing destination item will be replaced or merged."));
        }

        // Any single source from another drive adds one warning for the whole plan.
        if (request.Operation == WorkspaceTransferOperation.Move
            && request.Sources.Any(source => !string.Equals(source.DriveId, request.Destination.DriveId, StringComparison.Ordinal)))
        {
            warnings.Add("Cross-library move is copy-then-delete. Sources are deleted only after their copies complete.");
        }

        // Example: a same-library move with no clashes makes every entry Medium, so the plan runs
        // only when UserConfirmedDestructiveEffects is set. Any Blocked entry stops execution
        // regardless of confirmation.
        var hasDestructive = entries.Any(entry => entry.Risk is WorkspaceTransferRisk.High or WorkspaceTransferRisk.Medium);
        var canExecute = entries.All(entry => entry.Risk != WorkspaceTransferRisk.Blocked)
            && (!hasDestructive || request.UserConfirmedDestructiveEffects);
        return new WorkspaceTransferPlan(request, entries,
            request.Sources.Where(source => !source.IsFolder).Sum(source => source.Size),
            canExecute, hasDestructive, warnings);
    }

    /// <summary>
    /// Queues exactly one job. Single throws if the job service returns anything other than one id.
    /// </summary>
    public async Task<WorkspaceTransferHandle> QueueAsync(WorkspaceTransferPlan plan, CancellationToken cancellationToken = default)
    {
        if (!plan.CanExecute)
            throw new InvalidOperationException("The transfer plan must pass validation and confirmation before execution.");

        var job = new WorkspaceTransferJob(plan, _drive, _browser, _uploads);
        var jobIds = await _jobs.QueueJobsAsync([job]).ConfigureAwait(false);
        var jobId = jobIds.Single();
        if (cancellationToken.CanBeCanceled)
        {
            // Cancelling the caller's token asks the job service to cancel the job, without
            // awaiting the result. The static lambda takes its state as a tuple, so nothing is
            // captured.
            cancellationToken.Register(static state =>
            {
                var (jobs, id) = ((IJobService Jobs, string Id))state!;
                _ = jobs.CancelJobAsync(id);
            }, (_jobs, jobId));
        }

        // The handle's Completion is the job's completion source, which ExecuteAsync completes
        // with a result, cancellation or exception.
        return new WorkspaceTransferHandle(jobId, job.Completion, () => _jobs.CancelJobAsync(jobId));
    }
}

/// <summary>
/// Runs a plan as a queued job, reporting per-entry progress and checkpoints and completing its own
/// task with a result. Completed entries and items recorded in the checkpoint are skipped on
/// resume, and one entry's failure does not stop the others.
/// </summary>
internal sealed class WorkspaceTransferJob : IJob
{
    private readonly WorkspaceTransferPlan _plan;
    private readonly IGraphDriveService _drive;
    private readonly IFileBrowsingService _browser;
    private readonly ChunkedUploadService _uploads;
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Completion do not run inline inside
    /// ExecuteAsync when the result is set.
    /// </summary>
    private readonly TaskCompletionSource<WorkspaceTransferResult> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Web defaults give camelCase property names. The factory's check for a "request" property
    /// depends on this shared setting.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public WorkspaceTransferJob(
        WorkspaceTransferPlan plan,
        IGraphDriveService drive,
        IFileBrowsingService browser,
        ChunkedUploadService uploads)
    {
        _plan = plan;
        _drive = drive;
        _browser = browser;
        _uploads = uploads;
    }

    public JobType Type => JobType.TransferFiles;
    public string DriveId => _plan.Request.Destination.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Determinate;
    public string FileName => $"{_plan.Request.Operation} to {_plan.Request.Destination.DisplayName}";
    public Task<WorkspaceTransferResult> Completion => _completion.Task;
    /// <summary>
    /// The whole plan is persisted, including entries and the resolved destination id, so the
    /// factory can restore it.
    /// </summary>
    public string? ToRequestJson() => JsonSerializer.Serialize(_plan, JsonOptions);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // A blank or unreadable resume payload yields an empty checkpoint, so the run starts from
        // the first entry.
        var checkpoint = WorkspaceTransferCheckpoint.Restore(ctx.ResumeCheckpointJson);
        var completed = 0;
        var skipped = 0;
        var failed = 0;
        var errors = new List<string>();
        try
        {
            ctx.Report(new JobProgress(0, "items", _plan.Entries.Count,
                $"Preparing {_plan.Request.Operation.ToString().ToLowerInvariant()}…", true, checkpoint.Serialize(),
                checkpoint.BytesTransferred, _plan.EstimatedBytes));
            foreach (var entry in _plan.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var topLevelKey = ItemKey(entry.Source);
                // Top-level entries finished in an earlier run are skipped without another
                // progress report.
                if (checkpoint.CompletedTopLevelKeys.Contains(topLevelKey)) continue;
                // Relies on TargetExists as recorded at planning time; the destination is not
                // checked again here.
                if (entry.TargetExists && _plan.Request.ConflictStrategy == WorkspaceConflictStrategy.Skip)
                {
                    skipped++; checkpoint.CompletedTopLevelKeys.Add(topLevelKey);
                    ctx.Report(new JobProgress(1, "items", _plan.Entries.Count, $"Skipped {entry.Source.Name}", true,
                        checkpoint.Serialize(), checkpoint.BytesTransferred, _plan.EstimatedBytes));
                    continue;
                }
                try
                {
                    var sameLibrary = string.Equals(entry.Source.DriveId, _plan.Request.Destination.DriveId, StringComparison.Ordinal);
                    // A same-library move to a free name is one server-side move. No bytes are
                    // added to BytesTransferred. If the name is taken, even a same-library move
                    // falls through to copy-then-delete.
                    if (_plan.Request.Operation == WorkspaceTransferOperation.Move && sameLibrary && !entry.TargetExists)
                    {
                        ctx.Report(new JobProgress(0, "items", _plan.Entries.Count, $"Moving {entry.Source.Name}…", false, null,
                            checkpoint.BytesTransferred, _plan.EstimatedBytes));
                        await _drive.MoveItemAsync(entry.Source.DriveId, entry.Source.ItemId, _plan.Request.Destination.DriveId,
                            _plan.Request.Destination.ParentItemId!, ct).ConfigureAwait(false);
                    }
                    else
                    {
                        await CopyItemAsync(entry.Source, _plan.Request.Destination.DriveId,
                            _plan.Request.Destination.ParentItemId!, _plan.Request.ConflictStrategy, checkpoint, ctx, ct).ConfigureAwait(false);
                        if (_plan.Request.Operation == WorkspaceTransferOperation.Move)
                        {
                            ctx.Report(new JobProgress(0, "items", _plan.Entries.Count,
                                $"Removing source {entry.Source.Name}…", false, null, checkpoint.BytesTransferred, _plan.EstimatedBytes));
                            // The source is deleted only after CopyItemAsync returns without
                            // throwing. A failed copy leaves the source in place.
                            await _drive.DeleteItemAsync(entry.Source.DriveId, entry.Source.ItemId, ct).ConfigureAwait(false);
                        }
                    }
                    // The top-level key is added only after every step for the entry has
                    // succeeded. An entry that failed or was interrupted is therefore retried on
                    // resume, while its finished children stay skipped through CompletedItemKeys.
                    completed++; checkpoint.CompletedTopLevelKeys.Add(topLevelKey);
                    ctx.Report(new JobProgress(1, "items", _plan.Entries.Count, $"{PastTense(_plan.Request.Operation)} {entry.Source.Name}", true,
                        checkpoint.Serialize(), checkpoint.BytesTransferred, _plan.EstimatedBytes));
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    var message = $"{entry.Source.Name}: {ex.Message}";
                    errors.Add(message);
                    ctx.ReportItemFailure(JobDetailItemStatus.Failed, entry.Source.ItemId, entry.Source.Name, ex.Message);
                    ctx.Report(new JobProgress(1, "items", _plan.Entries.Count, $"Failed {entry.Source.Name}", true,
                        checkpoint.Serialize(), checkpoint.BytesTransferred, _plan.EstimatedBytes));
                }
            }
            var result = new WorkspaceTransferResult(completed, skipped, failed, checkpoint.BytesTransferred, errors);
            _completion.TrySetResult(result);
        }
        catch (OperationCanceledException ex)
        {
            // Completion is marked cancelled and the exception is rethrown, so the job service
            // also sees the cancellation.
            _completion.TrySetCanceled(ex.CancellationToken);
            throw;
        }
        catch (Exception ex)
        {
            _completion.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Copies one file or folder tree depth-first, sharing the checkpoint with every recursive
    /// call. Each item is keyed by drive and item id, and a key in CompletedItemKeys returns
    /// immediately.
    /// </summary>
    private async Task CopyItemAsync(
        WorkspaceTransferSource source,
        string targetDriveId,
        string targetParentId,
        WorkspaceConflictStrategy conflicts,
        WorkspaceTransferCheckpoint checkpoint,
        IJobContext ctx,
        CancellationToken ct)
    {
        var itemKey = ItemKey(source);
        if (checkpoint.CompletedItemKeys.Contains(itemKey)) return;
        // The chosen name is cached before any upload. A resumed KeepBoth copy then reuses it
        // instead of picking a new "(n)" name because of its own partial copy.
        if (!checkpoint.TargetNames.TryGetValue(itemKey, out var targetName))
        {
            targetName = await ResolveTargetNameAsync(targetDriveId, targetParentId, source.Name, conflicts, ct).ConfigureAwait(false);
            checkpoint.TargetNames[itemKey] = targetName;
            ReportCheckpoint(ctx, checkpoint, $"Preparing {source.Name}…");
        }

        if (!source.IsFolder)
        {
            ctx.Report(new JobProgress(0, "items", _plan.Entries.Count, $"Downloading {source.Name} from source…",
                false, null, checkpoint.BytesTransferred, _plan.EstimatedBytes));
            // The stream is disposed when the file branch returns. A null stream is turned into an
            // exception that fails the entry.
            await using var content = await _drive.GetItemContentAsync(source.DriveId, source.ItemId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Source content is unavailable.");
            // Upload progress reports bytes within this file, so they are offset by the running
            // total. Example: with 1000 before and 250 reported, the total is 1250. After the
            // upload, the total is set to 1000 plus the listed size, whatever the last report was.
            var bytesBeforeFile = checkpoint.BytesTransferred;
            IProgress<long> progress = new InlineProgress<long>(fileBytes =>
            {
                checkpoint.BytesTransferred = bytesBeforeFile + fileBytes;
                ctx.Report(new JobProgress(0, "items", _plan.Entries.Count, $"Uploading {source.Name}…", false, null,
                    checkpoint.BytesTransferred, _plan.EstimatedBytes));
            });
            await _uploads.UploadAsync(targetDriveId, targetParentId, targetName, content, source.Size, progress, ct).ConfigureAwait(false);
            checkpoint.BytesTransferred = bytesBeforeFile + source.Size;
            checkpoint.CompletedItemKeys.Add(itemKey);
            ReportCheckpoint(ctx, checkpoint, $"Copied {source.Name}");
            return;
        }

        // Folder ids are cached, so a resumed run reuses the folder created earlier instead of
        // creating another one.
        if (!checkpoint.TargetFolderIds.TryGetValue(itemKey, out var targetFolderId))
        {
            var existing = await _drive.GetChildItemByNameAsync(targetDriveId, targetParentId, targetName, ct).ConfigureAwait(false);
            // An existing folder with the target name is reused, and the children are copied into
            // it.
            if (existing.HasValue && existing.Value.IsFolder)
            {
                targetFolderId = existing.Value.ItemId;
            }
            else
            {
                // Under Replace, an existing non-folder item with the target name is deleted first
                // so that the folder can be created.
                if (existing.HasValue && conflicts == WorkspaceConflictStrategy.Replace)
                    await _drive.DeleteItemAsync(targetDriveId, existing.Value.ItemId, ct).ConfigureAwait(false);
                targetFolderId = (await _drive.CreateChildItemAsync(targetDriveId, targetParentId, new Microsoft.Graph.Models.DriveItem
                {
                    Name = targetName,
                    Folder = new Microsoft.Graph.Models.Folder(),
                    AdditionalData = new Dictionary<string, object> { ["@microsoft.graph.conflictBehavior"] = conflicts == WorkspaceConflictStrategy.KeepBoth ? "rename" : "replace" }
                }, ct).ConfigureAwait(false)).ItemId
                    ?? throw new InvalidOperationException("Destination folder could not be created.");
            }
            checkpoint.TargetFolderIds[itemKey] = targetFolderId;
            ReportCheckpoint(ctx, checkpoint, $"Created destination folder {targetName}");
        }

        ctx.Report(new JobProgress(0, "items", _plan.Entries.Count, $"Enumerating {source.Name}…", false, null,
            checkpoint.BytesTransferred, _plan.EstimatedBytes));
        // The children are listed from the source folder, and each is copied recursively into the
        // destination folder. The child path is built from the parent's path.
        var children = await _browser.BrowseAsync(source.DriveId, source.SourcePath, source.ItemId, 0, false, ct).ConfigureAwait(false);
        foreach (var child in children.Items)
            await CopyItemAsync(new WorkspaceTransferSource(source.DriveId, child.Id, child.Name, child.IsFolder, child.Size,
                CombinePath(source.SourcePath, child.Name)), targetDriveId, targetFolderId!, conflicts, checkpoint, ctx, ct).ConfigureAwait(false);
        // A folder counts as completed only after all its children are copied. Any child exception
        // propagates up and fails the whole top-level entry.
        checkpoint.CompletedItemKeys.Add(itemKey);
        ReportCheckpoint(ctx, checkpoint, $"Copied folder {source.Name}");
    }

    /// <summary>
    /// Only KeepBoth changes the name. It tries "stem (n)ext" for n from 1 to 999 and throws if
    /// every candidate is taken. Example: "report.pdf" becomes "report (1).pdf", and "Notes"
    /// becomes "Notes (1)".
    /// </summary>
    private async Task<string> ResolveTargetNameAsync(string driveId, string parentId, string requestedName,
        WorkspaceConflictStrategy conflicts, CancellationToken ct)
    {
        if (conflicts != WorkspaceConflictStrategy.KeepBoth)
            return requestedName;
        var existing = await _drive.GetChildItemByNameAsync(driveId, parentId, requestedName, ct).ConfigureAwait(false);
        if (!existing.HasValue)
            return requestedName;
        var extension = Path.GetExtension(requestedName);
        var stem = Path.GetFileNameWithoutExtension(requestedName);
        for (var index = 1; index <= 999; index++)
        {
            var candidate = $"{stem} ({index}){extension}";
            existing = await _drive.GetChildItemByNameAsync(driveId, parentId, candidate, ct).ConfigureAwait(false);
            if (!existing.HasValue)
                return candidate;
        }
        throw new InvalidOperationException("A unique destination name could not be generated.");
    }

    /// <summary>
    /// A blank parent yields just the name; otherwise trailing slashes are trimmed. Example:
    /// "docs/" and "a.txt" give "docs/a.txt".
    /// </summary>
    private static string CombinePath(string? parent, string name) => string.IsNullOrWhiteSpace(parent) ? name : parent.TrimEnd('/') + "/" + name;
    /// <summary>
    /// Joins drive and item id with a newline, so equal item ids on different drives get different
    /// keys.
    /// </summary>
    private static string ItemKey(WorkspaceTransferSource source) => source.DriveId + "\n" + source.ItemId;
    private static string PastTense(WorkspaceTransferOperation operation)
        => operation == WorkspaceTransferOperation.Move ? "Moved" : "Copied";

    /// <summary>
    /// Sends the serialized checkpoint with the given message so the current resume state is
    /// included in the report.
    /// </summary>
    private void ReportCheckpoint(IJobContext ctx, WorkspaceTransferCheckpoint checkpoint, string message) =>
        ctx.Report(new JobProgress(0, "items", _plan.Entries.Count, message, true, checkpoint.Serialize(), checkpoint.BytesTransferred, _plan.EstimatedBytes));

    /// <summary>
    /// Calls the action synchronously on the reporting thread. Progress&lt;T&gt;, by contrast,
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}

/// <summary>
/// Rebuilds transfer jobs from persisted job records. The job's resume payload then lets
/// ExecuteAsync skip finished work.
/// </summary>
public sealed class WorkspaceTransferJobFactory : IJobFactory
{
    private readonly IGraphDriveService _drive;
    private readonly IFileBrowsingService _browser;
    private readonly ChunkedUploadService _uploads;

    public WorkspaceTransferJobFactory(
        IGraphDriveService drive,
        IFileBrowsingService browser,
        ChunkedUploadService uploads)
    {
        _drive = drive;
        _browser = browser;
        _uploads = uploads;
    }

    public JobType Type => JobType.TransferFiles;

    public IJob Rehydrate(JobRecord record)
    {
        var requestJson = record.RequestJson
            ?? throw new InvalidOperationException("The copy job has no persisted transfer request.");
        WorkspaceTransferPlan? plan = null;
        using var doc = JsonDocument.Parse(requestJson);
        // A root "request" property marks a serialized plan. Anything else is read as a bare
        // request.
        if (doc.RootElement.TryGetProperty("request", out _))
            plan = JsonSerializer.Deserialize<WorkspaceTransferPlan>(requestJson, WorkspaceTransferJob.JsonOptions);
        if (plan is null)
        {
            // A bare request becomes a runnable plan: every entry is Low risk and marked as not
            // existing at the target, with no warnings.
            var request = JsonSerializer.Deserialize<WorkspaceTransferRequest>(requestJson, WorkspaceTransferJob.JsonOptions)
                ?? throw new InvalidOperationException("The copy job request is invalid.");
            var entries = request.Sources.Select(source => new WorkspaceTransferPlanEntry(source, source.Name, false, false,
                WorkspaceTransferRisk.Low, "Resuming previously validated transfer.")).ToArray();
            plan = new WorkspaceTransferPlan(request, entries,
                request.Sources.Where(source => !source.IsFolder).Sum(source => source.Size), true, false, []);
        }
        return new WorkspaceTransferJob(plan, _drive, _browser, _uploads);
    }
}

/// <summary>
/// Holds the resume state the job mutates while it runs: finished item and entry keys, chosen
/// names, created folder ids and the byte total. It is serialized into progress reports.
/// </summary>
internal sealed class WorkspaceTransferCheckpoint
{
    public HashSet<string> CompletedItemKeys { get; init; } = new(StringComparer.Ordinal);
    public HashSet<string> CompletedTopLevelKeys { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> TargetNames { get; init; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> TargetFolderIds { get; init; } = new(StringComparer.Ordinal);
    /// <summary>
    /// This is a running total across all files, set from the listed size after each upload
    /// completes.
    /// </summary>
    public long BytesTransferred { get; set; }
    public string Serialize() => JsonSerializer.Serialize(this, WorkspaceTransferJob.JsonOptions);

    /// <summary>
    /// Blank input, JSON null or malformed JSON all give an empty checkpoint. Other exceptions
    /// propagate.
    /// </summary>
    public static WorkspaceTransferCheckpoint Restore(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new();
        try
        {
            var checkpoint = JsonSerializer.Deserialize<WorkspaceTransferCheckpoint>(json, WorkspaceTransferJob.JsonOptions);
            // The collections are rebuilt with ordinal comparers, and missing collections are
            // replaced with empty ones, so later lookups and adds never hit null.
            return checkpoint is null
                ? new()
                : new WorkspaceTransferCheckpoint
                {
                    CompletedItemKeys = new(checkpoint.CompletedItemKeys ?? [], StringComparer.Ordinal),
                    CompletedTopLevelKeys = new(checkpoint.CompletedTopLevelKeys ?? [], StringComparer.Ordinal),
                    TargetNames = new(checkpoint.TargetNames ?? [], StringComparer.Ordinal),
                    TargetFolderIds = new(checkpoint.TargetFolderIds ?? [], StringComparer.Ordinal),
                    BytesTransferred = checkpoint.BytesTransferred
                };
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
