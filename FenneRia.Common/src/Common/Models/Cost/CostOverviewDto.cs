namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Read-only snapshot of the cost dashboard's top-strip KPIs and its three
/// panels (utilization/reclaimable storage, savings opportunity trend, top
/// cost impactors plus the recent-verified-savings ledger).
/// </summary>
public sealed class CostOverviewDto
{
    /// <summary>
    /// Defaults to the tenant-wide scope label, so an overview built without a scope still shows a
    /// label.
    /// </summary>
    public string ScopeLabel { get; set; } = CostScope.Tenant.Label;
    public DateTime? LastAnalysisAtUtc { get; set; }
    public double TotalPotentialAnnualSavings { get; set; }
    /// <summary>
    /// Null when there is no prior scan to compare against, as distinct from a real zero change.
    /// </summary>
    public double? PercentChangeVsPriorScan { get; set; }
    public double LicensePotentialAnnualSavings { get; set; }
    public double StoragePotentialAnnualSavings { get; set; }
    public double VerifiedSavingsYtd { get; set; }
    public int VerifiedActionCount { get; set; }
    /// <summary>
    /// All money figures in this snapshot are in this currency; it defaults to USD when unset.
    /// </summary>
    public string CurrencyCode { get; set; } = "USD";

    // Reclaimable storage breakdown (utilization/reclaimable panel)
    public long TotalReclaimableBytes { get; set; }
    public int ReclaimableSiteCount { get; set; }

    /// <summary>
    /// Lists start empty rather than null, so an empty scan gives empty panels without null checks.
    /// </summary>
    public List<StorageCategorySliceDto> ReclaimableBreakdown { get; set; } = new();
    public List<CostTrendPointDto> PotentialSavingsTrend { get; set; } = new();
    public List<CostTrendPointDto> VerifiedSavingsTrend { get; set; } = new();
    public List<TopCostImpactorDto> TopCostImpactors { get; set; } = new();
    public List<VerifiedSavingsRowDto> RecentVerifiedSavings { get; set; } = new();
    public List<CapabilityStatusDto> CapabilityWarnings { get; set; } = new();
}
