namespace FenneRia.Services.Services.Comparison;
/// <summary>
/// Describes one comparison exclusion by path pattern.
/// </summary>
public sealed record ComparisonExclusion(string Pattern, bool IsPrefix = true);
