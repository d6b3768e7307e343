using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// Re-runs post-scan analysis for a drive whose analysis was interrupted or never materialized.
/// Marked Silent so the monitor doesn't add a feed row for what's effectively a background restoration.
public sealed class AnalysisRecoveryJob : IJob
{
    private readonly string _driveId;
    private readonly AnalysisService _analysis;

    public AnalysisRecoveryJob(string driveId, AnalysisService analysis)
    {
        _driveId = driveId;
        _analysis = analysis;
    }

    public JobType Type => JobType.AnalysisRecovery;
    public string? DriveId => _driveId;
    public bool Silent => true;
    public JobProgressKind ProgressType => JobProgressKind.Determinate;

    /// <summary>
    /// The job rebuilds itself from the drive id alone, so no request payload is stored.
    /// </summary>
    public string? ToRequestJson() => null; // calls the same in-process service; nothing to persist

    public Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // Standard post-scan analysis path: persists readiness score, drive analytics and
        // derived aggregates for the drive. JobId is set so analysis rows carry the
        // recovery job's id (helps audit).
        _analysis.RunPostScanAnalysis(_driveId, null, ctx.JobId);
        // The analysis runs synchronously on the calling thread and ignores the cancellation
        // token, so a started recovery runs to completion.
        return Task.CompletedTask;
    }
}
