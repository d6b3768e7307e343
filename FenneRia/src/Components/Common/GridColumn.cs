using Microsoft.AspNetCore.Components;

namespace FenneRia.Components.Common;

/// <summary>
/// A single column of a <see cref="Components.Common.DataGrid{TItem}"/>.
/// </summary>
/// <remarks>
/// A column is either <i>data-bound</i> — carrying a <see cref="Key"/>, a compiled
/// <see cref="Value"/> accessor and an optional <see cref="Format"/> — or <i>custom</i>,
/// carrying a <see cref="Cell"/> fragment supplied by the consumer (chrome columns such as the
/// select box, row number and row actions). Header, alignment, width and sortability live on the
/// column either way, so the grid's header, body and sort logic ask the same source instead of
/// keeping three parallel lists that must agree by index.
/// </remarks>
public sealed class GridColumn<TItem>
{
    /// <summary>Stable identity: the property name for data columns, a sentinel otherwise.</summary>
    public required string Key { get; init; }

    /// <summary>Display label; built from the property name upstream.</summary>
    public string? Header { get; init; }

    /// <summary>
    /// Consumer-supplied cell content. Set for chrome columns; left <c>null</c> for data columns,
    /// which the grid renders from <see cref="Value"/> and <see cref="Format"/>.
    /// </summary>
    public RenderFragment<TItem>? Cell { get; init; }

    /// <summary>Boxed property accessor for data columns; <c>null</c> where <see cref="Cell"/> is used.</summary>
    public Func<TItem, object?>? Value { get; init; }

    /// <summary>Optional formatter from the boxed value; <c>null</c> means <c>ToString()</c>.</summary>
    public Func<object?, string>? Format { get; init; }

    /// <summary>
    /// Css <c>width</c> (e.g. <c>"44px"</c>, <c>"12%"</c>).
    /// </summary>
    public string? Width { get; init; }

    /// <summary>
    /// Left is the default, so chrome columns that set nothing render left-aligned.
    /// </summary>
    public GridColumnAlign Align { get; init; } = GridColumnAlign.Left;

    /// <summary>True for numeric and date columns, which read better monospaced.</summary>
    public bool Monospace { get; init; }

    /// <summary>
    /// Sortable is on by default, so chrome columns must opt out explicitly.
    /// </summary>
    public bool Sortable { get; init; } = true;

    /// <summary>
    /// Renders a data cell's plain-text form. Chrome columns and data columns render through
    /// different branches of the grid body; this only serves the data-bound path.
    /// </summary>
    public string RenderText(TItem item)
    {
        // Chrome columns have no Value and yield empty text rather than throwing.
        if (Value is null) return string.Empty;
        var raw = Value(item);
        // When a Format is set it receives the raw value, including null. Without one, a null
        // value renders as an empty string.
        return Format is not null ? Format(raw) : raw?.ToString() ?? string.Empty;
    }
}
