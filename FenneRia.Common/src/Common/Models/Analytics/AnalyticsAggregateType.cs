namespace FenneRia.Common.Models.Analytics;

/// <summary>
/// How a metric's contribution is combined when aggregated across rows.
/// </summary>
public enum AnalyticsAggregateType
{
    /// <summary>Sum of per-row integer contributions.</summary>
    Count = 0,

    /// <summary>Sum of per-row decimal contributions.</summary>
    Sum = 1,

    /// <summary>Mean of per-row decimal contributions.</summary>
    Avg = 2,

    /// <summary>Min of per-row decimal contributions.</summary>
    Min = 3,

    /// <summary>Max of per-row decimal contributions.</summary>
    Max = 4,

    /// <summary>Percentage of the total.</summary>
    Pct = 5,

    /// <summary>Average (long name).</summary>
    Average = Avg,

    /// <summary>A byte total.</summary>
    Bytes = 6,

    /// <summary>A 0–100 score.</summary>
    Score = 7
}
