namespace FenneRia.State;

/// <summary>
/// The selectable scopes of the comparison results grid. Matched by prefix against each
/// comparison item's <c>Kind</c> string, so one scope can span several item kinds.
/// </summary>
public enum ComparisonViewFilter
{
    /// <summary>
    /// Matching is by prefix, so renaming a member can change which item kinds it covers.
    /// </summary>
    All,
    Differences,
    Matches,
    LeftOnly,
    RightOnly,
    ContentDifferences,
    MetadataDifferences,
    PermissionDifferences,
    NewerOnLeft,
    NewerOnRight,
    Conflicts,
    Pending,
    Errors,
    PlannedActions
}
