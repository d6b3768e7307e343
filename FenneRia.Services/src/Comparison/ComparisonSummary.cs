namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Tally of comparison statuses across a comparison. Rendered in the
/// Results Area header (framework § 11.8.6,
/// § 11.10.6) and consumed by the status line fan-out. Per ADR-2026-107
/// ADR-AD-181.
/// </summary>
/// <param name="Total">Total number of rows.</param>
/// <param name="Equal">Rows where both sides match.</param>
/// <param name="Different">Rows where both sides differ on size, mtime, or content.</param>
/// <param name="LeftOnly">Rows present on the left side only.</param>
/// <param name="RightOnly">Rows present on the right side only.</param>
/// <param name="Conflicts">Rows where the comparison could not decide which side is the edited copy.</param>
/// <param name="Pending">Rows still being compared or waiting on a verdict from a missing hash leg.</param>
/// <param name="Errors">Rows that failed (e.g. file not found, unreadable).</param>
public sealed record ComparisonSummary(
    int Total,
    int Equal,
    int Different,
    int LeftOnly,
    int RightOnly,
    int Conflicts,
    int Pending,
    int Errors)
{
    /// <summary>
    /// The all-zero summary, used as the default before any rows land.
    /// </summary>
    public static ComparisonSummary Empty { get; } = new(0, 0, 0, 0, 0, 0, 0, 0);
}
