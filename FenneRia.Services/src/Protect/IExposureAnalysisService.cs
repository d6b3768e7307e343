using FenneRia.Common.Models.Protect;

namespace FenneRia.Services.Services.Protect;

/// <summary>
/// Orchestrates the Protect engine: analysis runs, detector execution,
/// scoring, exception application, and persistence.
/// </summary>
public interface IExposureAnalysisService
{
    /// <summary>
    /// Runs the exposure analysis for one drive's scanned items and persists
    /// the findings.
    /// </summary>
    void AnalyzeDrive(string driveId, string siteId,
        string scanJobId, DateTime scannedAtUtc);

    /// <summary>
    /// The dashboard aggregate across all analysed drives.
    /// </summary>
    Task<ProtectOverviewDto> GetOverviewAsync(CancellationToken ct = default);

    /// <summary>Findings matching <paramref name="query"/>.</summary>
    Task<IReadOnlyList<ExposureFinding>> GetFindingsAsync(
        ProtectFindingQuery query, CancellationToken ct = default);

    /// <summary>
    /// Shares that have gone stale, grouped for the stale-shares view.
    /// </summary>
    Task<ProtectStaleSharesDto> GetStaleSharesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ExceptionRule>> GetExceptionRulesAsync(CancellationToken ct = default);
    /// <summary>
    /// Looks up one finding by its Guid.
    /// </summary>
    Task<ExposureFinding> GetFindingByIdAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Moves the finding to newStatus and returns the audit event that records the change; note and
    /// actor are optional.
    /// </summary>
    Task<FindingAuditEvent> TransitionFindingAsync(
        Guid id, FindingStatus newStatus, string note = null,
        string actor = null, CancellationToken ct = default);

    /// <summary>
    /// Assigning an owner also produces an audit event.
    /// </summary>
    Task<FindingAuditEvent> AssignOwnerAsync(
        Guid id, string owner, string actor = null, CancellationToken ct = default);

    /// <summary>
    /// The recorded audit trail for one finding.
    /// </summary>
    Task<IReadOnlyList<FindingAuditEvent>> GetAuditEventsAsync(
        Guid id, CancellationToken ct = default);

    /// <summary>Returns the file path of the exported file.</summary>
    Task<string> ExportFindingsAsync(ProtectExportFormat format,
        ProtectFindingQuery query, CancellationToken ct = default);
}
