namespace FenneRia.Common.Models.Protect;

/// <summary>
/// The optional IDs are not validated against each other, so an ItemId can arrive without a DriveId
/// or SiteId.
/// </summary>
public sealed record EvaluationContext(
    /// Why: Risk score, completeness, and dependency queries are always run-scoped.
    Guid ScanRunId,
    /// Why: Evaluations need a stable timestamp so repeated runs can be compared deterministically.
    DateTimeOffset ObservedAt,
    /// Why: Site-level aggregates need this even before site-specific protection policies are fully implemented.
    string? SiteId = null,
    /// Why: Drive-level risk rolls up from DriveRiskSnapshot and DrivePolicySnapshot.
    string? DriveId = null,
    /// Why: Item-level explanations need this when a reason is rendered outside a drive summary.
    string? ItemId = null);
