/*
 * Carries a license-inventory summary: per-SKU cost rows, tenant-level seat and spend rollups, and
 * a capability record for subscribed-SKU access.
 */
namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Unassigned-seat / waste view over the tenant's subscribed SKU inventory.
/// </summary>
public sealed class LicenseSummaryDto
{
    /// <summary>
    /// Each new summary builds its own capability record for the subscribed-SKU gate from false,
    /// the required permission name and a user-facing explanation.
    /// </summary>
    public CapabilityStatusDto Capability { get; set; } = new(
        CostCapabilityGate.SubscribedSkus,
        false,
        "LicenseAssignment.Read.All",
        "Microsoft 365 license inventory requires read access to your tenant's subscribed SKUs.");

    public List<SkuCostDto> Skus { get; set; } = new();
    public int TotalUnassignedSeats { get; set; }
    public double TotalPotentialAnnualSavings { get; set; }
    public bool IsTenantWide { get; set; }

    // License Management page rollups
    public double TotalLicensedAnnualSpend { get; set; }
    public double TotalIdleAnnualSpend { get; set; }
    public double OverallUtilizationPct { get; set; }
    public bool HasAnyPriceOverride { get; set; }
    public DateTime? LastScannedAtUtc { get; set; }
    public string CurrencyCode { get; set; } = "USD";
}
