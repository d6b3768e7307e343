/*
 * Holds two plain data shapes for cost opportunities: one finding with its rank, category, impact,
 * effort, reliability, status, savings figure and affected footprint, and one set of filter
 * criteria for querying stored findings.
 */
namespace FenneRia.Common.Models.Cost;

/// <summary>
/// A single ranked cost-savings finding.
/// </summary>
public sealed class CostOpportunityDto
{
    public long Id { get; set; }
    public int Rank { get; set; }
    /// <summary>
    /// The text properties start as empty strings rather than null, so a new instance has non-null
    /// Title, ReclaimableDisplay and AffectedDisplay until a caller assigns them.
    /// </summary>
    public string Title { get; set; } = "";
    public CostOpportunityType OpportunityType { get; set; }
    public CostCategory Category { get; set; }

    public string ReclaimableDisplay { get; set; } = "";

    public double PotentialAnnualSavings { get; set; }
    public CostImpactLevel ImpactLevel { get; set; }
    public CostEffortLevel EffortLevel { get; set; }
    public CostReliabilityLevel ReliabilityLevel { get; set; }
    public CostCapabilityGate CapabilityGate { get; set; }
    public CostOpportunityStatus Status { get; set; }
    public bool IncludedInRollup { get; set; }
    /// <summary>
    /// Falls back to "USD" when the creator leaves it unset; PotentialAnnualSavings is a plain
    /// double with no currency attached.
    /// </summary>
    public string CurrencyCode { get; set; } = "USD";
    public DateTime? LastCalculatedAtUtc { get; set; }
    public int? AffectedSiteCount { get; set; }
    public long ReclaimableBytes { get; set; }
    public int ReclaimableSeats { get; set; }
    public int AffectedUserCount { get; set; }
    public string AffectedDisplay { get; set; } = "";
}

/// <summary>Filter criteria for querying stored cost opportunities.</summary>
public sealed class CostOpportunityQuery
{
    /// <summary>
    /// Scope starts at the tenant value, while every other filter is nullable and can be left
    /// unset.
    /// </summary>
    public CostScope Scope { get; set; } = CostScope.Tenant;
    public CostCategory? Category { get; set; }
    public CostOpportunityStatus? Status { get; set; }
    public CostImpactLevel? Impact { get; set; }
    public CostEffortLevel? Effort { get; set; }
    public CostReliabilityLevel? Reliability { get; set; }
    public bool? IncludedInRollup { get; set; }
    public bool IncludeVersionHistory { get; set; }
}
