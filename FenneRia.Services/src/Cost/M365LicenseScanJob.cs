/*
 * Runs as a cost-analysis job for one cost scope: it scans and persists licence data for that
 * scope, then records a cost run, passing the scan's progress messages on to the job context.
 */
using FenneRia.Common.Models.Cost;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Cost;

public sealed class M365LicenseScanJob : IJob
{
    private readonly CostScope _scope;
    private readonly IM365LicenseService _licenses;
    private readonly ICostAnalysisService _cost;

    public M365LicenseScanJob(CostScope scope, IM365LicenseService licenses, ICostAnalysisService cost)
    {
        _scope = scope;
        _licenses = licenses;
        _cost = cost;
    }

    public JobType Type => JobType.CostAnalysis;
    public string DriveId => string.Empty;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Determinate;

    public string? ToRequestJson() => null;

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // The progress callback ignores its first argument and reports only the message; if the
        // scan throws, execution stops here and no cost run is recorded.
        await _licenses.ScanAndPersistAsync(_scope, (_, m) => ctx.Report(new JobProgress(0, "items", -1, m)), ct);
        // Record a cost run so the new license snapshot is reflected in the cost figures.
        await _cost.RecordRunAsync(_scope, null, ct);
    }
}
