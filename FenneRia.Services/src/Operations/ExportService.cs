using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations
{
    public enum ExportDispatchOutcome
    {
        Queued,
        AlreadyRunning,
        // The name the file grid uses for the same outcome.
        ExportAlreadyRunning = AlreadyRunning,
    }

    public interface IExportService
    {
        Task<ExportDispatchOutcome> QueueExportAsync(ExportRequest request);
    }

    // CSV export — scan (if needed) then stream rows to disk. See ExportJob for the worker body.
    // The job's scan dependency is supplied via DI.

    /// <summary>Exports an indexed drive/scope to a CSV file.</summary>
    public sealed class ExportService : IExportService
    {
        private readonly IScanExecutionService _scanExec;
        private readonly IDriveIndexRepository _driveIndex;
        private readonly IJobService _jobs;
        private readonly ILogger<ExportJob> _jobLogger;

        public ExportService(
            IScanExecutionService scanExec,
            IDriveIndexRepository driveIndex,
            IJobService jobs,
            ILogger<ExportJob> jobLogger)
        {
            _scanExec = scanExec;
            _driveIndex = driveIndex;
            _jobs = jobs;
            _jobLogger = jobLogger;
        }

        public async Task<ExportDispatchOutcome> QueueExportAsync(ExportRequest request)
        {
            // The job is built eagerly even when it may turn out to be a duplicate, because the
            // job service decides dedup by its key.
            var job = new ExportJob(request, _scanExec, _driveIndex, _jobs, _jobLogger);
            // Active job ids are taken before queueing. If the returned id was already active, the
            // dedup key matched an existing export, so nothing new was started.
            var activeBefore = _jobs.GetActiveJobs().Select(j => j.JobId).ToHashSet(StringComparer.Ordinal);
            var jobIds = await _jobs.QueueJobsAsync(new[] { job }).ConfigureAwait(false);
            // If no id comes back, jobId is null and the outcome falls through to Queued.
            string jobId = jobIds.Count > 0 ? jobIds[0] : null;
            return jobId is not null && activeBefore.Contains(jobId)
                ? ExportDispatchOutcome.AlreadyRunning
                : ExportDispatchOutcome.Queued;
        }
    }
}
