namespace FenneRia.State;

/// <summary>
/// Two-panel arrangement orientation. <see cref="Vertical"/> arranges panels side-by-side
/// (two columns) and uses <c>WorkspaceFileLayout.PaneDividerWidth</c> /
/// <c>MinPaneWidth</c> / <c>PaneWidth</c>; <see cref="Horizontal"/> arranges panels
/// top-and-bottom (two rows) and uses the parallel <c>HorizontalPane*</c> constants, so the
/// vertical and horizontal max-panel-width caps are independent.
/// </summary>
public enum WorkspaceSplitOrientation
{
    /// <summary>
    /// The names describe the divider, not the panels: Vertical puts the panels side by side.
    /// </summary>
    Vertical,
    Horizontal
}
