/*
 * Runs a freshness cleanup request through ICleanupExecutionService and forwards each progress
 * callback to IJobService under the job's id, using the action count as the total, then posts a
 * closing summary. The request serializes to camelCase JSON, which CleanupFreshnessJobFactory
 * reads back to rebuild the job after an interruption.
 */
using System.Text.Json;
using FenneRia.Common.Models.Remediation;
using FenneRia.Models;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Jobs;

/// <summary>
/// Job wrapping <see cref="ICleanupExecutionService.ExecuteActionsAsync"/> for the
/// Freshness tab delete path.
/// </summary>
public sealed class CleanupFreshnessJob : IJob
{
    private readonly CleanupExecuteRequest _request;
    private readonly ICleanupExecutionService _cleanup;
    private readonly IJobService _jobs;

    /// <summary>camelCase JSON options — shared with the factory.</summary>
    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public CleanupFreshnessJob(
        CleanupExecuteRequest request,
        ICleanupExecutionService cleanup,
        IJobService jobs)
    {
        _request = request;
        _cleanup = cleanup;
        _jobs = jobs;
    }

    public JobType Type => JobType.CleanupFreshness;
    public string DriveId => _request.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Sequential;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // The total is fixed from the request before execution starts and is passed as the
        // denominator on every progress report, including the final one.
        var total = _request.Actions.Count;
        // Outcomes from this run are tagged StaleDeleted, while the callback passes the service's
        // running count and message straight through.
        var result = await _cleanup.ExecuteActionsAsync(_request,
            (count, msg) => _jobs.ReportProgress(ctx.JobId, count, msg, total),
            ct, RemediationOutcomeKind.StaleDeleted);

        // Example: 10 actions with 8 completed and 2 failed report 8 of 10 with "Done — 8 deleted,
        // 2 failed"; with no failures the failure clause is dropped.
        _jobs.ReportProgress(ctx.JobId, result.Completed,
            result.Failed > 0
                ? $"Done — {result.Completed} deleted, {result.Failed} failed"
                : $"Done — {result.Completed} deleted",
            total);
    }
}
