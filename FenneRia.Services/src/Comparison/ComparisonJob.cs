/*
 * Wraps one already prepared comparison as a queue job. When the queue runs it, ExecuteAsync calls
 * the comparison service and forwards each progress update to the optional consumer and to the job
 * context, then settles Completion with the result, the cancellation or the error. ExecuteAsync
 * returns no value, so callers read the ComparisonResult only from Completion.
 */
using System.Text.Json;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Queue entry that runs a prepared hierarchy comparison.
/// </summary>
internal sealed class ComparisonJob : IJob
{
    private static readonly JsonSerializerOptions JsonOptions =
        new(JsonSerializerDefaults.Web);

    private readonly ComparisonRequest _request;
    private readonly PreparedComparison _prepared;
    private readonly IHierarchyComparisonService _comparison;
    private readonly IProgress<ComparisonProgress>? _consumerProgress;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Completion does not run inline on the
    /// job's thread when a TrySet call settles it.
    /// </summary>
    private readonly TaskCompletionSource<ComparisonResult> _completion = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public ComparisonJob(
        ComparisonRequest request,
        PreparedComparison prepared,
        IHierarchyComparisonService comparison,
        IProgress<ComparisonProgress>? consumerProgress)
    {
        _request = request;
        _prepared = prepared;
        _comparison = comparison;
        _consumerProgress = consumerProgress;
    }

    public JobType Type => JobType.ComparisonScan;
    /// <summary>
    /// Only the left root's drive is reported, even when the right root is on another drive.
    /// </summary>
    public string? DriveId => _request.Left.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Items;
    public string FileName => $"{_request.Left.DisplayName} ↔ {_request.Right.DisplayName}";
    public Task<ComparisonResult> Completion => _completion.Task;

    public string ToRequestJson() =>
        JsonSerializer.Serialize(_request, JsonOptions);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        try
        {
            // Each update goes to the consumer first and then to the job context with fixed values
            // 0 and -1. Updates from the two planning stages are flagged as preflight.
            var serviceProgress = new Progress<ComparisonProgress>(update =>
            {
                _consumerProgress?.Report(update);
                ctx.Report(new JobProgress(
                    0,
                    "items",
                    -1,
                    update.Message,
                    IsPreflight: update.Stage is ComparisonRunStage.PlanningMemory
                        or ComparisonRunStage.PlanningSpill));
            });
            var result = await _comparison.ComparePreparedAsync(
                _request,
                _prepared,
                serviceProgress,
                ct).ConfigureAwait(false);
            // In a culture that groups with commas, 1200 aligned items with 35 differences gives
            // "Compared 1,200 aligned items; 35 differences".
            ctx.Report(new JobProgress(
                result.Summary.Total,
                "items",
                -1,
                $"Compared {result.Summary.Total:N0} aligned items; {result.Summary.Different:N0} differences",
                IsPreflight: true));
            _completion.TrySetResult(result);
        }
        catch (OperationCanceledException exception)
        {
            _completion.TrySetCanceled(exception.CancellationToken);
            // The exception is rethrown after Completion is settled, so the job runner also sees
            // the cancellation.
            throw;
        }
        catch (Exception exception)
        {
            _completion.TrySetException(exception);
            // Completion is faulted before the rethrow, so awaiting callers see the same error the
            // runner does.
            throw;
        }
    }
}
