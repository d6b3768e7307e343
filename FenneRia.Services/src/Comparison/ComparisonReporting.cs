/*
 * Classifies comparison statuses and renders a request with its result as a Markdown report.
 * ToMarkdown writes a header from the request's roots and profile, a summary table from
 * result.Summary, one table line per result row, and a warnings section only when there are
 * warnings. Every free-text value passes through Escape so that pipes and line breaks cannot break
 * the table layout.
 */
using System;
using System.Linq;
using System.Text;

namespace FenneRia.Services.Services.Comparison;

public static class ComparisonStatusFilters
{
    /// <summary>
    /// Any status outside these four counts as a difference, so TypeConflict, PossibleMatch and
    /// Error are differences as well as conflicts.
    /// </summary>
    public static bool IsDifference(ComparisonOverallStatus status) =>
        status is not (ComparisonOverallStatus.Unknown
            or ComparisonOverallStatus.Pending
            or ComparisonOverallStatus.Equal
            or ComparisonOverallStatus.Excluded);

    /// <summary>
    /// This is a subset of the difference statuses.
    /// </summary>
    public static bool IsConflict(ComparisonOverallStatus status) =>
        status is ComparisonOverallStatus.TypeConflict or ComparisonOverallStatus.PossibleMatch or ComparisonOverallStatus.Error;
}

/// <summary>
/// Stable Markdown export. It contains comparison facts and findings, not proposed actions or scores.
/// </summary>
public static class ComparisonReportFormatter
{
    public static string ToMarkdown(ComparisonRequest request, ComparisonResult result)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# FenneRia Hierarchical Comparison Report");
        builder.AppendLine();
        // A null Path is shown as "/".
        builder.AppendLine($"- Left: `{Escape(request.Left.DisplayName)}` (`{Escape(request.Left.Path ?? "/")}`)");
        builder.AppendLine($"- Right: `{Escape(request.Right.DisplayName)}` (`{Escape(request.Right.Path ?? "/")}`)");
        builder.AppendLine($"- Profile: {Escape(request.Profile.Name)}");
        // The "O" format gives a round-trip ISO 8601 timestamp.
        builder.AppendLine($"- Completed (UTC): {result.CompletedAtUtc:O}");
        builder.AppendLine($"- Result completeness: {(result.IsPartial ? "Partial" : "Complete")}");
        builder.AppendLine();
        builder.AppendLine("## Summary");
        builder.AppendLine();
        builder.AppendLine("| Aligned | Equal | Different | Left only | Right only | Conflicts | Pending | Errors |");
        builder.AppendLine("| ---: | ---: | ---: | ---: | ---: | ---: | ---: | ---: |");
        // The "Aligned" column shows Summary.Total.
        builder.AppendLine($"| {result.Summary.Total} | {result.Summary.Equal} | {result.Summary.Different} | {result.Summary.LeftOnly} | {result.Summary.RightOnly} | {result.Summary.Conflicts} | {result.Summary.Pending} | {result.Summary.Errors} |");
        builder.AppendLine();
        builder.AppendLine("## Item results");
        builder.AppendLine();
        builder.AppendLine("| Relative path | Status | Confidence | Comparison basis | Left size | Right size |");
        builder.AppendLine("| --- | --- | --- | --- | ---: | ---: |");
        foreach (var row in result.Rows)
        {
            // Only the first basis is shown, and an empty list shows "Unavailable"; a missing side
            // shows a dash, so a left-only row has "—" as its right size. Status and Confidence
            // are written as is, without Escape.
            builder.Append("| `").Append(Escape(row.RelativePath)).Append("` | ").Append(row.Status)
                .Append(" | ").Append(row.Confidence)
                .Append(" | ").Append(Escape(row.Bases.FirstOrDefault()?.Summary ?? "Unavailable"))
                .Append(" | ").Append(row.Left?.Size.ToString() ?? "—")
                .Append(" | ").Append(row.Right?.Size.ToString() ?? "—")
                .AppendLine(" |");
        }
        // Warnings is never null because the result record defaults it to an empty list.
        if (result.Warnings.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("## Warnings and incomplete checks");
            builder.AppendLine();
            foreach (var warning in result.Warnings) builder.AppendLine($"- {Escape(warning)}");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Each CR and each LF becomes a space, so "a\r\nb" becomes "a  b" with two spaces.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("|", "\\|", StringComparison.Ordinal).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal);
}
