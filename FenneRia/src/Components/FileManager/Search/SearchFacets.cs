namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Structured filter facets composed from the advanced search controls. Immutable; every change
/// to the facet panel produces a new value so the search invalidation key changes when the
/// filters do. <see cref="None"/> is the baseline (everything unset).
/// </summary>
public sealed record SearchFacets
{
    /// <summary>
    /// Record equality compares every property, so IsActive is false only when each facet equals
    /// its default; a facet set back to its default counts as inactive again.
    /// </summary>
    public static readonly SearchFacets None = new();

    /// <summary>Item-type label exactly as <c>SearchItemType.ToDisplayString</c> produces it.</summary>
    public string? Type { get; init; }

    public ModifiedRange Modified { get; init; }

    public string? Owner { get; init; }
    public SizeRange Size { get; init; }

    /// <summary>True when any facet narrows the result set beyond the typed query.</summary>
    public bool IsActive => this != None;
}
