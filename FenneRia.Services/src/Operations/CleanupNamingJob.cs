/*
 * Runs a cleanup rename as an orchestrated job and rebuilds it from a stored job record. The job
 * hands its request to the cleanup execution service and relays progress to the job service
 * against the number of actions. It finishes by posting a summary. The factory deserializes the
 * stored camel-case request or falls back to one holding only the drive id.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Orchestrated <see cref="JobType.CleanupNaming"/>
/// (rename) run.
/// </summary>
public sealed class CleanupNamingJob(
    CleanupExecuteRequest request,
    ICleanupExecutionService cleanup,
    IJobService jobs) : IJob
{
    /// <summary>
    /// Shared by ToRequestJson and CleanupNamingJobFactory so that stored requests read back with
    /// the same property names.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public JobType Type => JobType.CleanupNaming;
    public string DriveId => request.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.ProcessedOverTotal;

    public string ToRequestJson() => JsonSerializer.Serialize(request, CamelCase);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        var total = request.Actions.Count;
        var result = await cleanup.ExecuteActionsAsync(
            request,
            (count, message) => jobs.ReportProgress(ctx.JobId, count, message, total),
            ct);
        // The final report counts renamed items only; with 5 actions and 1 failure it shows 4 of
        // 5.
        var summary = result.Failed > 0
            ? $"Done — {result.Completed} renamed, {result.Failed} failed"
            : $"Done — {result.Completed} renamed";
        jobs.ReportProgress(ctx.JobId, result.Completed, summary, total);
    }
}

public sealed class CleanupNamingJobFactory(
    ICleanupExecutionService cleanup,
    IJobService jobs) : IJobFactory
{
    public JobType Type => JobType.CleanupNaming;
    public IJob Rehydrate(JobRecord record)
    {
        // A record with no JSON, or JSON that deserializes to null, yields a request with only the
        // drive id set.
        var request = !string.IsNullOrEmpty(record.RequestJson)
            ? JsonSerializer.Deserialize<CleanupExecuteRequest>(record.RequestJson, CleanupNamingJob.CamelCase)
              ?? new CleanupExecuteRequest { DriveId = record.DriveId }
            : new CleanupExecuteRequest { DriveId = record.DriveId };
        return new CleanupNamingJob(request, cleanup, jobs);
    }
}
