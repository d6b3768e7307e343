namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Represents a top cost-saving opportunity or waste driver in the environment.
/// </summary>
[PublicAPI]
public sealed record TopCostImpactorDto(
    string Title,
    CostCategory Category,
    double AnnualSavings,
    double PercentOfTotal);
