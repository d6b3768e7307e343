using FenneRia.Common.Models.Protect;

namespace FenneRia.Common.Models.Remediation;

/// <summary>
/// Immutable record of a single confirmed remediation action.
/// Maps to the dbo.RemediationOutcomes table as defined in the canonical TDD.
/// </summary>
public sealed class RemediationOutcome
{
    /// <summary>
    /// Zero until the row is stored, so a fresh outcome cannot be told apart by Id alone.
    /// </summary>
    public long Id { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string? DriveId { get; set; }
    public string? SiteId { get; set; }
    public RemediationOutcomeKind Kind { get; set; }
    /// <summary>
    /// Only meaningful for kinds that free storage; other kinds leave it at zero and the savings
    /// totals add it as is.
    /// </summary>
    public long ReclaimedBytes { get; set; }
    /// <summary>
    /// Seat count removed by this action; zero when the action frees storage rather than licenses.
    /// </summary>
    public int RemovedSeats { get; set; }
    public int ItemCount { get; set; }

    /// <summary>
    /// Provenance classification (decision record 2026-07-14 §3.4).
    /// Must be set to a specific value before passing an outcome
    /// to the savings export aggregator.
    /// </summary>
    public SavingsProvenance Provenance { get; set; }

    /// <summary>
    /// Disambiguates the recommendation that produced this outcome
    /// (e.g. 1 = Teams File Archival,
    ///  2 = OneDrive Old File Cleanup,
    ///  3 = SharePoint Large File Relocation). Nullable because
    /// user-initiated actions (e.g. a manual "apply" button click
    /// without a queued recommendation) may not have an originating
    /// opportunity.
    /// </summary>
    public int? SourceOpportunityType { get; set; }

    /// <summary>
    /// Decision review state for this outcome.
    /// Defaults to <see cref="SavingsDecisionState.Accepted"/> so existing
    /// outcomes (which predate this feature) are not flagged as undecided.
    /// </summary>
    public SavingsDecisionState DecisionState { get; set; }
        = SavingsDecisionState.Accepted;

    /// <summary>
    /// Null when the action was not run as part of a queued job.
    /// </summary>
    public string? JobId { get; set; }
    public string? PerformedByUserId { get; set; }
    public string? Notes { get; set; }
}
