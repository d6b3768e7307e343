using System.Text.Json;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Background download job. Resolves files + folders to a flat work list
/// (sanitizing every name on the path) and hands off to
/// <see cref="IFileTransferService"/> for the transfer.
///
/// <para><c>SingleFile</c> mode writes to <c>SingleDestPath</c> directly when
/// one is supplied, otherwise to <c>DestDir</c> + the target's name.
/// <c>DestDir</c> mode joins each target's relative path onto the
/// destination directory.</para>
///
/// <para><b>Plan resume:</b> after enumeration completes, the fully-resolved
/// work list (one entry per file with its destination path already joined)
/// is persisted as the job's detail payload the first time the job runs.
/// Subsequent runs load the plan from there and skip enumeration entirely.
/// After the plan is loaded, the checkpoint-driven filter strips out
/// already-completed files.</para>
/// </summary>
public sealed class DownloadJob : IJob
{
    /// <summary>
    /// CamelCase options used for serializing the <see cref="DownloadRequest"/>
    /// and the plan payload.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Keep the same naming policy as CamelCase, because payloads written with CamelCase are read
    /// back with these options and would no longer match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _driveId;
    private readonly DownloadRequest _request;
    private readonly Action<int, int> _onComplete;
    private readonly string _fileName;
    private readonly DownloadWorkListEnumerator _enumerator;
    private readonly IFileTransferService _transfer;
    private readonly IJobService _jobs;
    private readonly ILogger<DownloadJob> _logger;

    public DownloadJob(
        string driveId,
        DownloadRequest request,
        Action<int, int> onComplete,
        string fileName,
        DownloadWorkListEnumerator enumerator,
        IFileTransferService transfer,
        IJobService jobs,
        ILogger<DownloadJob> logger)
    {
        _driveId = driveId;
        _request = request;
        _onComplete = onComplete;
        _fileName = fileName;
        _enumerator = enumerator;
        _transfer = transfer;
        _jobs = jobs;
        _logger = logger;
    }

    public JobType Type => JobType.Download;
    public string DriveId => _driveId;

    /// <summary>Bulk file/folder transfers show progress.</summary>
    public bool Silent => false;

    /// <summary>Progress is counted in completed items.</summary>
    public JobProgressKind ProgressType => JobProgressKind.ItemCount;

    /// <summary>
    /// Display name of the file or folder being downloaded —
    /// <see cref="DownloadRequest.Targets"/> only carries what the
    /// transfer needs.
    /// </summary>
    public string FileName => _fileName;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    /// <summary>
    /// A checkpoint holding the JSON literal null yields a fresh checkpoint, but malformed
    /// checkpoint JSON is not caught here and fails the run.
    /// </summary>
    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // Pull the per-item checkpoint off the job context.
        var checkpoint = string.IsNullOrEmpty(ctx.ResumeCheckpointJson)
            ? new TransferCheckpoint()
            : JsonSerializer.Deserialize<TransferCheckpoint>(ctx.ResumeCheckpointJson, Json)
              ?? new TransferCheckpoint();
        // Finished files are matched against each item's destination path ignoring case, so
        // "Out\A.txt" in the checkpoint also skips "out\a.txt".
        var completedPaths = new HashSet<string>(checkpoint.Completed, StringComparer.OrdinalIgnoreCase);

        // Plan resolution order:
        //   1. Detail payload (typed plan envelope), written on first run.
        //   2. Plan stored in the checkpoint by older job rows; migrated
        //      forward into the detail payload.
        //   3. Re-enumerate from _request.Targets. Fresh start.
        var typedPayload = DeserializePlanDetail(ctx.GetDetailPayload(), ctx.JobId);

        List<DownloadWorkItem> fullList;
        // An empty plan counts as no plan, so a job whose targets produced no files enumerates
        // again on every run.
        if (typedPayload?.Plan is { Count: > 0 })
        {
            _logger.LogDebug(
                "DownloadJob {JobId}: resuming from JobDetail plan payload ({Count} items)",
                ctx.JobId, typedPayload.Plan.Count);
            fullList = typedPayload.Plan
                .Select(p => new DownloadWorkItem(p.ItemId, p.DestPath, p.Name))
                .ToList();
        }
        else if (checkpoint.Plan is { Count: > 0 })
        {
            // Legacy: plan stored in the checkpoint. Migrate it to the
            // typed payload.
            _logger.LogDebug(
                "DownloadJob {JobId}: resuming from legacy in-checkpoint plan ({Count} items); migrating forward",
                ctx.JobId, checkpoint.Plan.Count);
            fullList = checkpoint.Plan
                .Select(p => new DownloadWorkItem(p.ItemId, p.DestPath, p.Name))
                .ToList();
            // This writes the detail payload, so the next run takes the first branch instead of
            // this one.
            PersistPlan(ctx, checkpoint.Plan);
        }
        else
        {
            // Progress starts from the checkpoint's completed count, so a resumed job does not
            // fall back to zero while enumerating.
            _jobs.ReportProgress(ctx.JobId, completedPaths.Count, "Enumerating files…");
            fullList = new List<DownloadWorkItem>();

            // SingleFile with no targets falls through to the loop below, which then builds an
            // empty plan.
            if (_request.SingleFile && _request.Targets.Count > 0)
            {
                // SingleFile mode: write exactly to SingleDestPath if the
                // client supplied one; otherwise fall back to DestDir +
                // target name.
                var single = _request.Targets[0];
                string targetRelative;
                if (!string.IsNullOrEmpty(_request.SingleDestPath))
                {
                    targetRelative = _request.SingleDestPath!;
                }
                else
                {
                    var fileSeg = PathSanitizer.SafeSegment(single.Name);
                    // Use a fixed name when sanitizing leaves nothing, so the file still gets a
                    // path.
                    if (string.IsNullOrEmpty(fileSeg)) fileSeg = "download";
                    targetRelative = string.IsNullOrEmpty(_request.DestDir)
                        ? fileSeg
                        : Path.Combine(_request.DestDir, fileSeg);
                }
                fullList.Add(new DownloadWorkItem(single.ItemId, targetRelative, single.Name));
            }
            else
            {
                // DestDir mode: the path-preserving behavior.
                foreach (var target in _request.Targets)
                {
                    // Check for cancellation before each target, because folder enumeration can
                    // take a long time.
                    ct.ThrowIfCancellationRequested();
                    if (target.IsFolder)
                    {
                        var folderSeg = PathSanitizer.SafeSegment(target.Name);
                        if (string.IsNullOrEmpty(folderSeg)) folderSeg = "download";
                        var destRoot = string.IsNullOrEmpty(_request.DestDir)
                            ? folderSeg
                            : Path.Combine(_request.DestDir, folderSeg);

                        var children = await _enumerator.EnumerateAsync(ctx.JobId, _driveId, target, ct);
                        foreach (var child in children)
                        {
                            // Items without a relative path land directly under the folder root
                            // under their sanitized name. Example: DestDir "C:\out", folder
                            // "Photos", relative path "trip/a.jpg" resolves to
                            // "C:\out\Photos\trip\a.jpg".
                            var rel = string.IsNullOrEmpty(child.TargetRelativePath)
                                ? PathSanitizer.SafeSegment(child.Name)
                                : PathSanitizer.SafeRelativePath(child.TargetRelativePath);
                            // Skip the item rather than combining an empty segment, which would
                            // point at destRoot itself.
                            if (string.IsNullOrEmpty(rel))
                            {
                                _logger.LogWarning(
                                    "DownloadJob: item {Id} ({Name}) produced an empty local path after sanitization; skipping",
                                    child.ItemId, child.Name);
                                continue;
                            }
                            var resolved = Path.Combine(destRoot, rel);
                            fullList.Add(new DownloadWorkItem(child.ItemId, resolved, child.Name));
                        }
                    }
                    else
                    {
                        var fileSeg = PathSanitizer.SafeSegment(target.Name);
                        if (string.IsNullOrEmpty(fileSeg)) fileSeg = "download";
                        var targetRelative = string.IsNullOrEmpty(_request.DestDir)
                            ? fileSeg
                            : Path.Combine(_request.DestDir, fileSeg);
                        fullList.Add(new DownloadWorkItem(target.ItemId, targetRelative, target.Name));
                    }
                }
            }

            // Persist the resolved full work list before we start copying
            // a single byte. From this point on, a restart can skip
            // enumeration entirely.
            PersistPlan(ctx, fullList.Select(w => new DownloadPlanItem
            {
                ItemId   = w.ItemId,
                DestPath = w.TargetRelativePath,
                Name     = w.Name,
            }).ToList());
        }

        // Filter out already-completed files (resume case).
        var workList = fullList.Where(w => !completedPaths.Contains(w.TargetRelativePath)).ToList();

        // The checkpoint root is the destination directory in DestDir mode
        // and null in SingleFile mode.
        var destRootForCheckpoint = _request.SingleFile ? null : _request.DestDir;

        // ResumePaths gets the checkpoint list unchanged, while the work list passed to the
        // transfer already excludes those paths.
        var options = new DownloadSinkOptions(
            Resolution: _request.ConflictResolution,
            ResumePaths: checkpoint.Completed,
            // Total = total discovered files (full list, not just the un-
            // resumed remainder) so progress reads correctly across
            // restarts: "47 / 200" rather than "47 / 153".
            Total: fullList.Count,
            DestRootForCheckpoint: destRootForCheckpoint,
            ReportItem: f => ctx.ReportItemFailure(
                f.Skipped ? JobDetailItemStatus.Skipped : JobDetailItemStatus.Failed,
                f.ItemKey,
                f.ItemName,
                f.Error));

        // The work list can be empty when every file is already finished. Total still counts the
        // full plan.
        await _transfer.DownloadAsync(ctx.JobId, _driveId, workList, options, _onComplete, ct);
    }

    private DownloadPlanDetail? DeserializePlanDetail(string? json, string jobId)
    {
        // A missing payload means this is the first run, or a job whose plan came from the
        // checkpoint.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            var env = JsonSerializer.Deserialize<DownloadPlanDetail>(json, Json);
            // Any other kind or version is ignored, so the caller falls back to the checkpoint
            // plan or to enumeration.
            if (env is null || env.Kind != "download.plan" || env.V != 1)
            {
                _logger.LogWarning(
                    "DownloadJob {JobId}: unrecognized detail payload (kind={Kind}, v={V}) — falling back",
                    jobId, env?.Kind, env?.V);
                return null;
            }
            return env;
        }
        catch (JsonException ex)
        {
            // Only JSON errors fall back. Any other exception from deserialization propagates to
            // the job.
            _logger.LogWarning(ex, "DownloadJob {JobId}: malformed detail payload — falling back", jobId);
            return null;
        }
    }

    private static void PersistPlan(IJobContext ctx, List<DownloadPlanItem> plan)
    {
        // Typed envelope, not a checkpoint override — the detail payload is
        // the durable resume input for the transfer list.
        var env = new DownloadPlanDetail { Plan = plan };
        // Replaces any existing detail payload, and uses CamelCase so that DeserializePlanDetail
        // can read it back.
        ctx.SetDetailPayload(JsonSerializer.Serialize(env, CamelCase));
    }
}
