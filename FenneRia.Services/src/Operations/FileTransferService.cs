/*
 * Queues and runs OneDrive-style download and upload jobs against a drive service, copying file
 * contents in parallel and recording per-item results in a resumable checkpoint. The Start methods
 * only build a request and a job object, hand it to the job service, and return the first id that
 * the job service gives back; the job later calls back into DownloadAsync or RunUploadAsync with a
 * job id and cancellation token. Both run methods share one pattern: a case-insensitive set of
 * completed paths plus ok/fail counters, all updated under one lock, serialized to camelCase JSON
 * after every item and reported as progress with that checkpoint. Each transfer is wrapped first
 * in the throttle, then in the retry policy. Upload also creates remote folders one after another
 * before its parallel phase starts.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

public sealed partial class FileTransferService : IFileTransferService
{
    private readonly IGraphDriveService _drive;
    private readonly IJobService _jobs;
    /// <summary>
    /// Passed to each DownloadJob; this class never calls it directly.
    /// </summary>
    private readonly DownloadWorkListEnumerator _enumerator;
    private readonly ChunkedUploadService _uploader;
    private readonly ITransferThrottle _throttle;
    private readonly ILogger<FileTransferService> _logger;
    private readonly ILogger<DownloadJob> _downloadJobLogger;
    /// <summary>
    /// Built once in the constructor from the performance options, or from the defaults when no
    /// options provider is given; both run methods wrap every item in it.
    /// </summary>
    private readonly FileTransferRetryPolicy _ioRetry;

    public FileTransferService(
        IGraphDriveService drive,
        IJobService jobs,
        DownloadWorkListEnumerator enumerator,
        ChunkedUploadService uploader,
        ITransferThrottle throttle,
        ILogger<FileTransferService> logger,
        ILogger<DownloadJob>? downloadJobLogger = null,
        IPerformanceOptionsProvider? perf = null)
    {
        _drive = drive;
        _jobs = jobs;
        _enumerator = enumerator;
        _uploader = uploader;
        _throttle = throttle;
        _logger = logger;
        // A null logger stands in when none is injected, so DownloadJob always receives a usable
        // logger.
        _downloadJobLogger = downloadJobLogger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<DownloadJob>.Instance;
        var p = perf?.Current;
        // With no options provider, the policy gets 3 transient retries and a 2-second base delay.
        _ioRetry = new FileTransferRetryPolicy(p?.MaxTransientRetries ?? 3, p?.RetryBaseDelaySeconds ?? 2, logger);
    }

    public async Task<string> StartDownloadAsync(
        string driveId,
        IReadOnlyList<DriveItemInfo> targets,
        bool singleFile,
        string? singleDestPath,
        string? destDir,
        Action<int, int>? onCompleted = null,
        DownloadConflictResolution conflictResolution = DownloadConflictResolution.Rename)
    {
        var request = new DownloadRequest
        {
            SingleFile = singleFile,
            SingleDestPath = singleDestPath,
            DestDir = destDir,
            ConflictResolution = conflictResolution,
            Targets = targets.Select(t => new TransferTarget
            {
                ItemId = t.Id,
                Name = t.Name,
                IsFolder = t.IsFolder
            }).ToList()
        };

        // A single-file download shows the file's name; anything else shows a count, for example
        // "4 item(s)". If singleFile is set but targets is empty, the count form "0 item(s)" is
        // used.
        var displayName = singleFile && targets.Count > 0
            ? targets[0].Name
            : $"{targets.Count} item(s)";

        // The job receives this service, the enumerator and the job service, so the actual
        // transfer happens later when the job service runs it.
        var job = new DownloadJob(driveId, request, onCompleted, displayName, _enumerator, this, _jobs, _downloadJobLogger);
        // Only one job is queued, so the first returned id is this job's id.
        return (await _jobs.QueueJobsAsync([job]))[0];
    }

    /// <summary>Parallel file content downloads for a materialized work list.</summary>
    public async Task DownloadAsync(
        string jobId,
        string driveId,
        IReadOnlyList<DownloadWorkItem> items,
        DownloadSinkOptions options,
        Action<int, int>? onComplete,
        CancellationToken ct)
    {
        // A positive TotalExpected is used when the work list is only the remainder of a resumed
        // job. For example, 10 expected with 4 remaining items reports progress against 10, not 4.
        var total = options.TotalExpected > 0 ? options.TotalExpected : items.Count;
        // The completed set is seeded from the resume state, and ok starts at its size. Progress
        // therefore continues from where an earlier run stopped instead of restarting at zero.
        var completed = options.CompletedPaths != null && options.CompletedPaths.Count > 0
            ? new HashSet<string>(options.CompletedPaths, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ok = completed.Count;
        var fail = 0;
        var cancelled = false;
        // One lock guards completed, ok and fail. The loop body reads a snapshot under the lock
        // and then reports outside it.
        var sync = new object();

        try
        {
            // Concurrency is capped by the throttle's MaxConcurrency. Cancelling ct stops new
            // items from starting and surfaces as OperationCanceledException.
            await Parallel.ForEachAsync(
                items,
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = _throttle.MaxConcurrency,
                    CancellationToken = ct
                },
                async (item, c) =>
                {
                    var destPath = item.TargetRelativePath;
                    int okSnap, failSnap;
                    string checkpointJson;
                    // The containment check only runs when DestRoot is set; without a root, every
                    // TargetRelativePath is written as given.
                    if (options.DestRoot != null && !PathSanitizer.IsContainedInRoot(destPath, options.DestRoot))
                    {
                        _logger.LogWarning(
                            "Download sink: item {Id} ({Name}) destPath escapes DestRoot ({Root}); skipping (path traversal rejected)",
                            item.ItemId, item.Name, options.DestRoot);
                        try
                        {
                            // The final true argument marks this failure as skippable, unlike
                            // transfer errors, which pass false.
                            options.OnItemFailed?.Invoke(new TransferItemFailure(
                                item.ItemId, destPath, item.Name,
                                "Destination escapes the download root (path traversal rejected)", true));
                        }
                        catch
                        {
                            // swallow - must not mask the download loop
                        }
                        // A rejected path still counts as a failure and produces a checkpoint, so
                        // the progress count still reaches total.
                        lock (sync)
                        {
                            fail++;
                            okSnap = ok;
                            failSnap = fail;
                            checkpointJson = Serialize(completed, okSnap, failSnap, total);
                        }
                        _jobs.ReportProgressWithCheckpoint(jobId, okSnap + failSnap, $"Downloading… {okSnap + failSnap}/{total}", total,
                            checkpointJson);
                        return;
                    }

                    var success = false;
                    // This is read once, outside the retry lambda, so every retry attempt sees the
                    // same answer.
                    var existedBefore = File.Exists(destPath);
                    try
                    {
                        // The retry policy wraps the throttle, so each attempt waits for a
                        // throttle slot again. Both receive the per-item token c, and the throttle
                        // passes its own token ct2 to the body.
                        await _ioRetry.RunAsync(item.Name, () =>
                            _throttle.RunAsync(async ct2 =>
                            {
                                var dir = Path.GetDirectoryName(destPath);
                                if (!string.IsNullOrEmpty(dir))
                                {
                                    // Parent folders are created before the FileStream opens,
                                    // because opening a file in a missing directory fails.
                                    Directory.CreateDirectory(dir);
                                }

                                // With Skip, an existing file counts as a success without being
                                // fetched. Existence is taken before the first attempt, so a partial
                                // file left by an earlier failed attempt is not treated as existing.
                                if (existedBefore &&
                                    options.ConflictResolution == DownloadConflictResolution.Skip)
                                {
                                    success = true;
                                    return;
                                }

                                // The response stream is disposed when the attempt ends, whether
                                // it succeeds or fails.
                                using var content = await _drive.GetItemContentAsync(driveId, item.ItemId, ct2);
                                // Cancelling ct2 disposes the source stream, which unblocks a
                                // CopyToAsync stuck in a network read that does not watch the
                                // token. The callback swallows errors because disposal can race
                                // with normal completion.
                                using var reg = ct2.Register(static s => { try { ((Stream)s!).Dispose(); } catch { } }, content);
                                // FileMode.Create truncates any existing file. With Rename or
                                // other non-Skip modes, this method overwrites destPath as it was
                                // given.
                                await using var fs = new FileStream(
                                    destPath,
                                    FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.None,
                                    81920,
                                    FileOptions.Asynchronous);
                                try
                                {
                                    await content.CopyToAsync(fs, ct2);
                                }
                                catch (ObjectDisposedException) when (ct2.IsCancellationRequested)
                                {
                                    // Disposal triggered by the registration above shows up as
                                    // ObjectDisposedException. It is turned back into a
                                    // cancellation so the outer handler rethrows it instead of
                                    // logging a failed download.
                                    throw new OperationCanceledException(ct2);
                                }
                                catch (IOException ioe) when (ct2.IsCancellationRequested && ioe.InnerException is ObjectDisposedException)
                                {
                                    // The same cancellation can also arrive as an IOException that
                                    // wraps ObjectDisposedException, so it is mapped the same way.
                                    throw new OperationCanceledException(ct2);
                                }
                                success = true;
                            }, c),
                        c);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown so Parallel.ForEachAsync stops; it is never
                        // counted as a failure.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Hide HTTP request metadata (config tenant id from /organization/{id})
                        // from log sinks; keep "Forbidden" + Graph code/inner message visible.
                        var safeMessage = GraphExceptionSanitizer.Summarize(ex);
                        _logger.LogWarning(
                            "Download failed for {Name}: {Error}",
                            item.Name,
                            safeMessage);
                        try
                        {
                            // The callback gets the sanitized message, not the raw exception, and
                            // false marks the failure as not skippable.
                            options.OnItemFailed?.Invoke(new TransferItemFailure(
                                item.ItemId, destPath, item.Name, safeMessage, false));
                        }
                        catch
                        {
                            // swallow - must not mask the download loop
                        }
                    }

                    // A file that was skipped because it already existed also lands here as a
                    // success and is added to completed.
                    lock (sync)
                    {
                        if (success)
                        {
                            completed.Add(destPath);
                            ok++;
                        }
                        else
                        {
                            fail++;
                        }

                        okSnap = ok;
                        failSnap = fail;
                        checkpointJson = Serialize(completed, okSnap, failSnap, total);
                    }

                    if (success)
                    {
                        try
                        {
                            // The success callback runs outside the lock, so slow handlers do not
                            // serialize the workers.
                            options.OnItemSucceeded?.Invoke(new TransferItemSuccess(item.ItemId, destPath, item.Name));
                        }
                        catch
                        {
                            // swallow - must not mask the download loop
                        }
                    }

                    _jobs.ReportProgressWithCheckpoint(jobId, okSnap + failSnap, $"Downloading… {okSnap + failSnap}/{total}", total,
                        checkpointJson);
                });

            // The run fails when no new item succeeded. For example, with AlreadyCompleted 3 and
            // ok starting at 3, five items that all fail leave ok at 3 and this throws. An empty
            // work list never throws.
            if (ok == options.AlreadyCompleted && items.Count > 0)
            {
                throw new InvalidOperationException("All items failed to download");
            }
        }
        catch (OperationCanceledException)
        {
            // The flag stops the finally block from reporting completion for a cancelled run.
            cancelled = true;
            throw;
        }
        finally
        {
            if (!cancelled)
            {
                // This runs on success, after the all-failed exception, and after any other
                // exception that escapes the loop.
                onComplete?.Invoke(ok, fail);
            }
        }
    }

    public async Task<string> StartUploadAsync(
        string driveId,
        string parentId,
        IReadOnlyList<string> localPaths,
        string? stagingDir = null,
        Action<int, int>? onCompleted = null)
    {
        // Every item targets parentId directly; no RelativeFolderPath is set, so no remote
        // subfolders are created for these files.
        var request = new UploadRequest
        {
            ParentId = parentId,
            StagingDir = stagingDir,
            Items = localPaths.Select(p => new UploadItem
            {
                LocalPath = p,
                DestParentId = parentId,
                FileName = Path.GetFileName(p)
            }).ToList()
        };

        var displayName = localPaths.Count == 1
            ? Path.GetFileName(localPaths[0])
            : $"{localPaths.Count} file(s)";

        // UploadJob is handed this service so that it can later run RunUploadAsync.
        var job = new UploadJob(driveId, request, onCompleted, displayName, this);
        return (await _jobs.QueueJobsAsync([job]))[0];
    }

    public async Task<string> StartUploadFolderAsync(string driveId, string parentId, string folderPath, Action<int, int>? onCompleted = null)
    {
        var absolute = Path.GetFullPath(folderPath);
        // Falls back to the path root, then to the path itself, when the folder has no parent, for
        // example a drive root.
        var parent = Directory.GetParent(absolute)?.FullName ?? Path.GetPathRoot(absolute) ?? absolute;
        // Items is left empty. RunUploadAsync then walks SourceFolderPath when the job runs, not
        // when it is queued.
        var request = new UploadRequest
        {
            ParentId = parentId,
            StagingDir = null,
            SourceFolderPath = absolute,
            SourceFolderParentPath = parent
        };

        // For a root such as "C:\", GetFileName returns an empty display name.
        var displayName = Path.GetFileName(absolute);
        var job = new UploadJob(driveId, request, onCompleted, displayName, this);
        return (await _jobs.QueueJobsAsync([job]))[0];
    }

    public async Task RunUploadAsync(
        string jobId,
        string driveId,
        UploadRequest request,
        string? resumeCheckpointJson,
        Action<int, int>? onComplete,
        CancellationToken ct,
        Action<TransferItemFailure>? onItemFailed = null,
        Action<TransferItemSuccess>? onItemSucceeded = null)
    {
        TransferCheckpoint checkpoint;
        if (!string.IsNullOrEmpty(resumeCheckpointJson))
        {
            // A checkpoint JSON of "null" deserializes to null and falls back to an empty
            // checkpoint. Checkpoint entries are local file paths.
            checkpoint = JsonSerializer.Deserialize<TransferCheckpoint>(resumeCheckpointJson, Json) ?? new TransferCheckpoint();
        }
        else
        {
            checkpoint = new TransferCheckpoint();
        }

        var completed = new HashSet<string>(checkpoint.Completed, StringComparer.OrdinalIgnoreCase);
        // As in DownloadAsync, ok starts at the number of paths already completed.
        var ok = completed.Count;
        var fail = 0;

        // An explicit item list wins; the folder is only walked when Items is empty.
        List<UploadItem> items = request.Items;
        if (items.Count == 0 && !string.IsNullOrWhiteSpace(request.SourceFolderPath))
        {
            // Show feedback while the folder tree is walked; the source may be on a
            // slow share and this can take a while before any file transfer starts.
            _jobs.ReportProgressWithCheckpoint(jobId, 0, "Preparing upload folder…", 0,
                Serialize(completed, ok, fail, 0), 0, null);
            items = EnumerateUploadFolderItems(
                request.SourceFolderPath,
                request.SourceFolderParentPath,
                request.ParentId);
        }

        var total = items.Count;
        var cancelled = false;
        // Len returns 0 for missing or unreadable files, so those files add nothing to the byte
        // total.
        var totalBytes = items.Sum(i => Len(i.LocalPath));
        // The bytes of already-completed files are pre-counted so byte progress resumes at the
        // right point.
        var bytesDone = items.Where(i => completed.Contains(i.LocalPath)).Sum(i => Len(i.LocalPath));
        var sync = new object();
        // The empty relative path maps to the upload's parent, which is the root of the folder
        // cache.
        var folderIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [""] = request.ParentId
        };

        try
        {
            // Folders are created one at a time, shallowest first (ordered by '/' count), so a
            // parent id is cached before its children need it. For example, "photos" is created
            // before "photos/2020". Doing this before the parallel loop lets workers only read
            // folderIds.
            foreach (var folderPath in items
                .Select(i => NormalizeRelativeFolderPath(i.RelativeFolderPath))
                .Where(static p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(static p => p.Count(static c => c == '/')))
            {
                await EnsureRemoteFolderAsync(driveId, request.ParentId, folderPath, folderIds, ct);
            }

            // An initial report lets the UI show resumed counts and bytes before any upload
            // finishes.
            _jobs.ReportProgressWithCheckpoint(jobId, ok + fail, $"Uploading… {ok + fail}/{total} files", total,
                Serialize(completed, ok, fail, total), Interlocked.Read(ref bytesDone), totalBytes);

            await Parallel.ForEachAsync(
                items.Where(i => !completed.Contains(i.LocalPath)).ToList(),
                new ParallelOptions
                {
                    MaxDegreeOfParallelism = _throttle.MaxConcurrency,
                    CancellationToken = ct
                },
                async (item, c) =>
                {
                    var success = false;
                    TransferItemSuccess? uploaded = null;
                    try
                    {
                        await _ioRetry.RunAsync(item.FileName, () =>
                            _throttle.RunAsync(async ct2 =>
                            {
                                // This check runs inside every retry attempt. Returning leaves
                                // success false, so the item is counted in fail even though it was
                                // reported as skippable.
                                if (!File.Exists(item.LocalPath))
                                {
                                    // Local file deleted (e.g. cancelled/partial download staging) - skip
                                    // rather than failing the whole folder upload.
                                    _logger.LogWarning("Upload skipped — local file no longer available: {Name}", item.FileName);
                                    try
                                    {
                                        onItemFailed?.Invoke(new TransferItemFailure(
                                            item.FileName, item.LocalPath, item.FileName,
                                            "Local file no longer available", IsSkippable: true));
                                    }
                                    catch
                                    {
                                        // swallow - must not mask the upload loop
                                    }
                                    return;
                                }

                                await using var fs = File.OpenRead(item.LocalPath);
                                var relativeFolder = NormalizeRelativeFolderPath(item.RelativeFolderPath);
                                // Files without a relative folder go to their own DestParentId.
                                // Otherwise the cached folder id is used, falling back to
                                // DestParentId if the folder is not in the cache.
                                var destParentId = string.IsNullOrWhiteSpace(relativeFolder)
                                    ? item.DestParentId
                                    : folderIds.GetValueOrDefault(relativeFolder, item.DestParentId);

                                // Byte-weighted progress for this file (resets per retry attempt).
                                long fileReported = 0;
                                var per = new Progress<long>(b =>
                                {
                                    // The progress report carries a running byte count for this
                                    // file, so only the difference since the last report is added
                                    // to the shared total. For example, reports of 4 MB and then
                                    // 10 MB add 4 MB and then 6 MB.
                                    var delta = b - fileReported;
                                    fileReported = b;
                                    // Interlocked keeps the shared byte total consistent across
                                    // concurrent workers without taking the lock.
                                    var total0 = Interlocked.Add(ref bytesDone, delta);
                                    int ok0, fail0;
                                    // The file counters are read under the same lock that writes
                                    // them. "+1" labels the file that is still in flight.
                                    lock (sync) { ok0 = ok; fail0 = fail; }
                                    _jobs.ReportTransferBytes(jobId, ok0 + fail0, $"Uploading {ok0 + fail0 + 1}/{total} files", total, total0, totalBytes);
                                });

                                // The file's length at open time is passed as the upload size, and
                                // the returned item id is recorded in the success result.
                                var (createdId, _) = await _uploader.UploadAsync(
                                    driveId,
                                    destParentId,
                                    item.FileName,
                                    fs,
                                    fs.Length,
                                    per,
                                    ct2);
                                // This records the parent folder the file actually went to, which
                                // can be a folder created above.
                                uploaded = new TransferItemSuccess(item.FileName, item.LocalPath, item.FileName, createdId, destParentId);
                                success = true;
                            }, c),
                        c);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Hide HTTP request metadata (config tenant id from /organization/{id})
                        // from log sinks; keep "Forbidden" + Graph code/inner message visible.
                        var safeMessage = GraphExceptionSanitizer.Summarize(ex);
                        _logger.LogWarning("Upload failed for {Name}: {Error}", item.FileName, safeMessage);
                        try
                        {
                            onItemFailed?.Invoke(new TransferItemFailure(
                                item.FileName, item.LocalPath, item.FileName, safeMessage, false));
                        }
                        catch
                        {
                            // swallow - must not mask the upload loop
                        }
                    }

                    int okSnap, failSnap;
                    string checkpointJson;
                    lock (sync)
                    {
                        if (success)
                        {
                            // Completion is keyed by local path, the same key the resume filter
                            // and the byte pre-count use.
                            completed.Add(item.LocalPath);
                            ok++;
                        }
                        else
                        {
                            fail++;
                        }

                        okSnap = ok;
                        failSnap = fail;
                        checkpointJson = Serialize(completed, okSnap, failSnap, total);
                    }

                    if (uploaded is not null)
                    {
                        // Unlike the failure callback, this one runs without a try/catch, so an
                        // exception from it escapes the worker.
                        onItemSucceeded?.Invoke(uploaded);
                    }

                    _jobs.ReportProgressWithCheckpoint(jobId, okSnap + failSnap, $"Uploading… {okSnap + failSnap}/{total} files", total, checkpointJson,
                        Interlocked.Read(ref bytesDone), totalBytes);
                });

            // Unlike DownloadAsync, this compares against zero, and ok includes resumed
            // completions. A resumed job with 2 earlier successes whose 3 remaining files all fail
            // does not throw.
            if (ok == 0 && total > 0)
            {
                throw new InvalidOperationException("All files failed to upload");
            }
        }
        catch (OperationCanceledException)
        {
            cancelled = true;
            throw;
        }
        finally
        {
            if (!cancelled)
            {
                // The staging folder is only removed when the run was not cancelled. It is also
                // removed after the all-failed exception.
                if (!string.IsNullOrEmpty(request.StagingDir))
                {
                    TryDeleteStaging(request.StagingDir);
                }

                onComplete?.Invoke(ok, fail);
            }
        }
    }

    /// <summary>
    /// Deletes the staging folder recursively. Failures are logged and not rethrown, so cleanup
    /// cannot replace the run's own result.
    /// </summary>
    private void TryDeleteStaging(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete upload staging dir");
        }
    }

    /// <summary>
    /// Lists every file under the folder, recursively. Each file's remote folder is its directory
    /// relative to the folder's parent, so the top folder itself is recreated remotely. For
    /// example, with C:\data\photos and file C:\data\photos\2020\a.jpg, the relative folder is
    /// "photos/2020".
    /// </summary>
    private static List<UploadItem> EnumerateUploadFolderItems(string folderPath, string? parentPath, string destParentId)
    {
        var absolute = Path.GetFullPath(folderPath);
        // A blank parentPath is derived the same way StartUploadFolderAsync derives it.
        var parent = string.IsNullOrWhiteSpace(parentPath)
            ? Directory.GetParent(absolute)?.FullName ?? Path.GetPathRoot(absolute) ?? absolute
            : Path.GetFullPath(parentPath);

        return Directory.EnumerateFiles(absolute, "*", SearchOption.AllDirectories)
            .Select(path =>
            {
                var localPath = Path.GetFullPath(path);
                // For a file directly under the parent, GetDirectoryName returns an empty string,
                // which normalizes to "" and maps to the root parent id.
                var parentFolder = Path.GetDirectoryName(Path.GetRelativePath(parent, localPath));
                return new UploadItem
                {
                    LocalPath = localPath,
                    DestParentId = destParentId,
                    FileName = Path.GetFileName(localPath),
                    RelativeFolderPath = NormalizeRelativeFolderPath(parentFolder)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Resolves a relative folder path to a remote item id, one segment at a time. It reuses cached
    /// ids, then existing child folders found by name, and creates folders only when they are
    /// missing. Every id it resolves is cached under its partial path, so later calls skip those
    /// lookups.
    /// </summary>
    private async Task<string> EnsureRemoteFolderAsync(
        string driveId,
        string rootParentId,
        string relativeFolderPath,
        Dictionary<string, string> folderIds,
        CancellationToken ct)
    {
        var normalized = NormalizeRelativeFolderPath(relativeFolderPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // Blank paths, and paths reduced to blank by normalization, map straight to the root
            // parent.
            return rootParentId;
        }

        if (folderIds.TryGetValue(normalized, out var existing))
        {
            return existing;
        }

        var currentParentId = rootParentId;
        var currentPath = "";
        // Empty segments are dropped, so "a//b" walks only "a" and "b".
        foreach (var segment in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            currentPath = currentPath.Length == 0 ? segment : $"{currentPath}/{segment}";
            if (folderIds.TryGetValue(currentPath, out var cached))
            {
                currentParentId = cached;
                continue;
            }

            var child = await _drive.GetChildItemByNameAsync(driveId, currentParentId, segment, ct);
            // An existing folder with this name is reused instead of being created again.
            if (child is not null && child.Value.IsFolder && !string.IsNullOrEmpty(child.Value.ItemId))
            {
                currentParentId = child.Value.ItemId;
                folderIds[currentPath] = currentParentId;
                continue;
            }

            if (child is not null && !child.Value.IsFolder)
            {
                // A file occupying the name stops the whole upload, because no folder can exist at
                // that path.
                throw new InvalidOperationException(
                    $"Cannot create upload folder '{currentPath}' because a file named '{segment}' already exists.");
            }

            // The "fail" conflict behavior makes creation error out rather than rename when the
            // name appears between the lookup and the create.
            var folder = new Microsoft.Graph.Models.DriveItem
            {
                Name = segment,
                Folder = new Microsoft.Graph.Models.Folder(),
                AdditionalData = new Dictionary<string, object?>
                {
                    ["@microsoft.graph.conflictBehavior"] = "fail"
                }
            };
            var created = await _drive.CreateChildItemAsync(driveId, currentParentId, folder, ct);
            // An empty id would corrupt the cache and the child uploads, so it is treated as an
            // error.
            if (string.IsNullOrEmpty(created.ItemId))
            {
                throw new InvalidOperationException($"Graph did not return an id for upload folder '{currentPath}'.");
            }

            currentParentId = created.ItemId;
            folderIds[currentPath] = currentParentId;
        }

        return currentParentId;
    }

    /// <summary>
    /// Turns a relative folder path into '/'-separated segments, each passed through
    /// PathSanitizer.SafeSegment, and drops any segment that ends up empty. "." and blank input
    /// become "". For example, "photos\\2020" becomes "photos/2020".
    /// </summary>
    private static string NormalizeRelativeFolderPath(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath == ".")
        {
            return "";
        }

        var safeSegments = relativePath
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(PathSanitizer.SafeSegment)
            .Where(p => p.Length > 0);
        return string.Join('/', safeSegments);
    }

    /// <summary>
    /// Produces the checkpoint JSON that is sent with progress reports and is later read back by
    /// RunUploadAsync. It is called under the lock, so the completed set is not changing while it
    /// is copied.
    /// </summary>
    private static string Serialize(HashSet<string> completed, int ok, int fail, int total) =>
        JsonSerializer.Serialize(new TransferCheckpoint
        {
            Completed = completed.ToList(),
            Ok = ok,
            Fail = fail,
            Total = total
        }, Json);

    /// <summary>
    /// The same camelCase options are used to write and to read checkpoints, so the property names
    /// round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Returns a file's size in bytes, or 0 when the file is missing or any error occurs while
    /// reading it.
    /// </summary>
    internal static long Len(string p)
    {
        try { return File.Exists(p) ? new FileInfo(p).Length : 0; } catch { return 0; }
    }
}
