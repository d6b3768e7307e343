/*
 * Immutable record pairing the left and right hierarchy snapshots to compare, with value equality.
 */
using FenneRia.Integration;

namespace FenneRia.Services.Services.Comparison;

public sealed record PreparedComparison(
    ComparisonHierarchySnapshot Left,
    ComparisonHierarchySnapshot Right);
