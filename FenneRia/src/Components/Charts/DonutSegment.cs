namespace FenneRia.Components.Charts;

/// <summary>
/// A data point for <see cref="DonutChart"/>.
/// </summary>
public record DonutSegment(string Label, double Percentage, string Color);
