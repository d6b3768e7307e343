using System.Text.Json;
using FenneRia.Common.Models.Remediation;
using FenneRia.Models;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Jobs;

/// <summary>
/// Job wrapping <see cref="ICleanupExecutionService.ExecuteActionsAsync"/> for the
/// Duplicates tab delete path. Silent = false: user-initiated bulk delete surfaces a progress card.
/// </summary>
public sealed class CleanupDuplicatesJob : IJob
{
    private readonly CleanupExecuteRequest _request;
    private readonly ICleanupExecutionService _cleanup;
    private readonly IJobService _jobs;

    /// <summary>camelCase JSON options — shared with the factory.</summary>
    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public CleanupDuplicatesJob(
        CleanupExecuteRequest request,
        ICleanupExecutionService cleanup,
        IJobService jobs)
    {
        _request = request;
        _cleanup = cleanup;
        _jobs = jobs;
    }

    public JobType Type => JobType.CleanupDuplicates;
    public string DriveId => _request.DriveId;
    /// <summary>
    /// Not silent, so the user sees a progress card for the bulk delete.
    /// </summary>
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Sequential;

    /// <summary>
    /// The request is stored as camelCase JSON. The factory reads it back with the same options,
    /// which lets an interrupted job be rebuilt.
    /// </summary>
    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // Total is the number of requested actions. It is the denominator for both the live
        // progress reports and the final one.
        var total = _request.Actions.Count;
        var result = await _cleanup.ExecuteActionsAsync(_request,
            (count, msg) => _jobs.ReportProgress(ctx.JobId, count, msg, total),
            ct, RemediationOutcomeKind.DuplicatesDeleted);

        // Final progress update includes failures so the persisted record shows them.
        _jobs.ReportProgress(ctx.JobId, result.Completed,
            result.Failed > 0
                ? $"Done — {result.Completed} deleted, {result.Failed} failed"
                : $"Done — {result.Completed} deleted",
            total);
    }
}
