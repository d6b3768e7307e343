namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Six-level effort scale used by line-item effort selectors.
/// </summary>
public enum CostEffortLevel
{
    /// <summary>Trivial change.</summary>
    Trivial = 0,

    /// <summary>Low effort.</summary>
    Low = 1,

    /// <summary>Low to medium effort.</summary>
    LowMedium = 2,

    /// <summary>Medium effort.</summary>
    Medium = 3,

    /// <summary>Medium to high effort.</summary>
    MediumHigh = 4,

    /// <summary>High effort.</summary>
    High = 5
}
