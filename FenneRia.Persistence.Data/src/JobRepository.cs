using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Jobs, JobDetail and JobDetailItem in the tenant database. Writes go through the factory's
/// serialized writer; reads open their own connection. Site and library names on a
/// <see cref="JobRecord"/> come from Libraries and Sites, which hold them since M0015.
/// </summary>
public class JobRepository : IJobRepository
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<JobRepository> _logger;

    /// <summary>
    /// LEFT JOINs keep a job whose drive has no library or site row, with its names null.
    /// </summary>
    private const string SelectJobs = """
        SELECT j.JobId, j.DriveId, j.JobType, j.Status, j.Progress, j.ProgressMessage, j.StartedAt,
               j.CompletedAt, j.ErrorMessage, j.FailureReason, j.CheckpointJson, j.RequestJson, j.Silent,
               j.FilePath, j.FileName, j.ScopePath, j.ResultJson,
               l.SiteId, l.ListId, l.LibraryName, s.SiteName
        FROM Jobs j
        LEFT JOIN Libraries l ON l.DriveId = j.DriveId
        LEFT JOIN Sites s ON s.SiteId = l.SiteId
        """;

    // A detail row is made on first use: its RunSequence counts the job's executions.
    private const string EnsureDetailSql = """
        INSERT OR IGNORE INTO JobDetail (Id, JobId, RunSequence, StartedAt)
        SELECT @DetailId, @JobId, COALESCE(MAX(RunSequence), 0) + 1, @Now FROM JobDetail WHERE JobId = @JobId
        """;

    public JobRepository(DbConnectionFactory db, ILogger<JobRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    public string CreateJob(JobType jobType, string driveId, string filePath = null, string fileName = null,
        string requestJson = null, string scopePath = null, bool silent = false, string createdByUserId = null)
        => _db.ExecuteWrite(conn => InsertJob(conn, jobType, driveId, filePath, fileName, requestJson, scopePath, silent, createdByUserId));

    public Task<string> CreateJobAsync(JobType jobType, string driveId, string filePath = null, string fileName = null,
        string requestJson = null, string scopePath = null, bool silent = false, string createdByUserId = null)
        => _db.ExecuteWriteAsync(conn => InsertJob(conn, jobType, driveId, filePath, fileName, requestJson, scopePath, silent, createdByUserId));

    private static string InsertJob(SqliteConnection conn, JobType jobType, string driveId, string filePath, string fileName,
        string requestJson, string scopePath, bool silent, string createdByUserId)
    {
        // "N" gives 32 hex digits with no hyphens.
        var jobId = Guid.NewGuid().ToString("N");
        var now = DateTime.UtcNow.ToString("o");
        // One transaction, so the placeholder library row and the job are committed together or
        // not at all.
        using var tx = conn.BeginTransaction();
        // Jobs.DriveId references Libraries; a drive not catalogued yet gets a placeholder row,
        // as MigrateExportHistory does, and the next UpsertLibrary fills in its names.
        conn.Execute("""
            INSERT OR IGNORE INTO Libraries (DriveId, SiteId, ListId, LibraryName, DiscoveredAt, UpdatedAt)
            VALUES (@DriveId, '', '', '', @Now, @Now)
            """, new { DriveId = driveId, Now = now }, tx);
        // A new job always starts Queued with progress 0, and a missing creator is recorded as
        // "system".
        conn.Execute("""
            INSERT INTO Jobs (JobId, JobType, DriveId, Status, Progress, StartedAt, RequestJson, FilePath, FileName,
                ScopePath, Silent, CreatedAt, ModifiedAt, CreatedByUserId)
            VALUES (@JobId, @JobType, @DriveId, @Status, 0, @Now, @RequestJson, @FilePath, @FileName,
                @ScopePath, @Silent, @Now, @Now, @CreatedByUserId)
            """, new
        {
            JobId = jobId, JobType = (int)jobType, DriveId = driveId, Status = (int)JobStatus.Queued, Now = now,
            RequestJson = requestJson, FilePath = filePath, FileName = fileName, ScopePath = scopePath,
            Silent = silent ? 1 : 0, CreatedByUserId = createdByUserId ?? "system"
        }, tx);
        tx.Commit();
        return jobId;
    }

    public void UpdateJobStatus(string jobId, JobStatus status, int? progress = null, string progressMessage = null,
        string error = null, string checkpointJson = null, string resultJson = null, JobFailureReason? failureReason = null)
        => _db.ExecuteWrite(conn => UpdateStatus(conn, jobId, status, progress, progressMessage, error, checkpointJson, resultJson, failureReason));

    public Task UpdateJobStatusAsync(string jobId, JobStatus status, int? progress = null, string progressMessage = null,
        string error = null, string checkpointJson = null, string resultJson = null, JobFailureReason? failureReason = null)
        => _db.ExecuteWriteAsync(conn => UpdateStatus(conn, jobId, status, progress, progressMessage, error, checkpointJson, resultJson, failureReason));

    public void EnqueueUpdateJobStatus(string jobId, JobStatus status, int? progress = null, string progressMessage = null,
        string error = null, string checkpointJson = null, string resultJson = null, JobFailureReason? failureReason = null)
        => _db.EnqueueWrite(conn => UpdateStatus(conn, jobId, status, progress, progressMessage, error, checkpointJson, resultJson, failureReason));

    /// <summary>
    /// A null argument leaves its column as it is. A terminal status stamps CompletedAt; a job
    /// queued or running again has it cleared.
    /// </summary>
    private static void UpdateStatus(SqliteConnection conn, string jobId, JobStatus status, int? progress,
        string progressMessage, string error, string checkpointJson, string resultJson, JobFailureReason? failureReason)
    {
        // Tri-state: 1 stamps CompletedAt, 0 clears it, and null, for any other status such as
        // Paused, leaves it as it is.
        int? stampCompleted = status is JobStatus.Completed or JobStatus.Failed or JobStatus.Cancelled
            ? 1
            : status is JobStatus.Queued or JobStatus.Running ? 0 : null;
        // With COALESCE, no argument here can set a column back to NULL; only CompletedAt can be
        // cleared, through StampCompleted.
        conn.Execute("""
            UPDATE Jobs SET Status = @Status,
                Progress = COALESCE(@Progress, Progress),
                ProgressMessage = COALESCE(@ProgressMessage, ProgressMessage),
                ErrorMessage = COALESCE(@Error, ErrorMessage),
                CheckpointJson = COALESCE(@CheckpointJson, CheckpointJson),
                ResultJson = COALESCE(@ResultJson, ResultJson),
                FailureReason = COALESCE(@FailureReason, FailureReason),
                CompletedAt = CASE @StampCompleted WHEN 1 THEN @Now WHEN 0 THEN NULL ELSE CompletedAt END,
                ModifiedAt = @Now
            WHERE JobId = @JobId
            """, new
        {
            JobId = jobId, Status = (int)status, Progress = progress, ProgressMessage = progressMessage, Error = error,
            CheckpointJson = checkpointJson, ResultJson = resultJson, FailureReason = (int?)failureReason,
            StampCompleted = stampCompleted, Now = DateTime.UtcNow.ToString("o")
        });
    }

    public JobRecord GetJobRecord(string jobId)
    {
        using var conn = _db.Open();
        // Null when no job has that id.
        return conn.QueryFirstOrDefault<JobRecord>($"{SelectJobs} WHERE j.JobId = @JobId", new { JobId = jobId });
    }

    /// <summary>
    /// The job type goes in as a nullable int, so NULL switches its filter off.
    /// </summary>
    public List<JobRecord> GetJobHistory(string driveId, int limit = 50, JobType? jobType = null)
        => Query("j.DriveId = @DriveId AND (@JobType IS NULL OR j.JobType = @JobType) ORDER BY j.StartedAt DESC LIMIT @Limit",
            new { DriveId = driveId, JobType = (int?)jobType, Limit = limit });

    public List<JobRecord> GetAllJobHistory(int limit = 50, JobType? jobType = null, JobStatus? status = null,
        JobFailureReason? failureReason = null)
        => Query("""
            (@JobType IS NULL OR j.JobType = @JobType) AND (@Status IS NULL OR j.Status = @Status)
            AND (@FailureReason IS NULL OR j.FailureReason = @FailureReason) ORDER BY j.StartedAt DESC LIMIT @Limit
            """, new { JobType = (int?)jobType, Status = (int?)status, FailureReason = (int?)failureReason, Limit = limit });

    public List<JobRecord> GetJobsByDriveAndType(string driveId, JobType jobType, JobStatus? status = null,
        JobFailureReason? failureReason = null)
        => Query("""
            j.DriveId = @DriveId AND j.JobType = @JobType AND (@Status IS NULL OR j.Status = @Status)
            AND (@FailureReason IS NULL OR j.FailureReason = @FailureReason) ORDER BY j.StartedAt DESC
            """, new { DriveId = driveId, JobType = (int)jobType, Status = (int?)status, FailureReason = (int?)failureReason });

    /// <summary>
    /// The where fragment is interpolated, so it must come from constants; values go in as
    /// parameters.
    /// </summary>
    private List<JobRecord> Query(string where, object param)
    {
        using var conn = _db.Open();
        return conn.Query<JobRecord>($"{SelectJobs} WHERE {where}", param).ToList();
    }

    public void DeleteJob(string jobId)
        => _db.ExecuteWrite(conn => conn.Execute("DELETE FROM Jobs WHERE JobId = @JobId", new { JobId = jobId }));

    public Task DeleteJobAsync(string jobId)
        => _db.ExecuteWriteAsync(conn => conn.Execute("DELETE FROM Jobs WHERE JobId = @JobId", new { JobId = jobId }));

    public void MarkOrphanedJobsPaused() => _db.ExecuteWrite(MarkOrphans);

    public Task MarkOrphanedJobsPausedAsync() => _db.ExecuteWriteAsync(MarkOrphans);

    /// <summary>
    /// At start-up no job is running, so a row still queued, running or pausing was cut off by
    /// the previous exit: it is paused and marked Orphaned for the recovery prompt.
    /// </summary>
    private void MarkOrphans(SqliteConnection conn)
    {
        // CompletedAt is not touched; only the status, the reason and ModifiedAt change.
        var count = conn.Execute("""
            UPDATE Jobs SET Status = @Paused, FailureReason = @Orphaned, ModifiedAt = @Now
            WHERE Status IN (@Queued, @Running, @Pausing)
            """, new
        {
            Paused = (int)JobStatus.Paused, Orphaned = (int)JobFailureReason.Orphaned, Now = DateTime.UtcNow.ToString("o"),
            Queued = (int)JobStatus.Queued, Running = (int)JobStatus.Running, Pausing = (int)JobStatus.Pausing
        });
        if (count > 0) _logger.LogInformation("Paused {Count} job(s) orphaned by the previous exit", count);
    }

    /// <summary>
    /// int.MaxValue so every orphan is returned, not just the default 50.
    /// </summary>
    public List<JobRecord> GetOrphanRecoveredJobs()
        => GetAllJobHistory(int.MaxValue, status: JobStatus.Paused, failureReason: JobFailureReason.Orphaned);

    public List<JobRecord> GetPausedResumableJobs(int limit = 50)
        => GetAllJobHistory(limit, status: JobStatus.Paused);

    /// <summary>
    /// An empty list returns 0 without queuing a write.
    /// </summary>
    public int ClearFailureReasonForJobs(IReadOnlyCollection<string> jobIds)
        => jobIds.Count == 0 ? 0 : _db.ExecuteWrite(conn => ClearFailureReason(conn, jobIds));

    public Task<int> ClearFailureReasonForJobsAsync(IReadOnlyCollection<string> jobIds)
        => jobIds.Count == 0 ? Task.FromResult(0) : _db.ExecuteWriteAsync(conn => ClearFailureReason(conn, jobIds));

    private static int ClearFailureReason(SqliteConnection conn, IReadOnlyCollection<string> jobIds)
        => conn.Execute("UPDATE Jobs SET FailureReason = @None, ModifiedAt = @Now WHERE JobId IN @Ids",
            new { None = (int)JobFailureReason.None, Now = DateTime.UtcNow.ToString("o"), Ids = jobIds });

    /// <summary>Deletes finished jobs (completed, failed or cancelled) older than the window.</summary>
    public int PurgeOldJobs(int retentionDays = 30)
        => _db.ExecuteWrite(conn => conn.Execute("""
            DELETE FROM Jobs WHERE Status IN (@Completed, @Failed, @Cancelled)
              AND COALESCE(CompletedAt, StartedAt) < @Cutoff
            """, new
        {
            Completed = (int)JobStatus.Completed, Failed = (int)JobStatus.Failed, Cancelled = (int)JobStatus.Cancelled,
            Cutoff = DateTime.UtcNow.AddDays(-retentionDays).ToString("o")
        }));

    public void EnqueueAddJobDetailItem(string jobId, string jobDetailId, JobDetailItemStatus status, string itemKey,
        string itemName, string errorMessage)
    {
        // Captured at the call, so OccurredAt is when the item was reported, not when the queued
        // write runs.
        var now = DateTime.UtcNow.ToString("o");
        _db.EnqueueWrite(conn =>
        {
            // The detail row must exist before its item. INSERT OR IGNORE keeps an existing row
            // with this id, so repeat calls don't renumber it. The first run of a job gets
            // RunSequence 1, because MAX over no rows is NULL.
            conn.Execute(EnsureDetailSql, new { DetailId = jobDetailId, JobId = jobId, Now = now });
            conn.Execute("""
                INSERT INTO JobDetailItem (JobId, JobDetailId, StatusId, ItemKey, ItemName, ErrorMessage, OccurredAt)
                VALUES (@JobId, @DetailId, @StatusId, @ItemKey, @ItemName, @ErrorMessage, @Now)
                """, new
            {
                JobId = jobId, DetailId = jobDetailId, StatusId = (int)status, ItemKey = itemKey, ItemName = itemName,
                ErrorMessage = errorMessage, Now = now
            });
        });
    }

    public void EnqueueSetJobDetailPayload(string jobId, string jobDetailId, string detailJson)
    {
        var now = DateTime.UtcNow.ToString("o");
        _db.EnqueueWrite(conn =>
        {
            // The detail row is ensured first, or the UPDATE would find no row to change.
            conn.Execute(EnsureDetailSql, new { DetailId = jobDetailId, JobId = jobId, Now = now });
            conn.Execute("UPDATE JobDetail SET Detail = @Detail, ModifiedAt = @Now WHERE Id = @DetailId",
                new { Detail = detailJson, Now = now, DetailId = jobDetailId });
        });
    }

    /// <summary>The payload of the job's latest run that stored one, so a resumed run sees it.</summary>
    public string GetJobDetailPayload(string jobId)
    {
        using var conn = _db.Open();
        // Null when no run of the job has stored a payload.
        return conn.QueryFirstOrDefault<string>(
            "SELECT Detail FROM JobDetail WHERE JobId = @JobId AND Detail IS NOT NULL ORDER BY RunSequence DESC LIMIT 1",
            new { JobId = jobId });
    }

    public List<JobDetailItemRecord> GetJobDetailItems(string jobId, int limit = 500)
    {
        using var conn = _db.Open();
        // StatusId is aliased to Status to fill the record's property; at most limit rows, ordered
        // by Id.
        return conn.Query<JobDetailItemRecord>("""
            SELECT Id, StatusId AS Status, ItemKey, ItemName, ErrorMessage, OccurredAt
            FROM JobDetailItem WHERE JobId = @JobId ORDER BY Id LIMIT @Limit
            """, new { JobId = jobId, Limit = limit }).ToList();
    }
}
