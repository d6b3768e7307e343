/*
 * Runs a noise cleanup as an orchestrated job and rebuilds it from a stored job record. The job
 * passes its request to the cleanup execution service with the Noise outcome kind and relays
 * progress to the job service against the action count. It ends with a summary of cleaned and
 * failed items. The factory restores the camel-case request from the record or falls back to one
 * holding only the drive id.
 */
using System.Text.Json;
using FenneRia.Common.Models.Remediation;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Orchestrated <see cref="JobType.CleanupNoise"/>
/// (noise) run.
/// </summary>
public sealed class CleanupNoiseJob(
    CleanupExecuteRequest request,
    ICleanupExecutionService cleanup,
    IJobService jobs) : IJob
{
    /// <summary>
    /// Used for both serializing and rehydrating requests, so the two must not diverge.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public JobType Type => JobType.CleanupNoise;
    public string DriveId => request.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.ProcessedOverTotal;

    public string ToRequestJson() => JsonSerializer.Serialize(request, CamelCase);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // The total is fixed from the request's action list before execution starts.
        var total = request.Actions.Count;
        var result = await cleanup.ExecuteActionsAsync(
            request,
            (count, message) => jobs.ReportProgress(ctx.JobId, count, message, total),
            ct,
            // Stamp the audit rows of this job as Noise.
            RemediationOutcomeKind.Noise);
        // The closing progress value is the completed count, so failed actions leave the bar short
        // of the total.
        var summary = result.Failed > 0
            ? $"Done — {result.Completed} cleaned, {result.Failed} failed"
            : $"Done — {result.Completed} cleaned";
        jobs.ReportProgress(ctx.JobId, result.Completed, summary, total);
    }
}

public sealed class CleanupNoiseJobFactory(
    ICleanupExecutionService cleanup,
    IJobService jobs) : IJobFactory
{
    public JobType Type => JobType.CleanupNoise;
    public IJob Rehydrate(JobRecord record)
    {
        // Missing or null-valued JSON gives a request with only the drive id set.
        var request = !string.IsNullOrEmpty(record.RequestJson)
            ? JsonSerializer.Deserialize<CleanupExecuteRequest>(record.RequestJson, CleanupNoiseJob.CamelCase)
              ?? new CleanupExecuteRequest { DriveId = record.DriveId }
            : new CleanupExecuteRequest { DriveId = record.DriveId };
        return new CleanupNoiseJob(request, cleanup, jobs);
    }
}
