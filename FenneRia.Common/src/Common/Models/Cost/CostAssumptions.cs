namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Tenant- or workspace-scoped inputs the raw scan facts don't carry: what a stored gigabyte costs,
/// what the seats are assumed to cost per SKU, and how long a finding has to sit untouched before it
/// counts as stale, dormant or abandoned.
/// </summary>
public sealed class CostAssumptions
{
    public CostScopeType ScopeType { get; set; }
    public string? ScopeId { get; set; }

    /// <summary>Customer-supplied storage unit price, applied to reclaimable bytes.</summary>
    public double StorageCostPerGbYear { get; set; }

    public const double DefaultStorageCostPerGbYear = 2.4;

    /// <summary>
    /// Zero by default, so seats contribute no savings until a price is supplied.
    /// </summary>
    public double DefaultAnnualSeatPrice { get; set; } = 0;

    public DateTime? UpdatedAtUtc { get; set; }

    /// <summary>
    /// Without a scope this falls back to the tenant scope with a null ScopeId; only the storage
    /// price is set here, so seat prices stay at zero and SKU prices stay empty.
    /// </summary>
    public static CostAssumptions Default(CostScope? scope = null)
    {
        return new CostAssumptions
        {
            ScopeType = scope?.ScopeType ?? CostScopeType.Tenant,
            ScopeId = scope?.ScopeId,
            StorageCostPerGbYear = DefaultStorageCostPerGbYear,
        };
    }

    public string CurrencyCode { get; set; } = "USD";

    /// <summary>
    /// Customer-supplied annual seat price keyed by SKU. Empty by default.
    /// </summary>
    public Dictionary<string, double> SkuAnnualPrices { get; set; } = new();

    /// <summary>
    /// Defaults are 730 days for content, 90 for licenses and 180 for sites.
    /// </summary>
    public int StaleContentThresholdDays { get; set; } = 730;

    public int DormantLicenseThresholdDays { get; set; } = 90;

    public int AbandonedSiteThresholdDays { get; set; } = 180;

    /// <summary>
    /// Defaults to 1 GiB: 1024 * 1024 * 1024 = 1,073,741,824 bytes, which still fits in an int
    /// before widening to long.
    /// </summary>
    public long VersionBloatThresholdBytes { get; set; } = 1024 * 1024 * 1024;
}
