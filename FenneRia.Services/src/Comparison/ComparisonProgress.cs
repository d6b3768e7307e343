namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Progress snapshot streamed to the status line during a compare
/// (framework § 11.8.6, ADR-AD-181). Each instance describes the
/// in-progress work; the final instance for a run has
/// <see cref="Stage"/> == <see cref="ComparisonRunStage.Done"/>.
/// </summary>
public sealed record ComparisonProgress(
    ComparisonRunStage Stage,
    int LeftItems,
    int RightItems,
    int AlignedItems,
    string Message);
