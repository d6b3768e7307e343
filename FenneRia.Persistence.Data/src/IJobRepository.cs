/*
 * Declares the job store: CreateJob and CreateJobAsync return a string job id, and the status,
 * record, delete, detail-item and payload members take that id back, while the history queries
 * select by drive, type, status or failure reason. Several writes come as a synchronous and a
 * Task-returning pair with identical parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    public interface IJobRepository
    {
        string CreateJob(JobType jobType, string driveId,
            string filePath = null, string fileName = null,
            string requestJson = null, string scopePath = null, bool silent = false,
            string createdByUserId = null);
        Task<string> CreateJobAsync(JobType jobType, string driveId,
            string filePath = null, string fileName = null,
            string requestJson = null, string scopePath = null, bool silent = false,
            string createdByUserId = null);
        void UpdateJobStatus(string jobId, JobStatus status,
            int? progress = null, string progressMessage = null,
            string error = null, string checkpointJson = null,
            string resultJson = null, JobFailureReason? failureReason = null);
        Task UpdateJobStatusAsync(string jobId, JobStatus status,
            int? progress = null, string progressMessage = null,
            string error = null, string checkpointJson = null,
            string resultJson = null, JobFailureReason? failureReason = null);
        /// <summary>
        /// Takes the same arguments as UpdateJobStatus, but unlike UpdateJobStatusAsync it hands
        /// back no Task, so a caller has nothing to await.
        /// </summary>
        void EnqueueUpdateJobStatus(string jobId, JobStatus status,
            int? progress = null, string progressMessage = null,
            string error = null, string checkpointJson = null,
            string resultJson = null, JobFailureReason? failureReason = null);
        JobRecord GetJobRecord(string jobId);
        /// <summary>
        /// Limited to one drive and filtered by job type only, capped at 50 rows by default.
        /// </summary>
        List<JobRecord> GetJobHistory(string driveId,
            int limit = 50, JobType? jobType = null);
        /// <summary>
        /// Spans all drives and adds status and failure-reason filters to the type filter, with the
        /// same default cap of 50.
        /// </summary>
        List<JobRecord> GetAllJobHistory(
            int limit = 50, JobType? jobType = null,
            JobStatus? status = null, JobFailureReason? failureReason = null);
        List<JobRecord> GetJobsByDriveAndType(
            string driveId, JobType jobType,
            JobStatus? status = null, JobFailureReason? failureReason = null);
        void DeleteJob(string jobId);
        Task DeleteJobAsync(string jobId);
        void MarkOrphanedJobsPaused();
        Task MarkOrphanedJobsPausedAsync();
        List<JobRecord> GetOrphanRecoveredJobs();
        List<JobRecord> GetPausedResumableJobs(int limit = 50);
        /// <summary>
        /// Takes a set of job ids and returns an int count.
        /// </summary>
        int ClearFailureReasonForJobs(IReadOnlyCollection<string> jobIds);
        Task<int> ClearFailureReasonForJobsAsync(IReadOnlyCollection<string> jobIds);
        /// <summary>
        /// Job retention defaults to 30 days, against 365 for the drive index's scope history
        /// purge.
        /// </summary>
        int PurgeOldJobs(int retentionDays = 30);

        void EnqueueAddJobDetailItem(string jobId, string jobDetailId,
            JobDetailItemStatus status, string itemKey, string itemName, string errorMessage);
        void EnqueueSetJobDetailPayload(string jobId, string jobDetailId, string detailJson);
        string GetJobDetailPayload(string jobId);
        /// <summary>
        /// Detail items default to a much larger cap of 500 than the job history queries.
        /// </summary>
        List<JobDetailItemRecord> GetJobDetailItems(
            string jobId, int limit = 500);
    }
}
