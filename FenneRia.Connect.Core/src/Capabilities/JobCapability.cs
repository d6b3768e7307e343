using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Indexing;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// Jobs — reports one background job (an index refresh, a copy) from its job row, so a client can poll
/// a job it started until it ends.
/// </summary>
public sealed class JobCapability : IJobCapability
{
    private readonly IJobService _jobs;
    private readonly ICapabilityPolicy _policy;

    public JobCapability(IJobService jobs, ICapabilityPolicy policy)
    {
        _jobs = jobs;
        _policy = policy;
    }

    /// <inheritdoc />
    public Task<CapabilityResult<JobStatusDetail>> GetJobAsync(GetJobRequest request, CapabilityContext context, CancellationToken cancellationToken)
    {
        var denied = _policy.Authorize(RiskClass.ReadOnly, context);
        if (denied is not null)
        {
            return Task.FromResult(CapabilityResult<JobStatusDetail>.Fail(denied));
        }

        if (string.IsNullOrWhiteSpace(request.JobId))
        {
            return Task.FromResult(CapabilityResult<JobStatusDetail>.Fail(CapabilityErrorCode.InvalidArgument, "jobId is required."));
        }

        var job = _jobs.GetJobRecord(request.JobId);
        if (job is null)
        {
            return Task.FromResult(CapabilityResult<JobStatusDetail>.Fail(
                CapabilityErrorCode.NotFound, "No job with that id.", remediationHint: "Use a job id returned by a refresh or a copy."));
        }

        // Pausing is still running until the pause takes hold.
        var state = job.Status switch
        {
            JobStatus.Queued => JobState.Queued,
            JobStatus.Completed => JobState.Completed,
            JobStatus.Failed => JobState.Failed,
            JobStatus.Paused => JobState.Paused,
            JobStatus.Cancelled => JobState.Cancelled,
            _ => JobState.Running,
        };
        var terminal = state is JobState.Completed or JobState.Failed or JobState.Cancelled;
        // The job row keeps a running count of processed items, not a share of a total, so only a
        // completed job can report its percentage.
        return Task.FromResult(CapabilityResult<JobStatusDetail>.Ok(new JobStatusDetail(
            job.JobId,
            state,
            terminal,
            PercentComplete: state == JobState.Completed ? 100 : 0,
            Message: string.IsNullOrEmpty(job.ProgressMessage) ? null : job.ProgressMessage,
            job.DriveId,
            string.IsNullOrEmpty(job.SiteName) ? null : job.SiteName,
            string.IsNullOrEmpty(job.LibraryName) ? null : job.LibraryName,
            IndexHealthMapper.ParseTime(job.StartedAt),
            IndexHealthMapper.ParseTime(job.CompletedAt),
            Error: string.IsNullOrEmpty(job.ErrorMessage) ? null : job.ErrorMessage,
            ItemsIndexed: job.Progress)));
    }
}
