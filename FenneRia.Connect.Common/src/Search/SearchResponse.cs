/*
 * Carries one page of search rows plus flags and counts telling how complete the search was.
 */
using FenneRia.Connect.Common.Indexing;

namespace FenneRia.Connect.Common.Search;

public sealed record SearchResponse
{
    public required IReadOnlyList<SearchRow> Rows { get; init; }
    public required PageInfo Page { get; init; }

    // Partial semantics:
    public bool IsPartial { get; init; }
    public string? PartialReason { get; init; }     // human-readable
    /// <summary>
    /// Set independently of IsPartial; nothing here ties them together.
    /// </summary>
    public bool ResultCapReached { get; init; }

    // Coverage state.
    public IReadOnlyList<IndexCoverageWarning> CoverageWarnings { get; init; } = Array.Empty<IndexCoverageWarning>();
    /// <summary>
    /// Like CoverageWarnings, defaults to an empty array when left unset.
    /// </summary>
    public IReadOnlyList<UnindexedTarget>      UnindexedTargets { get; init; } = Array.Empty<UnindexedTarget>();

    /// <summary>
    /// Both counts default to zero when unset.
    /// </summary>
    public int TargetsSearched { get; init; }
    public int TargetsInScope { get; init; }

    public IReadOnlyList<IndexJobRef> IndexJobs { get; init; } = Array.Empty<IndexJobRef>();
}
