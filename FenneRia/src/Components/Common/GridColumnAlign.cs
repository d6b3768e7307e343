namespace FenneRia.Components.Common;

/// <summary>
/// Cell alignment option for a <see cref="GridColumn{TItem}"/>.
/// </summary>
public enum GridColumnAlign
{
    /// <summary>Default. Left-align cell content.</summary>
    Left,

    /// <summary>Right-align cell content (and the column header).</summary>
    Right,

    /// <summary>Center-align cell content (and the column header).</summary>
    Center
}
