/*
 * Holds the settable scope, source identifiers, status, timing and summed totals recorded for a
 * single cost-analysis pass, with no behavior of its own.
 */
namespace FenneRia.Common.Models.Cost;

/// <summary>
/// The verdict of one cost-analysis pass — one row per run, not per opportunity.
/// </summary>
public sealed class CostAnalysisRun
{
    public long Id { get; set; }

    public CostScopeType ScopeType { get; set; }
    public string? ScopeId { get; set; }

    public string? JobId { get; set; }
    public string? SourceScanId { get; set; }
    public string? AssumptionsVersion { get; set; }

    /// <summary>
    /// A run built without assigning Status reads as Completed, so a pass that fails has to set its
    /// status explicitly.
    /// </summary>
    public CostAnalysisRunStatus Status { get; set; } = CostAnalysisRunStatus.Completed;

    public DateTime? StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }

    public int IncludedOpportunityCount { get; set; }
    public double TotalPotentialAnnualSavings { get; set; }
    public double TotalVerifiedSavingsYtd { get; set; }
    public long TotalReclaimableBytes { get; set; }

    public string? ErrorMessage { get; set; }
}
