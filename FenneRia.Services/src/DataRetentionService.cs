using FenneRia.Persistence.Configuration;
using FenneRia.Persistence.Data;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FenneRia.Services.Services;

/// <summary>
/// Removes tenant data older than the "Retention" settings allow: finished jobs, readiness scores
/// beyond the newest per drive, analytics snapshots, indexed-scope history and audit entries.
/// Runs after sign-in, once recovery has reconciled the jobs.
/// </summary>
public sealed class DataRetentionService
{
    private readonly IOptions<RetentionOptions> _options;
    private readonly IJobRepository _jobs;
    private readonly IAnalysisRepository _analysis;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IAuditLogRepository _auditLog;
    private readonly ILogger<DataRetentionService> _logger;

    public DataRetentionService(
        IOptions<RetentionOptions> options,
        IJobRepository jobs,
        IAnalysisRepository analysis,
        IDriveIndexRepository driveIndex,
        IAuditLogRepository auditLog,
        ILogger<DataRetentionService> logger)
    {
        _options = options;
        _jobs = jobs;
        _analysis = analysis;
        _driveIndex = driveIndex;
        _auditLog = auditLog;
        _logger = logger;
    }

    public void PurgeExpiredData()
    {
        var o = _options.Value;
        var jobs = _jobs.PurgeOldJobs(o.JobsRetentionDays);
        var scores = _analysis.PurgeOldScores(o.ReadinessScoresKeepPerDrive);
        var analytics = _analysis.PurgeOldAnalytics(o.AnalyticsRetentionDays);
        var scopes = _driveIndex.PurgeOldIndexedScopesHistory(o.IndexedScopesHistoryRetentionDays);
        var audit = _auditLog.PurgeOldAuditLogs(o.AuditLogRetentionDays);
        _logger.LogInformation(
            "Retention removed {Jobs} jobs, {Scores} scores, {Analytics} analytics rows, {Scopes} scope history rows, {Audit} audit entries",
            jobs, scores, analytics, scopes, audit);
    }
}
