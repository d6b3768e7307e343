namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Four-level impact scale used by line-item impact selectors.
/// </summary>
public enum CostImpactLevel
{
    /// <summary>Low impact.</summary>
    Low = 0,

    /// <summary>Medium impact.</summary>
    Medium = 1,

    /// <summary>High impact.</summary>
    High = 2,

    /// <summary>Very high impact.</summary>
    VeryHigh = 3
}
