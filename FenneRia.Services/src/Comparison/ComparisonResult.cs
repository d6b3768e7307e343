using System;
using System.Collections.Generic;

namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Result of one comparison run. IsPartial and Warnings are rendered in the Markdown report's
/// completeness line and warnings section.
/// </summary>
public sealed record ComparisonResult(
    IReadOnlyList<ComparisonRow> Rows,
    ComparisonSummary Summary,
    DateTimeOffset CompletedAtUtc,
    bool IsPartial,
    IReadOnlyList<string>? Warnings = null,
    ComparisonAcquisitionInfo? LeftAcquisition = null,
    ComparisonAcquisitionInfo? RightAcquisition = null)
{
    /// <summary>Never null: a result rebuilt without warnings (the page's report export) has none.</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Warnings ?? [];
}
