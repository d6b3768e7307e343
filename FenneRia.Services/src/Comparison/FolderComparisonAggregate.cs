namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Terminal-state rollup of an entire folder subtree's leaf file rows.
/// Derived from a folder's subtree and exposed on a folder's own
/// <see cref="ComparisonRow"/> (default-collapsed folders renormalise to
/// this view). Per framework § 11.8.
/// <para>
/// <see cref="IsComplete"/> is <see langword="false"/> for any subtree
/// containing at least one in-flight (<c>Pending</c>) or failed
/// (<c>Error</c>) descendant. <see cref="Conflicts"/>,
/// <see cref="Pending"/>, and <see cref="Errors"/> expose those partial
/// states explicitly so the UI can render the framework's
/// null / pending / error display semantics (§ 11.8.6) instead of
/// rendering a partial rollup as if it were complete.
/// </para>
/// </summary>
public sealed record FolderComparisonAggregate(
    int Total,
    int Equal,
    int Different,
    int LeftOnly,
    int RightOnly,
    int Conflicts,
    int Pending,
    int Errors,
    bool IsComplete);
