/*
 * Holds one SKU's seat counts, configured unit price and savings, and derives a utilization
 * percentage from those counts.
 */
namespace FenneRia.Common.Models.Cost;

/// <summary>
/// One tenant SKU's seat-level financial norms.
/// </summary>
public sealed class SkuCostDto
{
    public string SkuId { get; set; } = "";
    public string SkuPartNumber { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int PrepaidEnabledUnits { get; set; }
    public int ConsumedUnits { get; set; }
    public int UnassignedUnits { get; set; }
    public double ConfiguredAnnualUnitPrice { get; set; }
    public double PotentialAnnualSavings { get; set; }
    public bool IsPriceOverridden { get; set; }

    /// <summary>
    /// Computed on every read: 45 consumed of 60 prepaid gives 75.0. Zero prepaid units yields 0
    /// instead of dividing by zero, and results above 100 are not clamped.
    /// </summary>
    public double UtilizationPct => PrepaidEnabledUnits > 0
        ? ConsumedUnits * 100.0 / PrepaidEnabledUnits
        : 0;
}
