using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Orchestration;

/// <summary>
/// The job engine every long task runs through: admission and dedup, the worker pool,
/// progress, pause/resume/cancel, the persisted job rows and crash recovery.
/// <see cref="JobService"/> is the implementation.
/// </summary>
public interface IJobService
{
    /// <summary>
    /// Work is queued under an existing job id.
    /// </summary>
    void EnqueueWork(string jobId, Func<Task> work);
    void SetJobConcurrency(int n);
    (string SiteId, string ListId, string SiteName, string LibraryName) LookupSiteContextPublic(string driveId);

    /// <summary>
    /// Many operations come in pairs, one returning a Task and one that completes before returning.
    /// </summary>
    Task<(string JobId, JobStatus Status)> ResumeJobAsync(string jobId);
    (string JobId, JobStatus Status) ResumeJob(string jobId);
    Task<int> ResumeJobsAsync(IReadOnlyList<string> jobIds);

    Task<string> CreateJobAsync(JobType jobType, string driveId, bool silent = false, string? requestJson = null, string? filePath = null, string? fileName = null, string? scopePath = null, string? createdByUserId = null);
    string CreateJob(JobType jobType, string driveId, bool silent = false, string? requestJson = null, string? filePath = null, string? fileName = null, string? scopePath = null, string? createdByUserId = null);
    /// <summary>
    /// An umbrella job reports its progress through ReportUmbrellaProgress and ends through
    /// CompleteUmbrellaJob or FailUmbrellaJob.
    /// </summary>
    string CreateUmbrellaJob(JobType jobType, string? requestJson = null);

    /// <summary>Queues the jobs (one or several) and returns the ids that will report their progress.</summary>
    Task<IReadOnlyList<string>> QueueJobsAsync(IReadOnlyList<IJob> jobs);
    IReadOnlyList<string> QueueJobs(params IReadOnlyList<IJob> jobs);
    /// <summary>
    /// SiteScanService passes a key built from drive and depth. It compares the returned id with
    /// active and resumable jobs to tell reuse, resume and creation apart.
    /// </summary>
    Task<string> DispatchDriveJobAsync(JobType type, string driveId, string dedupKey, Func<IJob> buildFresh);

    Task ReportUmbrellaProgress(string jobId, int progress, string? message, int? estimatedTotal = null);
    void CompleteUmbrellaJob(string jobId, int? finalCount = null);
    void FailUmbrellaJob(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught);
    void MarkMetadataScan(string jobId);
    void ReportProgress(string jobId, int progress, string? message, int? estimatedTotal = null);
    void UpdateCheckpoint(string jobId, int progress, string checkpointJson);
    void ReportProgressWithCheckpoint(string jobId, int progress, string? message, int? estimatedTotal, string? checkpointJson, long? bytesTransferred = null, long? totalBytes = null);
    void ReportTransferBytes(string jobId, int progress, string? message, int? estimatedTotal, long bytesTransferred, long totalBytes);
    void ReportTransientProgress(string jobId, int progress, string? message, int? estimatedTotal = null);

    Task CompleteJobAsync(string jobId, int? finalCount = null);
    void CompleteJob(string jobId, int? finalCount = null);
    Task CompleteJobWithResultAsync(string jobId, int? finalCount, string resultJson);
    void CompleteJobWithResult(string jobId, int? finalCount, string resultJson);
    Task FailJobAsync(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught);
    void FailJob(string jobId, string error, JobFailureReason failureReason = JobFailureReason.ErrorCaught);

    bool PauseJobByUser(string jobId);
    Task<bool> PauseJobByUserAsync(string jobId);
    Task<bool> CancelJobAsync(string jobId);
    bool CancelJob(string jobId);

    /// <summary>Completes once the job's row reaches Completed, Failed or Cancelled, with that status.</summary>
    Task<JobStatus> WaitForTerminalStatusAsync(string jobId, CancellationToken ct = default);

    bool HasActiveJob(string driveId, JobType jobType);
    (string? JobId, bool Created) CreateJobIfNotActive(JobType jobType, string driveId, string? requestJson = null, string? filePath = null, string? fileName = null);
    CancellationToken GetCancellationToken(string jobId);
    /// <summary>
    /// UpdateService holds a restart until this list is empty. SiteScanService reads it before a
    /// dispatch.
    /// </summary>
    List<JobSummary> GetActiveJobs();
    string? GetActiveJobForDrive(string driveId);
    /// <summary>
    /// At most limit records are returned, 50 unless given.
    /// </summary>
    List<JobRecord> GetJobHistory(string driveId, int limit = 50, JobType? jobType = null);
    int ClearFailureReasonForJobs(IReadOnlyCollection<string> jobIds);
    Task<int> ClearFailureReasonForJobsAsync(IReadOnlyCollection<string> jobIds);
    JobRecord? GetJobRecord(string jobId);
    /// <summary>
    /// At most limit items are returned, 500 unless given.
    /// </summary>
    List<JobDetailItemRecord> GetJobDetailItems(string jobId, int limit = 500);

    void MarkOrphanedJobsPaused();
    Task MarkOrphanedJobsPausedAsync();
    void RepublishPausedJobs(int limit = 50);
    CancellationTokenSource ReactivateJob(string jobId, string driveId, JobType jobType, bool silent = false);
    bool EnsureActive(string jobId, string driveId, JobType jobType, bool silent = false);
    List<JobRecord> GetAllJobHistory(int limit = 50, JobType? jobType = null, JobStatus? status = null);
    List<JobRecord> GetJobsByDriveAndType(string driveId, JobType jobType, JobStatus? status = null);
    /// <summary>
    /// At most limit records are returned, 100 unless given. SiteScanService reads these before a
    /// dispatch to recognise a resumed job.
    /// </summary>
    List<JobRecord> GetResumableScanJobs(string? driveId = null, int limit = 100);
    (JobRecord? Job, bool IsActive) FindActiveOrRecentJob(string driveId, JobType jobType, int ttlMinutes = JobService.DefaultIndexTtlMinutes);
    void DeleteJob(string jobId);
    Task DeleteJobAsync(string jobId);

    /// <summary>
    /// Before a sign-out or tenant switch: admits no new work and pauses every running job.
    /// False when they did not all stop within <paramref name="timeout"/>.
    /// </summary>
    Task<bool> QuiesceTenantSessionAsync(TimeSpan timeout);

    /// <summary>Admits work again after <see cref="QuiesceTenantSessionAsync"/>.</summary>
    void ResumeTenantSession();

    /// <summary>
    /// timeout bounds how long shutdown waits.
    /// </summary>
    Task ShutdownAsync(TimeSpan timeout);
}
