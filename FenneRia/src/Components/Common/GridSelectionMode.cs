namespace FenneRia.Components.Common;

/// <summary>
/// Interactive selection behavior for the data grid
/// when it is rendered in data-bound mode.
/// </summary>
public enum GridSelectionMode
{
    /// <summary>
    /// The grid does not render checkboxes and does not emit selection changes.
    /// </summary>
    None,

    /// <summary>
    /// The grid allows at most one selected row at a time.
    /// </summary>
    Single,

    /// <summary>
    /// The grid supports shift-click range selection, ctrl/cmd-click toggle, and the header
    /// select-all/clear-all affordance.
    /// </summary>
    Multi
}
