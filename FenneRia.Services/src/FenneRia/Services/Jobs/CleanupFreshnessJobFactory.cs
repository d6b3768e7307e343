/*
 * Rebuilds a CleanupFreshnessJob from a persisted JobRecord, reading its request JSON with
 * CleanupFreshnessJob.CamelCase so the names match what ToRequestJson wrote.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Jobs;

/// <summary>
/// Rehydrates interrupted <see cref="JobType.CleanupFreshness"/> jobs from their persisted
/// request JSON.
/// </summary>
public sealed class CleanupFreshnessJobFactory : IJobFactory
{
    private readonly ICleanupExecutionService _cleanup;
    private readonly IJobService _jobs;

    public CleanupFreshnessJobFactory(ICleanupExecutionService cleanup, IJobService jobs)
    {
        _cleanup = cleanup;
        _jobs = jobs;
    }

    public JobType Type => JobType.CleanupFreshness;

    public IJob Rehydrate(JobRecord record)
    {
        // When the stored JSON is null, empty or the literal null, the job gets a request holding
        // just the record's DriveId, with the type's defaults for everything else.
        var request = !string.IsNullOrEmpty(record.RequestJson)
            ? JsonSerializer.Deserialize<CleanupExecuteRequest>(record.RequestJson, CleanupFreshnessJob.CamelCase)
                ?? new CleanupExecuteRequest { DriveId = record.DriveId }
            : new CleanupExecuteRequest { DriveId = record.DriveId };

        return new CleanupFreshnessJob(request, _cleanup, _jobs);
    }
}
