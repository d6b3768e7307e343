namespace FenneRia.Components.Common;

/// <summary>
/// Controls where the data grid renders the row
/// checkbox and header select-all affordance when selection is enabled.
/// </summary>
public enum GridSelectionCheckboxPlacement
{
    /// <summary>
    /// Renders a dedicated checkbox column in each row and a checkbox column in the header row.
    /// </summary>
    DedicatedColumn,

    /// <summary>
    /// Renders the checkbox inside the first visible column's cell in each row, and renders the
    /// header checkbox inside the first visible header cell. This mode intentionally renders no
    /// extra selection column.
    /// </summary>
    HeaderOnlyInFirstColumn
}
