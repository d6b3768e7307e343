namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// One row of the comparison preview's Master-Detail grid, per framework
/// § 15.3.5.3. The shape mirrors the file-level
/// <see cref="FenneRia.Integration.Models.Metadata.ComparisonResult"/> from
/// D3a step 4 (framework § 15.3.4.6) but is lifted to two-sided tree form:
/// each side of the row is one <see cref="ComparisonItem"/> tree, and the
/// row's status is the combined two-sided comparison. Per-scope tuning bases
/// (<c>size+mtime</c>, <c>+quickXor</c>, <c>+sha1</c>; framework §§ 11.5.4,
/// 15.9) ride on <see cref="Bases"/>.
/// </summary>
/// <remarks>
/// <para>
/// A row owns its identity as <see langword="init"/> state at
/// construction — it does not change over a row's lifetime. The mutable
/// <c>{ get; set; }</c> surface is reserved for things the comparison
/// coordinator updates in place rather than by swap:
/// <see cref="Status"/>, <see cref="Aggregate"/>, and the per-row
/// view-state flags <see cref="IsExpanded"/> / <see cref="IsSelected"/>
/// that the
/// <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/>
/// batching layer (§ 11.8.10) reads and writes during streaming and panel
/// interaction. Per ADR-2026-107 ADR-AD-184.
/// </para>
/// </remarks>
public sealed class ComparisonRow
{
    /// <summary>
    /// Stable per-panel id for this row. Used as the <see cref="System.Linq.Enumerable.ToDictionary{TSource, TKey}(System.Collections.Generic.IEnumerable{TSource}, System.Func{TSource, TKey})"/>
    /// key the Source dropdowns target in a custom diff
    /// (framework § 11.8.8); also the join key for
    /// <see cref="ParentRowId"/>.
    /// </summary>
    public required string RowId { get; init; }

    /// <summary>
    /// Id of the containing folder row, recorded at construction.
    /// Populated for every row produced by the row pipeline —
    /// folder rows and leaf rows alike — except the root synthetic
    /// row, which is <see langword="null"/>. Back-link so children
    /// can roll themselves up into the parent's
    /// <see cref="Aggregate"/>. Per ADR-2026-107 ADR-AD-181.
    /// </summary>
    public string? ParentRowId { get; init; }

    /// <summary>
    /// Relative path of the row, left-side casing preserved. Same shape as
    /// <c>ComparisonResult.FileName</c> at the folder-comparison level
    /// (framework § 15.3.4.6) — i.e. the path as authored, not the
    /// case-folded compare key.
    /// </summary>
    public required string RelativePath { get; init; }

    /// <summary>
    /// Depth from the synthetic root, where the root's children are depth 1.
    /// Drives the grid's tree indentation (§ 11.8).
    /// </summary>
    public int Depth { get; init; }

    /// <summary>
    /// Left-side tree node, or <see langword="null"/> for a right-only row
    /// (rule 11 in framework § 11.7.6 — missing sides render as blank,
    /// not as a status colour).
    /// </summary>
    public ComparisonItem? Left { get; init; }

    /// <summary>
    /// Right-side tree node, or <see langword="null"/> for a left-only row.
    /// </summary>
    public ComparisonItem? Right { get; init; }

    /// <summary>
    /// Two-sided combined status per framework § 11.7.6. Distinct from
    /// <see cref="ComparisonItem.Status"/> (one-sided): a leaf can be
    /// <see cref="ComparisonOverallStatus.LeftOnly"/> while its sibling
    /// <see cref="ComparisonItem"/> is <see cref="ComparisonItemStatus.Match"/>;
    /// the row's <c>Status</c> is the combined outcome.
    /// <para>
    /// Declared <c>{ get; set; }</c> rather than <see langword="init"/>
    /// because the comparison coordinator recomputes ancestor-chain
    /// statuses when child rows arrive and flip — mutating this field
    /// in place avoids paying an <see cref="System.Collections.ObjectModel.ObservableCollection{T}.Move"/>
    /// relocation per ancestor on every change. Per § 11.3 / framework
    /// § 11.8.12: the UI rebinds via <c>INotifyPropertyChanged</c> on
    /// the row's view-model wrapper, not by swapping the collection
    /// element.
    /// </para>
    /// </summary>
    public ComparisonOverallStatus Status { get; set; }

    /// <summary>
    /// Identity-resolution confidence (framework § 11.7.8 determinism
    /// rule; ADR-AD-182). <see cref="ComparisonConfidence.Inconclusive"/>
    /// gates the grid's bold status-text intensification on the
    /// <see cref="ComparisonConfidence"/> axis.
    /// </summary>
    public ComparisonConfidence Confidence { get; init; }

    /// <summary>
    /// Per-row tuning bases used to reach <see cref="Status"/>. Carried
    /// through when the preview is pinned to a run via the Export pre-filter
    /// (framework § 15.3.4.7) and rendered in the grid as columns per
    /// framework § 15.11.1. Matches the existing assembly's wire tokens
    /// from ADR-2026-088 ADR-AD-173.
    /// </summary>
    public IReadOnlyList<ComparisonBasis> Bases { get; init; } = [];

    /// <summary>
    /// Derived folder rollup of the subtree under this row. Null for file
    /// rows. The <see cref="FolderComparisonAggregate.IsComplete"/> flag
    /// is <see langword="false"/> for any in-flight subtree, and the
    /// grid substitutes the framework's display placeholder per
    /// § 11.8.6. Per ADR-2026-107 ADR-AD-181.
    /// </summary>
    /// <remarks>
    /// Declared <c>{ get; set; }</c> rather than <see langword="init"/>
    /// because the coordinator recomputes ancestor-chain aggregates when
    /// child rows arrive and flip — exactly the same propagation pattern
    /// flagged on <see cref="Status"/> above. Mutating in place avoids
    /// <see cref="System.Collections.ObjectModel.ObservableCollection{T}.Move"/>
    /// churn at every ancestor depth on every child flip; the UI rebinds
    /// via <c>INotifyPropertyChanged</c> on the row's view-model wrapper.
    /// </remarks>
    public FolderComparisonAggregate? Aggregate { get; set; }

    /// <summary>
    /// Whether the receiver is a folder row whose children should be
    /// rendered expanded by default. Folder rows are collapsed by
    /// default at first render (ADR-AD-181).
    /// </summary>
    /// <remarks>
    /// Mutable so an expand-all gesture can flip every folder in the
    /// grid in place rather than rebinding the visible list.
    /// </remarks>
    public bool IsExpanded { get; set; }

    /// <summary>
    /// Whether the row is in the current selection on the grid. Mutable
    /// so the grid can flip selection in place rather than rebinding
    /// the visible list (§ 11.8.7).
    /// </summary>
    public bool IsSelected { get; set; }

    /// <summary>
    /// Panel-level exclude flag, set by the user via the action icon
    /// (§ 15.10.2). Reset on library change (§ 11.8.11). Derived from
    /// the provider's exclude rules; when <see langword="true"/>, the
    /// grid renders the row in its italic treatment.
    /// </summary>
    public bool IsExcluded { get; init; }

    /// <summary>
    /// Failure description for this row (framework § 11.8.7). Null when
    /// the pipeline stage that owns the row finished without error;
    /// populated when the manifest gate or row pipeline marks the row
    /// <see cref="ComparisonOverallStatus.Error"/>. The grid renders the
    /// value as a tooltip on the Error cell.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Convenience flag on the row level: <see langword="true"/> when either
    /// side of the combined comparison is a folder. Useful for grid icon
    /// selection without re-deriving from the tree nodes.
    /// </summary>
    public bool IsFolder => Left?.IsFolder == true || Right?.IsFolder == true;

    /// <summary>
    /// Display name for the row, prioritising the left side (the authoritative
    /// presentation per framework § 15.3.5.3 — left is Source).
    /// </summary>
    public string DisplayName => Left?.Name ?? Right?.Name ?? RelativePath;
}
