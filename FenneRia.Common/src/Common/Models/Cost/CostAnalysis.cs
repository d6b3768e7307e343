/*
 * Data shapes for cost reporting: savings candidates for removed seats, recorded savings
 * decisions, and a mutable storage summary that holds reclaimable bytes per category plus
 * breakdown, top-site, top-library, trend and capability-warning lists.
 */
using FenneRia.Common.Models.Remediation;

namespace FenneRia.Common.Models.Cost;

/// <summary>
/// When the caller omits DecisionState, a candidate starts as Pending.
/// </summary>
public sealed record SavingsCandidateDto(
    long OutcomeId,
    string Label,
    int RemovedSeats,
    DateTime OccurredAtUtc,
    double EstimatedAnnualSavings,
    string CurrencyCode,
    SavingsDecisionState DecisionState = SavingsDecisionState.Pending);

public sealed record SavingsDecisionRowDto(
    SavingsDecisionState DecisionState,
    DateTime DecidedAtUtc,
    string? DecidedByUserId,
    string? Reason);

public sealed class StorageCostSummaryDto
{
    /// <summary>
    /// Defaults to the label of CostScope.Tenant, which is "All sites".
    /// </summary>
    public string ScopeLabel { get; set; } = CostScope.Tenant.Label;
    public long TotalReclaimableBytes { get; set; }
    public long RecycleBinBytes { get; set; }
    public long DuplicateBytes { get; set; }
    public long VersionHistoryBytes { get; set; }
    public long StaleContentBytes { get; set; }
    public long AbandonedSiteBytes { get; set; }
    public double TotalPotentialAnnualSavings { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    /// <summary>
    /// The lists start empty rather than null, so a summary with no analysis can still be
    /// enumerated.
    /// </summary>
    public List<StorageCategorySliceDto> Breakdown { get; set; } = [];
    public List<TopCostImpactorDto> TopSites { get; set; } = [];
    public List<TopCostImpactorDto> TopLibraries { get; set; } = [];
    public List<CostTrendPointDto> StorageTrend { get; set; } = [];
    public List<CapabilityStatusDto> CapabilityWarnings { get; set; } = [];
    public bool HasAnalysis { get; set; }
    /// <summary>
    /// False when version history could not be analyzed.
    /// </summary>
    public bool VersionHistoryAnalyzed { get; set; }
}
