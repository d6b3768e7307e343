/*
 * Rebuilds a CleanupDuplicatesJob from a stored JobRecord, reading its request JSON with the job's
 * own camelCase options so that the names written by ToRequestJson read back, and hands the
 * injected cleanup and job services to the new job.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Jobs;

/// <summary>
/// Rehydrates interrupted <see cref="JobType.CleanupDuplicates"/> jobs from their persisted
/// request JSON.
/// </summary>
public sealed class CleanupDuplicatesJobFactory : IJobFactory
{
    private readonly ICleanupExecutionService _cleanup;
    private readonly IJobService _jobs;

    public CleanupDuplicatesJobFactory(ICleanupExecutionService cleanup, IJobService jobs)
    {
        _cleanup = cleanup;
        _jobs = jobs;
    }

    public JobType Type => JobType.CleanupDuplicates;

    public IJob Rehydrate(JobRecord record)
    {
        // Null or empty JSON, or JSON that deserializes to null, gives a request carrying only the
        // record's DriveId; malformed JSON throws JsonException out of Rehydrate.
        var request = !string.IsNullOrEmpty(record.RequestJson)
            ? JsonSerializer.Deserialize<CleanupExecuteRequest>(record.RequestJson, CleanupDuplicatesJob.CamelCase)
                ?? new CleanupExecuteRequest { DriveId = record.DriveId }
            : new CleanupExecuteRequest { DriveId = record.DriveId };

        return new CleanupDuplicatesJob(request, _cleanup, _jobs);
    }
}
