/*
 * Runs crash recovery for jobs: orphaned jobs are marked paused, the orphan-recovered jobs are
 * turned into RecoveredJobInfo entries and published to a sink for the user to decide on, and
 * RepublishPausedJobs is then called with 50. StartAsync runs this synchronously at host start and
 * returns a completed task, while StopAsync does nothing. RunAll is public, so the same sequence
 * can be invoked later, and every path is skipped while the tenant database is uninitialized.
 * JobSummary is a plain settable record of a job's identity, location and flags.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Orchestration;

public class JobSummary
{
    public string JobId { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string ListId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public JobType JobType { get; set; }
    public bool Silent { get; set; }
    public bool IsActive { get; set; }
}

public class StartupRecoveryService : IHostedService
{
    private readonly DbConnectionFactory _db;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IJobService _jobService;
    private readonly IJobRepository _jobRepo;
    private readonly IOrphanRecoverySink _sink;
    private readonly ILogger<StartupRecoveryService> _logger;

    public StartupRecoveryService(
        DbConnectionFactory db,
        IDriveIndexRepository driveIndex,
        IJobService jobService,
        IJobRepository jobRepo,
        IOrphanRecoverySink sink,
        ILogger<StartupRecoveryService> logger)
    {
        _db = db;
        _driveIndex = driveIndex;
        _jobService = jobService;
        _jobRepo = jobRepo;
        _sink = sink;
        _logger = logger;
    }

    /// <summary>
    /// If the database is not ready, startup returns without recovering anything; RunAll checks the
    /// same flag, so a later call does the work once it is initialized.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (!_db.IsInitialized)
        {
            _logger.LogDebug("Tenant DB not initialized at app startup — StartupRecoveryService will run post-login");
            return Task.CompletedTask;
        }
        RunAll();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The guard is repeated here because RunAll can be called outside StartAsync; the steps run in
    /// a fixed order, with republishing last.
    /// </summary>
    public void RunAll()
    {
        if (!_db.IsInitialized) return;
        MarkOrphanedJobsPaused();
        PublishOrphanRecoveryPrompt();
        _jobService.RepublishPausedJobs(50);
    }

    public void MarkOrphanedJobsPaused() => _jobService.MarkOrphanedJobsPaused();

    public void PublishOrphanRecoveryPrompt()
    {
        var jobs = _jobRepo.GetOrphanRecoveredJobs();
        // With no orphan-recovered jobs nothing is logged and the sink is never called, so an
        // empty prompt is not published.
        if (jobs.Count == 0) return;

        var recovered = new List<RecoveredJobInfo>(jobs.Count);
        foreach (var rec in jobs)
        {
            // Only the site and library names are used from the lookup; empty names are turned
            // into null below.
            var (_, _, siteName, libraryName) = _jobService.LookupSiteContextPublic(rec.DriveId);

            DateTime? startedAt = null;
            // RoundtripKind keeps the Kind recorded in the stored string, and an unparseable
            // StartedAt leaves startedAt null instead of throwing.
            if (DateTime.TryParse(rec.StartedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedStarted))
                startedAt = parsedStarted;

            DateTime? completedAt = null;
            // CompletedAt becomes LastModifiedUtc; it stays null when empty or unparseable.
            if (!string.IsNullOrEmpty(rec.CompletedAt) && DateTime.TryParse(rec.CompletedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedCompleted))
                completedAt = parsedCompleted;

            // EstimatedTotal is always null for recovered jobs.
            recovered.Add(new RecoveredJobInfo(
                JobId: rec.JobId,
                JobType: rec.JobType.ToString(),
                DriveId: rec.DriveId,
                SiteName: string.IsNullOrEmpty(siteName) ? null : siteName,
                LibraryName: string.IsNullOrEmpty(libraryName) ? null : libraryName,
                Progress: rec.Progress,
                EstimatedTotal: null,
                StartedAt: startedAt,
                LastModifiedUtc: completedAt));
        }

        _logger.LogInformation("Crash recovery: {Count} orphan-paused job(s) awaiting user decision", recovered.Count);
        _sink.Publish(recovered);
    }
}
