namespace FenneRia.Components.Common;

/// <summary>
/// Selects whether the grid behind a <see cref="GridColumn{TItem}"/>
/// sorts its data internally (re-orders the visible rows) or emits the sort change to the
/// container to re-issue the query.
/// </summary>
public enum SortMode
{
    /// <summary>
    /// Default. The grid orders its own visible rows when the user clicks a sortable column
    /// header. Appropriate when the container has already loaded the full result set.
    /// </summary>
    Internal,

    /// <summary>
    /// The grid defers ordering to the container. On a sort-toggle the grid reports the sort
    /// change and leaves its visible rows in column-defined order until the container re-issues
    /// the query and feeds new items.
    /// Use this for any grid that issues a server query per keystroke or page-load.
    /// </summary>
    External
}
