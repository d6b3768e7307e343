using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using FenneRia.Messaging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Orchestration;

public class JobService : IJobService
{
    // Freshness window for reusing a recently completed job (FindActiveOrRecentJob).
    public const int DefaultIndexTtlMinutes = 60;

    private readonly IJobRepository _jobRepo;
    private readonly ISiteRepository _siteRepo;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IMessagingService _messaging;
    private readonly ILogger<JobService> _logger;
    private readonly IUserService? _userService;
    private readonly ISettingsService? _settings;
    // Set true by ShutdownAsync. Beyond draining the worker pool, it gates new
    // work at the entry points (EnqueueWork/CreateJobAsync/CreateUmbrellaJob/ResumeJobAsync)
    // so no job is accepted mid-shutdown.
    private volatile bool _shuttingDown;
    // Set by QuiesceTenantSessionAsync while a sign-out or tenant switch runs: the same entry
    // points refuse new work until ResumeTenantSession clears it.
    private volatile bool _quiesced;

    // ---- Execution engine: admission gate + bounded worker pool ----

    private record JobContext(
        CancellationTokenSource Cts,
        string DriveId,
        JobType JobType,
        bool Silent,
        string SiteId,
        string ListId,
        string SiteName,
        string LibraryName)
    {
        public bool IsMetadataScan { get; set; }

        // Cooperative pause. Set by PauseJobByUserAsync with the job left
        // active; the execution observes the cancellation and commits Paused
        // (CommitPausedAsync).
        // Volatile: read/written across threads (execution vs API caller).
        private volatile bool _pauseRequested;
        public bool PauseRequested
        {
            get => _pauseRequested;
            set => _pauseRequested = value;
        }

        // When the pause was requested; used for the quiesce-time log at commit.
        public DateTime? PauseRequestedAtUtc { get; set; }

        // Dedup fingerprint of the running job; FindActiveJob matches admissions against it.
        public string? DedupKey { get; set; }
    }

    private readonly ConcurrentDictionary<string, JobContext> _activeJobs = new();
    private readonly object _indexLock = new(); // guards the (compound) has-active-job check-then-act, not single map ops
    private readonly SemaphoreSlim _admitGate = new(1, 1); // serializes the admission check-then-act
    private const int DefaultConcurrency = 5; // cap before the setting loads
    private readonly Channel<Func<Task>> _jobQueue = Channel.CreateUnbounded<Func<Task>>();
    private readonly List<CancellationTokenSource> _workers = new(); // live worker cancellation tokens, one per worker
    private readonly object _workerLock = new(); // guards _workers resizing and _poolStarted
    private readonly CancellationTokenSource _poolShutdown = new(); // linked into every worker token so shutdown drains the pool
    private bool _poolStarted; // pool lazily created on first EnqueueWork so tests never pay for unused workers
    private readonly ConcurrentDictionary<string, RateTracker> _rates = new();
    private readonly ConcurrentDictionary<string, ProgressThrottleState> _progressThrottles = new();
    private readonly ConcurrentDictionary<string, byte> _terminalProgressClosed = new();

    private readonly Lazy<Dictionary<JobType, IJobFactory>> _factories;

    public JobService(
        IJobRepository jobRepo,
        ISiteRepository siteRepo,
        IDriveIndexRepository driveIndex,
        IMessagingService messaging,
        ILogger<JobService> logger,
        IUserService? userService = null,
        ISettingsService? settings = null,
        // Optional so callers that never resume or dedup jobs can omit them;
        // a type with no factory throws when it is rehydrated.
        IEnumerable<IJobFactory>? factories = null,
        // Fallback: factories resolve from DI on first use.
        IServiceProvider? serviceProvider = null)
    {
        _jobRepo = jobRepo;
        _siteRepo = siteRepo;
        _driveIndex = driveIndex;
        _messaging = messaging;
        _logger = logger;
        _userService = userService;
        _settings = settings;
        // Explicit factories take precedence over DI, and the lookup is deferred until first use.
        // When several factories claim one type, the first one wins.
        _factories = new Lazy<Dictionary<JobType, IJobFactory>>(() => (factories ?? serviceProvider?.GetServices<IJobFactory>() ?? [])!
            .GroupBy(f => f.Type)
            .ToDictionary(g => g.Key, g => g.First()));
    }

    // All job work flows through one queue drained by N long-lived workers.
    public void EnqueueWork(string jobId, Func<Task> work)
    {
        if (_shuttingDown) { _logger.LogDebug("EnqueueWork rejected — shutting down"); return; }
        EnsurePoolStarted();
        // Queued → (worker pickup) → Running: publish the Running transition
        // when a worker picks the work up.
        var job = work;
        // The token is read when a worker picks the item up, not when it is enqueued. A job
        // cancelled or paused while it waited in the queue then skips the Running publish and goes
        // straight into its own cancellation handling.
        work = async () =>
        {
            // An id with no active entry gets CancellationToken.None, which is never cancelled.
            // PublishLifecycle then returns early because the entry is missing.
            if (!GetCancellationToken(jobId).IsCancellationRequested)
                PublishLifecycle(jobId, JobStatus.Running, "Starting…");
            await job();
        };
        // Unbounded channel: the write cannot be rejected, but guard a closed
        // channel defensively anyway.
        if (!_jobQueue.Writer.TryWrite(work))
            _logger.LogWarning("Job queue write failed — work dropped (job {JobId})", jobId);
    }

    // Lifecycle progress event (Running on start, Pausing on a pause request,
    // Queued on reactivation) — bypasses the progress throttle.
    private void PublishLifecycle(string jobId, JobStatus status, string message)
    {
        if (!_activeJobs.TryGetValue(jobId, out var jobCtx)) return;
        _messaging.PublishAsync(new JobProgressMessage(
            jobId, jobCtx.JobType.ToString(), jobCtx.DriveId,
            jobCtx.SiteId, jobCtx.SiteName, jobCtx.LibraryName,
            status.ToString(), 0,
            null, message, jobCtx.Silent, null, null, false, null));
    }

    // Resizes the worker pool to n, clamped to 1..32.
    public void SetJobConcurrency(int n)
    {
        lock (_workerLock)
        {
            // Marking the pool started here stops a later EnsurePoolStarted from resizing to the
            // setting and undoing an explicit size.
            _poolStarted = true; // never lazily start after an explicit sizing
            ApplyConcurrency(Math.Clamp(n, 1, 32));
        }
    }

    // Starts the pool at the configured cap on first use. The cap comes from
    // the global "jobConcurrency" setting. Tests that never call
    // SetJobConcurrency nor EnqueueWork never start the pool at all.
    private void EnsurePoolStarted()
    {
        // Double-checked: the unlocked read skips the lock once the pool is running, and the
        // locked re-check stops two first callers from both starting it.
        if (_poolStarted) return;
        lock (_workerLock)
        {
            if (_poolStarted) return;
            int cap = DefaultConcurrency;
            // A failing or absent settings service falls back to 5. Any value is clamped to 1..32.
            try { cap = _settings?.GetInt("jobConcurrency", DefaultConcurrency) ?? DefaultConcurrency; }
            catch (Exception ex) { _logger.LogDebug(ex, "Job concurrency setting unavailable — using default"); }
            ApplyConcurrency(Math.Clamp(cap, 1, 32));
            _poolStarted = true;
        }
    }

    private void ApplyConcurrency(int n)
    {
        // Must be called under _workerLock.
        while (_workers.Count < n)
        {
            var cts = CancellationTokenSource.CreateLinkedTokenSource(_poolShutdown.Token);
            _workers.Add(cts);
            _ = WorkerLoopAsync(cts.Token); // never awaited — worker runs for the pool's lifetime
        }

        while (_workers.Count > n)
        {
            // Cancel the last worker's token; that worker finishes any currently-executing item
            // and then exits its loop cleanly (it checks cancellation in its read step).
            int last = _workers.Count - 1;
            var cts = _workers[last];
            _workers.RemoveAt(last);
            // The source is not disposed here. Cancel can still race a shutdown that disposed the
            // linked source.
            try { cts.Cancel(); } catch (ObjectDisposedException) { /* raced with shutdown — pool dying */ }
        }

        _logger.LogDebug("Job worker pool sized to {N}", n);
    }

    private async Task WorkerLoopAsync(CancellationToken token)
    {
        try
        {
            // The loop ends on this worker's own cancellation (a shrink), on the linked pool token
            // (shutdown), or once the writer is completed and drained. Items still queued when the
            // token fires are not executed.
            await foreach (var item in _jobQueue.Reader.ReadAllAsync(token))
            {
                // One failing item must not kill the worker. The exception is logged and the
                // worker moves on to the next item.
                try { await item(); }
                catch (Exception ex) { _logger.LogError(ex, "Job worker item threw"); }
            }
        }
        catch (OperationCanceledException) { /* pool shutdown or shrink */ }
    }

    public (string SiteId, string ListId, string SiteName, string LibraryName) LookupSiteContextPublic(string driveId)
        => LookupSiteContext(driveId);

    private (string SiteId, string ListId, string SiteName, string LibraryName) LookupSiteContext(string driveId)
        => _siteRepo.GetSiteContext(driveId);

    public async Task<(string JobId, JobStatus Status)> ResumeJobAsync(string jobId)
    {
        if (_shuttingDown) throw new InvalidOperationException("Application is shutting down — no new jobs accepted");
        if (_quiesced) throw new InvalidOperationException("A sign-out or tenant switch is under way — no new jobs accepted");

        var job = _jobRepo.GetJobRecord(jobId)
            ?? throw new KeyNotFoundException($"Job {jobId} not found");

        // Pausing means the execution has observed the cancel but is still
        // draining: resuming now would start a second execution against the
        // same job while the old one is still running. The caller retries
        // when the job lands Paused.
        if (job.Status == JobStatus.Pausing)
        {
            _logger.LogInformation("Resume rejected for job {JobId}: still pausing (execution has not quiesced)", jobId);
            throw new InvalidOperationException($"Job {jobId} is still pausing — wait for it to finish stopping, then resume");
        }

        if (job.Status != JobStatus.Failed && job.Status != JobStatus.Paused)
            throw new InvalidOperationException($"Cannot resume job with status '{job.Status}'");

        // Rehydrate the descriptor (validates the request shape).
        var type = NormalizeType(job.JobType);
        var job2 = RehydrateOrThrow(job, type);
        // AdmitAsync may return a different id. It does so when an active job with the same dedup
        // key exists, and the resumed row is cancelled in its favour.
        var livingId = await AdmitAsync(job.JobType, job.DriveId, job2.DedupKey, job, () => job2).ConfigureAwait(false);
        // The row's own id coming back means it was requeued (Queued). Any other id is the job
        // already doing the work (Running). A null id is reported as this id with Running.
        return livingId == jobId ? (jobId, JobStatus.Queued) : (livingId ?? jobId, JobStatus.Running);
    }

    public (string JobId, JobStatus Status) ResumeJob(string jobId) => ResumeJobAsync(jobId).GetAwaiter().GetResult();

    // Batch resume. Each resume is independent (its own CTS / queue entry) and
    // ResumeJobAsync returns immediately, so the per-job work runs concurrently
    // through the worker queue. Not-resumable ids are skipped. Returns how many
    // were resumed.
    public async Task<int> ResumeJobsAsync(IReadOnlyList<string> jobIds)
    {
        if (jobIds.Count == 0) return 0;

        int resumed = 0;
        foreach (var id in jobIds)
        {
            try
            {
                await ResumeJobAsync(id).ConfigureAwait(false);
                resumed++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Bulk resume failed for {JobId}", id);
            }
        }
        return resumed;
    }

    // scopePath: the folder the caller wants this job scoped to, stored in the job row.
    public async Task<string> CreateJobAsync(JobType jobType, string driveId, bool silent = false, string? requestJson = null, string? filePath = null, string? fileName = null, string? scopePath = null, string? createdByUserId = null)
    {
        // Refuse new jobs once shutdown has started.
        if (_shuttingDown) throw new InvalidOperationException("Application is shutting down — no new jobs accepted");
        if (_quiesced) throw new InvalidOperationException("A sign-out or tenant switch is under way — no new jobs accepted");

        // Attribute the job to the explicit caller user when provided (background
        // callers have no request user), else the current request identity, else "system".
        string attributedUserId = createdByUserId ?? _userService?.EnsureCurrentUser() ?? "system";
        var jobId = await _jobRepo.CreateJobAsync(jobType, driveId, filePath, fileName, requestJson, scopePath, silent, attributedUserId).ConfigureAwait(false);
        var cts = new CancellationTokenSource();
        // Clears any closed mark left under this id, so reports for the new job are not dropped.
        _terminalProgressClosed.TryRemove(jobId, out _); // a fresh job instance is open for progress

        var ctx = LookupSiteContext(driveId);
        _activeJobs[jobId] = new JobContext(cts, driveId, jobType, silent, ctx.SiteId, ctx.ListId, ctx.SiteName, ctx.LibraryName);

        _messaging.PublishAsync(new JobProgressMessage(
            jobId, jobType.ToString(), driveId,
            ctx.SiteId, ctx.SiteName, ctx.LibraryName,
            JobStatus.Queued.ToString(), 0,
            null, "Queued", silent, null, null, false, null));

        // "(unmapped library)" covers drives with no known library name.
        var library = string.IsNullOrWhiteSpace(ctx.LibraryName) ? "(unmapped library)" : ctx.LibraryName;
        // Silent jobs log their creation at DEBUG, others at INFORMATION.
        if (silent) _logger.LogDebug("Job {JobId} created: type={Type}, library={Library}, silent=true", jobId, jobType, library);
        else _logger.LogInformation("Job {JobId} created: type={Type}, library={Library}", jobId, jobType, library);
        return jobId;
    }

    public string CreateJob(JobType jobType, string driveId, bool silent = false, string? requestJson = null, string? filePath = null, string? fileName = null, string? scopePath = null, string? createdByUserId = null) => CreateJobAsync(jobType, driveId, silent, requestJson, filePath, fileName, scopePath, createdByUserId).GetAwaiter().GetResult();

    // Umbrella job. Registers an _activeJobs entry for an orchestration job that
    // has NO jobs-table row of its own, so the returned jobId resolves for
    // progress, cancellation and completion. Progress events carry the umbrella
    // id, and the context has empty drive/site fields.
    public string CreateUmbrellaJob(JobType jobType, string? requestJson = null)
    {
        if (_shuttingDown) throw new InvalidOperationException("Application is shutting down — no new jobs accepted");
        if (_quiesced) throw new InvalidOperationException("A sign-out or tenant switch is under way — no new jobs accepted");

        var umbrellaId = Guid.NewGuid().ToString("N");
        var cts = new CancellationTokenSource();
        // The scope label (Tenant/Site) derived from the request is carried in
        // the list and site-name slots.
        var (_, umbrellaScopeLabel) = ParseUmbrellaScope(requestJson);
        // The scope label goes into the context's ListId slot. The Queued event below carries it
        // in the site-name position.
        _activeJobs[umbrellaId] = new JobContext(cts, "", jobType, false, "", umbrellaScopeLabel ?? "", "", "");
        _terminalProgressClosed.TryRemove(umbrellaId, out _);
        // AuthoringWorker umbrellas publish no Queued event.
        if (jobType != JobType.AuthoringWorker) _messaging.PublishAsync(new JobProgressMessage(
            umbrellaId, jobType.ToString(), "",
            "", umbrellaScopeLabel ?? "", "",
            JobStatus.Queued.ToString(), 0,
            null, "Starting", false, null, null, false, null));

        // Umbrella creation facts at DEBUG.
        _logger.LogDebug("Umbrella job {JobId} created: type={Type}", umbrellaId, jobType);
        return umbrellaId;
    }

    // Derive the scope label for an umbrella job from its request: siteCount >= 2
    // is Tenant, siteCount == 1 is Site; no (or unparsable) field gives no label.
    private static (int? SiteCount, string? ScopeLabel) ParseUmbrellaScope(string? requestJson)
    {
        if (string.IsNullOrWhiteSpace(requestJson)) return (null, null);
        try
        {
            using var d = JsonDocument.Parse(requestJson);
            int? siteCount = d.RootElement.TryGetProperty("siteCount", out var s)
                             && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var n)
                ? n
                : null;
            // A siteCount of 0, a negative one, or a non-integer gives no label.
            return (siteCount, siteCount is > 1 ? TaskScopeLabels.Tenant
                           : siteCount is 1 ? TaskScopeLabels.Site
                           : null);
        }
        catch { return (null, null); }
    }

    // Every caller describes its fan-out as [IJob]. Drive-scoped jobs admit
    // through AdmitAsync (dedup-aware); tenant-level jobs create their umbrella
    // and run directly. Returns the ids of the jobs that will report progress
    // for this call — started, living (reused/resumed).
    public async Task<IReadOnlyList<string>> QueueJobsAsync(IReadOnlyList<IJob> jobs)
    {
        var ids = new List<string>(jobs.Count);
        foreach (var job in jobs)
        {
            if (string.IsNullOrEmpty(job.DriveId))
            {
                var umbrellaId = CreateUmbrellaJob(job.Type, job.ToRequestJson());
                RunJob(umbrellaId, job, tenantLevel: true, resumeCheckpoint: null, seedProgress: 0);
                ids.Add(umbrellaId);
            }
            else
            {
                var id = await AdmitAsync(job.Type, job.DriveId, job.DedupKey, resumeRecord: null, () => job).ConfigureAwait(false);
                if (id != null) ids.Add(id); // null = the builder produced no job
            }
        }
        return ids;
    }

    // Sync bridge keeps test call sites ergonomic; the API/CLI surface awaits the async variant.
    public IReadOnlyList<string> QueueJobs(params IReadOnlyList<IJob> jobs) => QueueJobsAsync(jobs).GetAwaiter().GetResult();

    // Narrow admission for drive-scoped jobs with no resume record — returns the living jobId.
    public Task<string> DispatchDriveJobAsync(JobType type, string driveId, string dedupKey, Func<IJob> buildFresh)
        => AdmitAsync(type, driveId, dedupKey, resumeRecord: null, buildFresh);

    // MetadataScan shares the Scan factory and dedup space.
    private static JobType NormalizeType(JobType type)
        => type == JobType.MetadataScan ? JobType.Scan : type;

    // Admission: with no dedup key the job simply runs (resumed or fresh). With a
    // key, the check-then-act runs under _admitGate: an active job with the same
    // key is reused; otherwise a resumable paused job with the same key is
    // resumed (and its paused duplicates cancelled); otherwise a fresh job runs.
    private async Task<string?> AdmitAsync(JobType type, string? driveId, string? dedupKey,
        JobRecord? resumeRecord, Func<IJob> buildJob)
    {
        var normalizedType = NormalizeType(type);
        if (string.IsNullOrEmpty(dedupKey))
        {
            if (resumeRecord != null)
                return await RunResumeAsync(buildJob(), resumeRecord, normalizedType).ConfigureAwait(false);
            var fresh = buildJob();
            return fresh == null ? null : await CreateAndRunAsync(fresh).ConfigureAwait(false);
        }

        // This is a SemaphoreSlim rather than a lock because the critical section awaits row
        // creation, resume and cancellation. Every keyed admission is serialized end to end, so
        // two callers with the same key can never both create a job.
        await _admitGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // DedupKey is assigned just after the context is registered
            // (CreateAndRunAsync/RunResumeAsync). That gap stays closed only because every keyed
            // admission runs under _admitGate; an admission outside the gate could miss a job that
            // was just created.
            var activeId = FindActiveJob(dedupKey);
            if (activeId != null)
            {
                // A resume aimed at a duplicate of a running job retires the resumed row.
                if (resumeRecord != null && resumeRecord.JobId != activeId)
                    await CancelJobAsync(resumeRecord.JobId).ConfigureAwait(false);
                return activeId;
            }

            // An explicit resume record takes precedence over searching for a paused duplicate.
            var resumable = resumeRecord ?? FindResumable(driveId, dedupKey);
            if (resumable != null)
            {
                var resumableType = NormalizeType(resumable.JobType);
                // For an explicit resume the caller's builder already holds the rehydrated
                // descriptor. A row found by search has to be rehydrated here.
                var job = resumeRecord != null ? buildJob() : RehydrateOrThrow(resumable, resumableType);
                var resumedId = await RunResumeAsync(job, resumable, resumableType).ConfigureAwait(false);
                // Runs after the resume so the kept id is known. Every other paused row with the
                // same key is cancelled, leaving one row per key.
                await CancelSiblingDuplicatesAsync(driveId, dedupKey, resumedId).ConfigureAwait(false);
                return resumedId;
            }

            // A builder may return null; that admits nothing and yields a null id.
            var created = buildJob();
            return created == null ? null : await CreateAndRunAsync(created).ConfigureAwait(false);
        }
        finally
        {
            _admitGate.Release();
        }
    }

    private string? FindActiveJob(string dedupKey)
    {
        foreach (var kvp in _activeJobs)
        {
            if (kvp.Value.DedupKey == dedupKey)
                return kvp.Key;
        }
        return null;
    }

    /// <summary>
    /// Rows paused by a shutdown timeout (ApplicationExit) are never picked up by dedup matching.
    /// They can still be resumed explicitly by id.
    /// </summary>
    private JobRecord? FindResumable(string? driveId, string dedupKey)
        => GetResumableScanJobs(driveId, 100)
            .FirstOrDefault(r => r.FailureReason != JobFailureReason.ApplicationExit && DedupKeyOf(r) == dedupKey);

    private async Task CancelSiblingDuplicatesAsync(string? driveId, string dedupKey, string keep)
    {
        foreach (var record in GetResumableScanJobs(driveId, 100))
        {
            if (record.JobId == keep || record.FailureReason == JobFailureReason.ApplicationExit || DedupKeyOf(record) != dedupKey)
                continue;
            await CancelJobAsync(record.JobId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// This rehydrates every candidate row to learn its key. A type with no factory yields null and
    /// therefore never matches a non-empty key.
    /// </summary>
    private string? DedupKeyOf(JobRecord record)
    {
        if (!_factories.Value.TryGetValue(NormalizeType(record.JobType), out var factory))
            return null;
        return factory.Rehydrate(record).DedupKey;
    }

    private IJob RehydrateOrThrow(JobRecord record, JobType normalizedType)
    {
        if (!_factories.Value.TryGetValue(normalizedType, out var factory))
            throw new InvalidOperationException($"Job type {normalizedType} cannot be resumed");
        return factory.Rehydrate(record);
    }

    // Mint a NEW execution: create the DB row, track the CTS, then run it.
    private async Task<string> CreateAndRunAsync(IJob job)
    {
        var jobId = await CreateJobAsync(job.Type, job.DriveId, job.Silent, job.ToRequestJson(), fileName: job.FileName).ConfigureAwait(false);
        if (_activeJobs.TryGetValue(jobId, out var jctx)) jctx.DedupKey = job.DedupKey;
        RunJob(jobId, job, tenantLevel: false, resumeCheckpoint: null, seedProgress: 0);
        return jobId;
    }

    // Reactivate an existing (paused/failed) job row and run it via the descriptor.
    private async Task<string> RunResumeAsync(IJob job, JobRecord record, JobType normalizedType)
    {
        ReactivateJob(record.JobId, record.DriveId, normalizedType, record.Silent != 0);
        if (_activeJobs.TryGetValue(record.JobId, out var rctx)) rctx.DedupKey = job.DedupKey;
        // The ApplicationExit marker is cleared on an explicit resume so the row is matchable by
        // dedup again.
        if (record.FailureReason == JobFailureReason.ApplicationExit)
            await _jobRepo.ClearFailureReasonForJobsAsync([record.JobId]).ConfigureAwait(false);

        // An empty DriveId marks an umbrella. Seeding with the row's progress makes the running
        // total continue from where the pause left off rather than restart at 0.
        RunJob(record.JobId, job, string.IsNullOrEmpty(record.DriveId), record.CheckpointJson, record.Progress);
        _logger.LogInformation("Job {JobId} resumed via {Type} factory", record.JobId, normalizedType);
        return record.JobId;
    }

    // Queues the job's execution: a cancellation commits Paused (or fails an
    // umbrella), an error fails the job, a normal return completes it.
    private void RunJob(string jobId, IJob job, bool tenantLevel, string? resumeCheckpoint, int seedProgress)
    {
        var ct = GetCancellationToken(jobId);
        var ctx = new JobExecContext(this, jobId, ct, tenantLevel, resumeCheckpoint, job.ProgressType, seedProgress);
        EnqueueWork(jobId, async () =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                await job.ExecuteAsync(ctx, ct);
            }
            catch (OperationCanceledException)
            {
                // Already finalized elsewhere (e.g. cancelled by the user) — nothing to commit.
                if (!_activeJobs.ContainsKey(jobId) || GetJobRecord(jobId)?.Status == JobStatus.Cancelled)
                    return;
                if (tenantLevel)
                {
                    // Umbrellas have no row to hold a Paused state, so a cancellation ends them as
                    // failed.
                    FailUmbrellaJob(jobId, "Cancelled", JobFailureReason.Cancelled);
                    return;
                }
                // Any other cancellation of a drive job, including one from ShutdownAsync, commits
                // Paused. It uses the last checkpoint the execution reported, or null if none was
                // reported.
                await CommitPausedAsync(jobId, checkpointJson: ctx.LastCheckpoint).ConfigureAwait(false);
                return;
            }
            catch (Exception ex)
            {
                if (tenantLevel)
                    FailUmbrellaJob(jobId, ex.Message, JobFailureReason.ErrorCaught);
                else
                    await FailJobAsync(jobId, ex.Message, JobFailureReason.ErrorCaught).ConfigureAwait(false);
                return;
            }

            if (tenantLevel)
                CompleteUmbrellaJob(jobId);
            else
                await CompleteJobAsync(jobId).ConfigureAwait(false);
        });
    }

    // Umbrella progress: UI-only (no durable write — umbrellas have no row).
    public Task ReportUmbrellaProgress(string jobId, int progress, string? message, int? estimatedTotal = null)
    {
        if (!_activeJobs.TryGetValue(jobId, out var ctx)) return Task.CompletedTask;
        var snapshot = new ProgressSnapshot(
            progress,
            estimatedTotal,
            message,
            "items",
            null,
            null,
            null,
            new JobProgressMessage(
                jobId,
                ctx.JobType.ToString(),
                ctx.DriveId,
                ctx.SiteId,
                ctx.SiteName,
                ctx.LibraryName,
                (ctx.PauseRequested ? JobStatus.Pausing : JobStatus.Running).ToString(),
                progress,
                estimatedTotal,
                message,
                ctx.Silent,
                null,
                null,
                false,
                null));

        PublishProgressThrottled(jobId, snapshot, durable: false);
        return Task.CompletedTask;
    }

    // Closes the umbrella's _activeJobs entry and emits JobCompleteMessage so
    // the UI sees the completion.
    public void CompleteUmbrellaJob(string jobId, int? finalCount = null)
    {
        // The job is marked closed before the flush, so concurrent PublishProgress calls are
        // dropped instead of racing the completion event. The mark is removed only after the
        // active entry is gone.
        _terminalProgressClosed.TryAdd(jobId, 0);
        // Pending throttled progress publishes BEFORE the completion event below.
        FlushPendingProgressAsync(jobId).GetAwaiter().GetResult();
        _rates.TryRemove(jobId, out _);
        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            ctx.Cts.Dispose();
            _logger.LogDebug("Umbrella job {JobId} completed: type={Type}, count={Count}", jobId, ctx.JobType, finalCount);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Completed.ToString(), finalCount, null));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
    }

    public void FailUmbrellaJob(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        FlushPendingProgressAsync(jobId).GetAwaiter().GetResult();
        _rates.TryRemove(jobId, out _);
        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            ctx.Cts.Dispose();
            _logger.LogWarning("Umbrella job {JobId} failed: type={Type}, error={Error}", jobId, ctx.JobType, error);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Failed.ToString(), null, error));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
    }

    // Display-only: tag the job's progress as metadata-scan. JobContext is a
    // record; the live instance is mutated in place, never re-added.
    public void MarkMetadataScan(string jobId)
    {
        if (_activeJobs.TryGetValue(jobId, out var jctx))
            jctx.IsMetadataScan = true;
    }

    public void ReportProgress(string jobId, int progress, string? message, int? estimatedTotal = null)
        => PublishProgress(jobId, progress, estimatedTotal, message, "items", true, null, null, null);

    public void UpdateCheckpoint(string jobId, int progress, string checkpointJson)
        => _jobRepo.EnqueueUpdateJobStatus(jobId, JobStatus.Running, progress, null, null, checkpointJson);

    public void ReportProgressWithCheckpoint(string jobId, int progress, string? message, int? estimatedTotal, string? checkpointJson, long? bytesTransferred = null, long? totalBytes = null)
        => PublishProgress(jobId, progress, estimatedTotal, message, "files", true, checkpointJson, bytesTransferred, totalBytes);

    public void ReportTransferBytes(string jobId, int progress, string? message, int? estimatedTotal, long bytesTransferred, long totalBytes)
        => PublishProgress(jobId, progress, estimatedTotal, message, "files", false, null, bytesTransferred, totalBytes);

    public void ReportTransientProgress(string jobId, int progress, string? message, int? estimatedTotal = null)
        => PublishProgress(jobId, progress, estimatedTotal, message, "items", false, null, null, null);

    // Single progress chokepoint: every job progress report funnels through here
    // into the throttled publisher. Reports after a terminal close are dropped.
    private void PublishProgress(string jobId, long cumulative, int? estimatedTotal, string? message, string unit, bool durable, string? checkpointJson, long? bytesTransferred, long? totalBytes)
    {
        // The cumulative total is a long and is clamped for the int message field. For example,
        // 3,000,000,000 is sent as 2,147,483,647.
        int progress = (int)Math.Min(int.MaxValue, cumulative);
        // These reports are dropped silently. Neither path may recreate throttle or rate state
        // once the job has closed.
        if (_terminalProgressClosed.ContainsKey(jobId)) return;
        if (!_activeJobs.TryGetValue(jobId, out var ctx)) return;

        var (rate, eta) = ComputeRateEta(jobId, cumulative, estimatedTotal);
        var payload = new JobProgressMessage(
            jobId, ctx.JobType.ToString(), ctx.DriveId,
            ctx.SiteId, ctx.SiteName, ctx.LibraryName,
            (ctx.PauseRequested ? JobStatus.Pausing : JobStatus.Running).ToString(), progress,
            estimatedTotal, message, ctx.Silent, bytesTransferred, totalBytes, ctx.IsMetadataScan,
            rate, eta, unit);
        var snapshot = new ProgressSnapshot(progress, estimatedTotal, message, unit, checkpointJson, bytesTransferred, totalBytes, payload);
        PublishProgressThrottled(jobId, snapshot, durable);
    }

    // Report throttling: at most one UI publish per 250ms window and one durable
    // status write per 500ms window per job, with the latest value flushed at
    // completion/fail/pause/cancel so nothing final is lost.
    private static readonly TimeSpan ProgressUiInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ProgressDurableInterval = TimeSpan.FromMilliseconds(500);

    private sealed record ProgressSnapshot(
        int Progress,
        int? EstimatedTotal,
        string? Message,
        string Unit,
        string? CheckpointJson,
        long? BytesTransferred,
        long? TotalBytes,
        JobProgressMessage MessagePayload);

    // Per-job throttle state. Terminal transitions flush and close it
    // (FlushPendingProgressAsync) before their own event is published.
    private sealed class ProgressThrottleState
    {
        public ProgressSnapshot? PendingUi;
        public ProgressSnapshot? PendingDurable;
        public bool UiFlushScheduled;
        public bool DurableFlushScheduled;
        public bool Closed; // set by flush; late timers and late callbacks no-op
        public readonly object Gate = new();
        public DateTime LastUiPublish = DateTime.MinValue;
        public DateTime LastDurableWrite = DateTime.MinValue;
    }

    private void PublishProgressThrottled(string jobId, ProgressSnapshot snapshot, bool durable)
    {
        // GetOrAdd can recreate state after a flush removed it. Closing through
        // _terminalProgressClosed is what keeps late reports out.
        var state = _progressThrottles.GetOrAdd(jobId, _ => new ProgressThrottleState());
        ProgressSnapshot? publishNow = null;
        ProgressSnapshot? writeNow = null;
        TimeSpan? scheduleUi = null;
        TimeSpan? scheduleDurable = null;
        var now = DateTime.UtcNow;
        lock (state.Gate)
        {
            if (state.Closed) return; // terminal already flushed and closed — late value is superseded by it
            var uiElapsed = now - state.LastUiPublish;
            // The first report always publishes, because LastUiPublish starts at MinValue.
            // Example: a report at t=0 publishes. A report at t=100ms is parked, and a flush is
            // armed for 250−100=150ms, which publishes only the newest value parked by then.
            if (uiElapsed >= ProgressUiInterval)
            {
                state.LastUiPublish = now;
                state.PendingUi = null; // this exact value publishes below — don't republish on flush
                publishNow = snapshot;
            }
            else
            {
                state.PendingUi = snapshot;
                if (!state.UiFlushScheduled)
                {
                    state.UiFlushScheduled = true;
                    scheduleUi = ProgressUiInterval - uiElapsed;
                }
            }
            // A non-durable report never touches the durable slot. Transient and byte reports
            // therefore never write the row.
            if (durable)
            {
                var durableElapsed = now - state.LastDurableWrite;
                if (durableElapsed >= ProgressDurableInterval)
                {
                    state.LastDurableWrite = now;
                    state.PendingDurable = null;
                    writeNow = snapshot;
                }
                else
                {
                    state.PendingDurable = snapshot;
                    if (!state.DurableFlushScheduled)
                    {
                        state.DurableFlushScheduled = true;
                        scheduleDurable = ProgressDurableInterval - durableElapsed;
                    }
                }
            }
        }

        // The publish and the timer scheduling happen outside state.Gate, so no I/O and no
        // scheduler work runs under the lock.
        if (publishNow?.MessagePayload is { } payload) // published outside the lock
            _messaging.PublishAsync(payload);
        if (writeNow != null)
            EnqueueDurableProgress(jobId, writeNow);
        if (scheduleUi is { } delayUi)
            ScheduleUiProgressFlush(jobId, state, delayUi);
        if (scheduleDurable is { } delayDurable)
            ScheduleDurableProgressFlush(jobId, state, delayDurable);
    }

    private void ScheduleUiProgressFlush(string jobId, ProgressThrottleState state, TimeSpan delay)
    {
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            ProgressSnapshot? snap = null;
            lock (state.Gate)
            {
                // The flag is cleared before the publish. A value parked while that publish is
                // still in flight can arm a new timer instead of waiting for one that has already
                // fired.
                state.UiFlushScheduled = false; // re-armable BEFORE publish — fresh values behind in-flight publishes are never stranded
                if (!state.Closed && state.PendingUi != null)
                {
                    snap = state.PendingUi;
                    state.PendingUi = null;
                    // Restarting the window here means a report arriving right after the flush is
                    // parked, not published, so at most one UI publish goes out per window.
                    state.LastUiPublish = DateTime.UtcNow; // the flush publish takes the window
                }
            }
            if (snap?.MessagePayload is { } payload)
                _ = _messaging.PublishAsync(payload);
        }, TaskScheduler.Default);
    }

    private void ScheduleDurableProgressFlush(string jobId, ProgressThrottleState state, TimeSpan delay)
    {
        _ = Task.Delay(delay).ContinueWith(_ =>
        {
            ProgressSnapshot? snap = null;
            lock (state.Gate)
            {
                state.DurableFlushScheduled = false;
                if (!state.Closed && state.PendingDurable != null)
                {
                    snap = state.PendingDurable;
                    state.PendingDurable = null;
                    state.LastDurableWrite = DateTime.UtcNow;
                }
            }
            if (snap != null)
                EnqueueDurableProgress(jobId, snap);
        }, TaskScheduler.Default);
    }

    private JobStatus ProgressStatus(string jobId)
    => _activeJobs.TryGetValue(jobId, out var jctx) && jctx.PauseRequested
            ? JobStatus.Pausing
            : JobStatus.Running;

    private void EnqueueDurableProgress(string jobId, ProgressSnapshot snapshot)
    {
        _jobRepo.EnqueueUpdateJobStatus(
            jobId,
            ProgressStatus(jobId),
            snapshot.Progress,
            snapshot.Message,
            null,
            snapshot.CheckpointJson);
    }

    // Terminal-transition flush: closes the job's throttle state (late timers
    // and callbacks then drop their values), publishes any pending UI value and
    // writes any pending durable value directly, before the caller's terminal
    // event.
    private async Task FlushPendingProgressAsync(string jobId)
    {
        // Removing the state means the next report, if the job is reopened, starts with a fresh
        // window. A job that has no state has nothing pending.
        if (!_progressThrottles.TryRemove(jobId, out var state)) return;
        ProgressSnapshot? ui;
        ProgressSnapshot? durable;
        lock (state.Gate)
        {
            state.Closed = true; // pending/late timer callbacks see this and drop their value
            ui = state.PendingUi;
            durable = state.PendingDurable;
            state.PendingUi = null;
            state.PendingDurable = null;
        }
        if (ui?.MessagePayload is { } payload)
            await _messaging.PublishAsync(payload).ConfigureAwait(false);
        if (durable != null)
        {
            // The durable write is awaited directly, not queued, so it lands before the caller's
            // terminal row update and is not written after it.
            await _jobRepo.UpdateJobStatusAsync(
                jobId, ProgressStatus(jobId), durable.Progress, durable.Message, null, durable.CheckpointJson).ConfigureAwait(false);
        }
    }

    // Rate/ETA: average rate over a sliding 5s window of samples and an ETA
    // derived from it — both null when unknown (unknown never masquerades as 0/s).
    private const double RateWindowSeconds = 5.0;
    private const double MinRateSpanSeconds = 0.25;

    private sealed class RateTracker
    {
        // (time, cumulative) samples; head is the oldest within the window.
        public readonly Queue<(DateTime T, long V)> Window = new();
        public readonly object Lock = new();
    }

    private (double? Rate, int? Eta) ComputeRateEta(string jobId, long cumulative, int? estimatedTotal)
    {
        var now = DateTime.UtcNow;
        var tracker = _rates.GetOrAdd(jobId, _ => new RateTracker());
        double? rate;
        lock (tracker.Lock) // guards the window AND "read head before add"
        {
            tracker.Window.Enqueue((now, cumulative));
            // At least one sample is always kept so Peek cannot fail. Samples older than 5s are
            // discarded.
            while (tracker.Window.Count > 1
                   && (now - tracker.Window.Peek().T).TotalSeconds > RateWindowSeconds)
                tracker.Window.Dequeue();

            var head = tracker.Window.Peek(); // oldest sample in window
            var span = (now - head.T).TotalSeconds;
            // A span under 0.25s, including the first sample (span 0), gives no rate. Flat or
            // falling totals also give none. Example: head (t=0, 100) and now (t=2s, 300) give
            // 100/s. With an estimated total of 1000, ETA = 700/100 = 7s.
            rate = (span >= MinRateSpanSeconds && cumulative > head.V)
                ? (cumulative - head.V) / span
                : null;
        }

        int? eta = null;
        if (rate is > 0 && estimatedTotal is > 0)
        {
            var remaining = estimatedTotal.Value - cumulative;
            // A total already reached or passed reports ETA 0. A huge ETA is clamped to
            // int.MaxValue.
            eta = remaining <= 0 ? 0 : (int)Math.Min(int.MaxValue, remaining / rate.Value);
        }
        return (rate, eta);
    }

    public async Task CompleteJobAsync(string jobId, int? finalCount = null)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        await FlushPendingProgressAsync(jobId).ConfigureAwait(false); // no throttled value survives; closes both throttle slots
        await _jobRepo.UpdateJobStatusAsync(
            jobId,
            JobStatus.Completed,
            progress: finalCount,
            checkpointJson: null).ConfigureAwait(false);
        // With no explicit final count, the completion carries the row's
        // recorded progress.
        FinishCompletedJob(jobId, finalCount ?? GetJobRecord(jobId)?.Progress);
    }

    public void CompleteJob(string jobId, int? finalCount = null) => CompleteJobAsync(jobId, finalCount).GetAwaiter().GetResult();

    public async Task CompleteJobWithResultAsync(string jobId, int? finalCount, string resultJson)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        await FlushPendingProgressAsync(jobId).ConfigureAwait(false);
        await _jobRepo.UpdateJobStatusAsync(
            jobId,
            JobStatus.Completed,
            progress: finalCount,
            checkpointJson: null,
            resultJson: resultJson).ConfigureAwait(false);
        FinishCompletedJob(jobId, finalCount);
    }

    public void CompleteJobWithResult(string jobId, int? finalCount, string resultJson) => CompleteJobWithResultAsync(jobId, finalCount, resultJson).GetAwaiter().GetResult();

    private void FinishCompletedJob(string jobId, int? finalCount)
    {
        // This is a no-op after the flush above, which already removed the state. It covers a
        // report that recreated the state in between.
        _progressThrottles.TryRemove(jobId, out _); // late producer callbacks won't Enqueue against the inert row
        _rates.TryRemove(jobId, out _);
        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            ctx.Cts.Dispose();
            if (ctx.Silent)
                _logger.LogDebug("Job {JobId} completed: type={Type}, count={Count}", jobId, ctx.JobType, finalCount);
            else
                _logger.LogInformation("Job {JobId} completed: type={Type}, count={Count}", jobId, ctx.JobType, finalCount);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Completed.ToString(), finalCount, null));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
    }

    public async Task FailJobAsync(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        await FlushPendingProgressAsync(jobId).ConfigureAwait(false); // flushed count precedes the Failed row write
        _rates.TryRemove(jobId, out _);

        await _jobRepo.UpdateJobStatusAsync(
            jobId,
            JobStatus.Failed,
            checkpointJson: null,
            error: error,
            failureReason: failureReason).ConfigureAwait(false);

        // The job may no longer be in _activeJobs. Write the DB row
        // unconditionally above; only the per-active-job teardown is conditional.
        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            ctx.Cts.Dispose();
            _logger.LogWarning("Job {JobId} failed: type={Type}, error={Error}", jobId, ctx.JobType, error);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Failed.ToString(), null, error));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
        else
        {
            // Not active: build the completion event from the stored row.
            var orphanCtx = _jobRepo.GetJobRecord(jobId);
            _logger.LogWarning(
                "Job {JobId} failed (queued): error={Error}",
                jobId, error);
            var libCtx = LookupSiteContext(orphanCtx?.DriveId ?? "");
            // The job type falls back to Scan when no row exists, so an event is always published.
            _messaging.PublishAsync(new JobCompleteMessage(jobId, (orphanCtx?.JobType ?? JobType.Scan).ToString(), orphanCtx?.DriveId ?? "", libCtx.SiteName, libCtx.LibraryName, JobStatus.Failed.ToString(), null, error));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
    }

    public void FailJob(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught) => FailJobAsync(jobId, error, failureReason).GetAwaiter().GetResult();

    // The single commit point for a pause: called from the execution's
    // cancellation branch. Writes the Paused row with its checkpoint, drops the
    // active entry and publishes the Paused completion event.
    internal async Task CommitPausedAsync(string jobId, int? progress = null, string? checkpointJson = null)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        await FlushPendingProgressAsync(jobId).ConfigureAwait(false);
        _rates.TryRemove(jobId, out _);

        // A null progress or checkpoint is passed straight through to the repository.
        await _jobRepo.UpdateJobStatusAsync(
            jobId,
            JobStatus.Paused,
            progress: progress,
            checkpointJson: checkpointJson).ConfigureAwait(false);

        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            ctx.Cts.Dispose();
            // Quiesce time, when the pause was user-requested.
            if (ctx.PauseRequestedAtUtc is { } requestedAt)
                _logger.LogInformation(
                    "Job {JobId} paused at progress={Progress} (quiesce took {QuiesceMs} ms)",
                    jobId, progress, (int)(DateTime.UtcNow - requestedAt).TotalMilliseconds);
            else
                _logger.LogInformation("Job {JobId} paused at progress={Progress}", jobId, progress);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Paused.ToString(), null, null));
            _terminalProgressClosed.TryRemove(jobId, out _);
        }
    }

    // Grace-then-commit pause: the row goes to 'Pausing' immediately and the
    // job's CTS is cancelled; the execution commits Paused (CommitPausedAsync)
    // when it observes the cancellation. Returns without waiting for the drain.
    // ResumeJobAsync rejects 'Pausing' so no second execution starts meanwhile.
    // A warning is logged if the job is still Pausing after 2 minutes.
    public bool PauseJobByUser(string jobId) => PauseJobByUserAsync(jobId).GetAwaiter().GetResult();

    public async Task<bool> PauseJobByUserAsync(string jobId)
    {
        if (!_activeJobs.TryGetValue(jobId, out var ctx))
            return false;

        // The flag is set before the row write and the cancel. Progress reported during the drain
        // then carries Pausing, both on screen and in durable writes.
        ctx.PauseRequested = true;
        ctx.PauseRequestedAtUtc = DateTime.UtcNow; // read at the later Paused commit for the quiesce-time log
        await _jobRepo.UpdateJobStatusAsync(jobId, JobStatus.Pausing).ConfigureAwait(false);
        PublishLifecycle(jobId, JobStatus.Pausing, "Pausing…");
        // The context may already have been disposed by a completion that raced this pause. The
        // row then keeps whatever terminal state that completion wrote.
        try { ctx.Cts.Cancel(); }
        catch (ObjectDisposedException) { /* job finished as we paused — fine */ }

        _logger.LogInformation(
            "Pause requested for job {JobId} — status Pausing until the execution quiesces",
            jobId);
        // This only logs. Nothing forces the job to a state if the execution never observes the
        // cancel.
        _ = Task.Delay(TimeSpan.FromMinutes(2)).ContinueWith(_ =>
        {
            if (_activeJobs.ContainsKey(jobId))
            {
                var j = GetJobRecord(jobId);
                if (j?.Status == JobStatus.Pausing)
                    _logger.LogWarning(
                        "Job {JobId} still Pausing after 2 minutes — execution has not observed cancellation",
                        jobId);
            }
        }, TaskScheduler.Default);

        return true;
    }

    public async Task<bool> CancelJobAsync(string jobId)
    {
        _terminalProgressClosed.TryAdd(jobId, 0);
        await FlushPendingProgressAsync(jobId).ConfigureAwait(false);
        _rates.TryRemove(jobId, out _);

        if (_activeJobs.TryRemove(jobId, out var ctx))
        {
            // The Cancelled row is written and the entry removed before the token fires. The
            // execution's cancellation handler then finds no entry and commits nothing.
            await _jobRepo.UpdateJobStatusAsync(jobId, JobStatus.Cancelled, checkpointJson: null, error: "Cancelled by user").ConfigureAwait(false);
            ctx.Cts.Cancel();
            ctx.Cts.Dispose();
            if (!string.IsNullOrEmpty(ctx.DriveId))
                _driveIndex.ClearResumeState(ctx.DriveId, "root");
            _logger.LogInformation("Job {JobId} cancelled", jobId);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, ctx.JobType.ToString(), ctx.DriveId, ctx.SiteName, ctx.LibraryName, JobStatus.Cancelled.ToString(), null, "Cancelled by user"));
            _terminalProgressClosed.TryRemove(jobId, out _);
            return true;
        }

        var record = _jobRepo.GetJobRecord(jobId);
        // Queued, Paused and Pausing rows are cancellable too — a user who
        // changes their mind while the execution is still draining gets the
        // terminal Cancelled.
        if (record != null && (record.Status == JobStatus.Queued || record.Status == JobStatus.Paused || record.Status == JobStatus.Pausing))
        {
            // Write "Cancelled by user" into the DB row's error field too, so a
            // manual cancel is distinguishable from a silent abort.
            await _jobRepo.UpdateJobStatusAsync(jobId, JobStatus.Cancelled, checkpointJson: null, error: "Cancelled by user").ConfigureAwait(false);
            if (!string.IsNullOrEmpty(record.DriveId))
                _driveIndex.ClearResumeState(record.DriveId, "root");
            var libCtx = LookupSiteContext(record.DriveId);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, record.JobType.ToString(), record.DriveId, libCtx.SiteName, libCtx.LibraryName, JobStatus.Cancelled.ToString(), null, "Cancelled by user"));
            _terminalProgressClosed.TryRemove(jobId, out _);
            return true;
        }

        // Rows in any other state are left unchanged. Their current status is republished, and the
        // call still reports true.
        if (record != null)
        {
            var libCtx = LookupSiteContext(record.DriveId);
            _messaging.PublishAsync(new JobCompleteMessage(jobId, record.JobType.ToString(), record.DriveId, libCtx.SiteName, libCtx.LibraryName, record.Status.ToString(), null, null));
            _terminalProgressClosed.TryRemove(jobId, out _);
            return true;
        }

        // False means the id is neither active nor stored.
        return false;
    }

    public bool CancelJob(string jobId) => CancelJobAsync(jobId).GetAwaiter().GetResult();

    public bool HasActiveJob(string driveId, JobType jobType)
    {
        return _activeJobs.Values.Any(j => j.DriveId == driveId && j.JobType == jobType);
    }

    // The lock serializes the compound check-then-act so two callers can't both
    // pass HasActiveJob and both start.
    public (string? JobId, bool Created) CreateJobIfNotActive(JobType jobType, string driveId, string? requestJson = null, string? filePath = null, string? fileName = null)
    {
        // The lock is held across the synchronous CreateJob, which blocks on the async creation.
        // Callers of this path wait for the full DB insert.
        lock (_indexLock)
        {
            if (HasActiveJob(driveId, jobType))
                return (null, false);

            // This path sets no DedupKey, so FindActiveJob never matches jobs created here.
            var jobId = CreateJob(jobType, driveId, false, requestJson, filePath, fileName);
            return (jobId, true);
        }
    }

    public CancellationToken GetCancellationToken(string jobId)
    {
        if (_activeJobs.TryGetValue(jobId, out var ctx))
            return ctx.Cts.Token;
        return CancellationToken.None;
    }

    public List<JobSummary> GetActiveJobs()
    {
        return _activeJobs.Select(kvp => new JobSummary
        {
            JobId = kvp.Key,
            JobType = kvp.Value.JobType,
            DriveId = kvp.Value.DriveId,
            SiteId = kvp.Value.SiteId,
            ListId = kvp.Value.ListId,
            SiteName = kvp.Value.SiteName,
            LibraryName = kvp.Value.LibraryName,
            Silent = kvp.Value.Silent,
            IsActive = true
        }).ToList();
    }

    public string? GetActiveJobForDrive(string driveId)
    {
        return _activeJobs.FirstOrDefault(kvp => kvp.Value.DriveId == driveId).Key;
    }

    public List<JobRecord> GetJobHistory(string driveId, int limit = 50, JobType? jobType = null)
    {
        return _jobRepo.GetJobHistory(driveId, limit, jobType);
    }

    public int ClearFailureReasonForJobs(IReadOnlyCollection<string> jobIds)
    {
        return _jobRepo.ClearFailureReasonForJobs(jobIds);
    }

    public Task<int> ClearFailureReasonForJobsAsync(IReadOnlyCollection<string> jobIds)
    {
        return _jobRepo.ClearFailureReasonForJobsAsync(jobIds);
    }

    public JobRecord? GetJobRecord(string jobId)
    {
        return _jobRepo.GetJobRecord(jobId);
    }

    public List<JobDetailItemRecord> GetJobDetailItems(string jobId, int limit = 500)
    {
        return _jobRepo.GetJobDetailItems(jobId, limit);
    }

    public void MarkOrphanedJobsPaused()
    {
        _jobRepo.MarkOrphanedJobsPaused();
    }

    public Task MarkOrphanedJobsPausedAsync()
    {
        return _jobRepo.MarkOrphanedJobsPausedAsync();
    }

    // Republish paused, resumable jobs as Paused completion events so connected
    // clients surface them after a restart (the in-process _activeJobs is empty then).
    public void RepublishPausedJobs(int limit = 50)
    {
        var pausedJobs = _jobRepo.GetPausedResumableJobs(limit);
        foreach (var record in pausedJobs)
        {
            var libCtx = LookupSiteContext(record.DriveId);
            _messaging.PublishAsync(new JobCompleteMessage(
                record.JobId,
                NormalizeType(record.JobType).ToString(),
                record.DriveId,
                libCtx.SiteName,
                libCtx.LibraryName,
                JobStatus.Paused.ToString(),
                record.Progress,
                null));
        }
    }

    public CancellationTokenSource ReactivateJob(string jobId, string driveId, JobType jobType, bool silent = false)
    {
        var cts = new CancellationTokenSource();
        // Reopens the id for progress. Without this, a mark left by the last terminal transition
        // would drop every report from the resumed run.
        _terminalProgressClosed.TryRemove(jobId, out _); // resumed execution — row open again
        var ctx = LookupSiteContext(driveId);
        // Overwrites any existing context. A live entry's CTS would be replaced without being
        // cancelled, which is why EnsureActive checks first.
        _activeJobs[jobId] = new JobContext(cts, driveId, jobType, silent, ctx.SiteId, ctx.ListId, ctx.SiteName, ctx.LibraryName);
        // Reactivated jobs are back in Queued until a worker picks them up.
        PublishLifecycle(jobId, JobStatus.Queued, "Queued");
        return cts;
    }

    // Re-registers the runtime job context if it was lost (e.g. an app
    // restart) unless the persisted job is Failed or Cancelled. Returns true
    // when the job is active afterwards. Unlike ReactivateJob it is safe to
    // call unconditionally.
    public bool EnsureActive(string jobId, string driveId, JobType jobType, bool silent = false)
    {
        // The unlocked check is the common fast path. The locked re-check stops two callers from
        // both reactivating the same id.
        if (_activeJobs.ContainsKey(jobId)) return true;

        lock (_indexLock)
        {
            if (_activeJobs.ContainsKey(jobId)) return true;
            var status = _jobRepo.GetJobRecord(jobId)?.Status;
            // A missing row (null status) is reactivated, not refused.
            if (status is JobStatus.Failed or JobStatus.Cancelled)
                return false; // terminal
            ReactivateJob(jobId, driveId, jobType, silent);
            return true;
        }
    }

    public List<JobRecord> GetAllJobHistory(int limit = 50, JobType? jobType = null, JobStatus? status = null)
    {
        return _jobRepo.GetAllJobHistory(limit, jobType, status);
    }

    public List<JobRecord> GetJobsByDriveAndType(string driveId, JobType jobType, JobStatus? status = null)
        => _jobRepo.GetJobsByDriveAndType(driveId, jobType, status);

    // Paused Scan and MetadataScan jobs that can be picked up where they left
    // off, for one drive or across all drives; newest first.
    public List<JobRecord> GetResumableScanJobs(string? driveId = null, int limit = 100)
    {
        var results = new List<JobRecord>();
        foreach (var scanType in new[] { JobType.Scan, JobType.MetadataScan })
        {
            if (driveId != null)
                results.AddRange(_jobRepo.GetJobsByDriveAndType(driveId, scanType, JobStatus.Paused));
            else
                results.AddRange(_jobRepo.GetAllJobHistory(limit, scanType, JobStatus.Paused));
        }
        // With a drive, all paused rows of both types are returned and the limit is not applied.
        // Without one, the limit applies per type, so up to twice the limit rows come back.
        return results.OrderByDescending(r => r.StartedAt).ToList();
    }

    public void DeleteJob(string jobId)
    {
        _jobRepo.DeleteJob(jobId);
    }

    public Task DeleteJobAsync(string jobId)
    {
        return _jobRepo.DeleteJobAsync(jobId);
    }

    // Pauses every active job (drive jobs commit Paused and stay resumable in their own tenant;
    // umbrellas end as cancelled) and waits, polling like ShutdownAsync, until none is left.
    public async Task<bool> QuiesceTenantSessionAsync(TimeSpan timeout)
    {
        _quiesced = true;
        foreach (var jobId in _activeJobs.Keys.ToList())
        {
            try { await PauseJobByUserAsync(jobId).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Quiesce could not pause job {JobId}", jobId); }
        }

        var deadline = DateTime.UtcNow + timeout;
        while (!_activeJobs.IsEmpty && DateTime.UtcNow < deadline)
            await Task.Delay(250).ConfigureAwait(false);
        return _activeJobs.IsEmpty;
    }

    public void ResumeTenantSession() => _quiesced = false;

    // Polls the job row until its run has ended: completed, failed, cancelled or paused.
    public async Task<JobStatus> WaitForTerminalStatusAsync(string jobId, CancellationToken ct = default)
    {
        while (true)
        {
            var status = GetJobRecord(jobId)?.Status ?? throw new KeyNotFoundException($"Job {jobId} not found");
            if (status is JobStatus.Completed or JobStatus.Failed or JobStatus.Cancelled or JobStatus.Paused)
                return status;
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
    }

    public async Task ShutdownAsync(TimeSpan timeout)
    {
        // The flag is set first so the entry points refuse new jobs before the queue and the
        // workers are torn down.
        _shuttingDown = true;
        _jobQueue.Writer.TryComplete(); // stop accepting queued work
        // Cancelling the pool token ends every linked worker token, including those of workers
        // removed by a shrink.
        _poolShutdown.Cancel();         // signal every worker to exit (each exits after its current item)

        var activeJobCount = _activeJobs.Count;
        if (activeJobCount == 0)
        {
            _logger.LogInformation("Graceful shutdown: no active jobs");
            return;
        }

        _logger.LogInformation("Graceful shutdown: cancelling {Count} active job(s)", activeJobCount);

        // Drive jobs that observe this cancel commit Paused through RunJob. Umbrellas end as
        // failed.
        foreach (var kvp in _activeJobs)
        {
            try
            {
                kvp.Value.Cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed by concurrent cleanup
            }
        }

        // Wait for in-flight jobs up to the timeout.
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 250ms. Completion, failure and pause each remove the entry, and that is what
        // ends the wait early.
        while (_activeJobs.Count > 0 && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250);
        }

        if (_activeJobs.Count > 0)
        {
            _logger.LogWarning(
                "Graceful shutdown: {Count} job(s) did not complete within {Timeout}s timeout",
                _activeJobs.Count, timeout.TotalSeconds);

            foreach (var kvp in _activeJobs)
            {
                try
                {
                    // The ApplicationExit reason keeps these rows out of dedup auto-resume until
                    // they are resumed explicitly.
                    await _jobRepo.UpdateJobStatusAsync(
                        kvp.Key,
                        JobStatus.Failed,
                        checkpointJson: null,
                        error: "Application shutdown timeout",
                        failureReason: JobFailureReason.ApplicationExit).ConfigureAwait(false);

                    kvp.Value.Cts.Dispose();
                    _activeJobs.TryRemove(kvp.Key, out _);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to mark job {JobId} as failed during shutdown", kvp.Key);
                }
            }
        }
        else
        {
            _logger.LogInformation("Graceful shutdown: all jobs completed");
        }
    }

    public (JobRecord? Job, bool IsActive) FindActiveOrRecentJob(string driveId, JobType jobType, int ttlMinutes = DefaultIndexTtlMinutes)
    {
        var activeJob = _activeJobs.FirstOrDefault(kvp =>
            kvp.Value.DriveId == driveId && kvp.Value.JobType == jobType);

        if (activeJob.Key != null)
            return (_jobRepo.GetJobRecord(activeJob.Key), true);

        // No DB filter on CompletedAt: the in-memory filter below decides freshness,
        // and rows with a null CompletedAt are skipped.
        var completedJobs = _jobRepo.GetJobsByDriveAndType(driveId, jobType, JobStatus.Completed);
        var cutoff = DateTime.UtcNow.AddMinutes(-ttlMinutes);

        // Timestamps are parsed and normalized to UTC before the cutoff comparison. Unparsable or
        // empty values never count as recent, and the first match in repository order is returned.
        var recentJob = completedJobs.FirstOrDefault(r =>
            !string.IsNullOrEmpty(r.CompletedAt) && DateTime.TryParse(r.CompletedAt, null, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.AdjustToUniversal, out var completedAt) && completedAt > cutoff);

        return (recentJob, false);
    }

    // Per-execution context handed to IJob.ExecuteAsync: accumulates progress
    // onto a running total (seeded from the resumed row) and routes item
    // failures and detail payloads to the job's detail record. Tenant-level
    // (umbrella) jobs have no row, so they skip durable writes and details.
    private sealed class JobExecContext : IJobContext
    {
        private readonly JobService _svc;
        private readonly bool _tenantLevel;
        private readonly JobProgressKind _kind;
        private string? _detailId;

        public string JobId { get; }
        public CancellationToken Token { get; }
        public string? ResumeCheckpointJson { get; }
        public long RunningTotal { get; private set; }
        public string? LastCheckpoint { get; private set; }

        public JobExecContext(JobService svc, string jobId, CancellationToken token, bool tenantLevel, string? resumeCheckpoint, JobProgressKind kind, int seedProgress)
        {
            _svc = svc;
            JobId = jobId;
            Token = token;
            _tenantLevel = tenantLevel;
            ResumeCheckpointJson = resumeCheckpoint;
            _kind = kind;
            RunningTotal = seedProgress;
        }

        public void Report(JobProgress p)
        {
            RunningTotal += p.Increment;
            if (p.Checkpoint != null)
                LastCheckpoint = p.Checkpoint;
            // A negative estimate, or any estimate on an Indeterminate job, is sent as unknown
            // (null).
            int? estimatedTotal = _kind != JobProgressKind.Indeterminate && p.EstimatedTotal >= 0 ? p.EstimatedTotal : null;
            // Umbrellas never write durably, whatever the report asks for.
            _svc.PublishProgress(JobId, RunningTotal, estimatedTotal, p.Message, p.Unit, p.Durable && !_tenantLevel, p.Checkpoint, p.BytesTransferred, p.TotalBytes);
        }

        public void ReportItemFailure(JobDetailItemStatus status, string itemKey, string itemName, string? error)
        {
            if (_tenantLevel) return;
            try
            {
                // One detail id is created lazily per execution and shared by item failures and
                // the payload. A resumed execution gets a new id.
                _detailId ??= Guid.NewGuid().ToString("N");
                _svc._jobRepo.EnqueueAddJobDetailItem(JobId, _detailId, status, itemKey, itemName, error);
            }
            catch (Exception ex)
            {
                _svc._logger.LogDebug(ex, "ReportItemFailure enqueue failed for job {JobId}", JobId);
            }
        }

        public void SetDetailPayload(string detailJson)
        {
            if (_tenantLevel) return;
            try
            {
                _detailId ??= Guid.NewGuid().ToString("N");
                _svc._jobRepo.EnqueueSetJobDetailPayload(JobId, _detailId, detailJson);
            }
            catch (Exception ex)
            {
                _svc._logger.LogDebug(ex, "SetDetailPayload enqueue failed for job {JobId}", JobId);
            }
        }

        public string? GetDetailPayload()
            => _tenantLevel ? null : _svc._jobRepo.GetJobDetailPayload(JobId);
    }

}
