namespace FenneRia.State;

/// <summary>
/// Selects which side of the workspace (left = browser, right = results) a command or the
/// pane-width store operates on. Cast to <c>int</c> when used as a <c>leftPaneArgument</c>
/// flag on a <c>WorkspacePane</c>, whose flags are a simple 0/1.
/// </summary>
public enum WorkspacePaneSide
{
    /// <summary>
    /// The int values 0 and 1 double as pane flags, so the order must not change.
    /// </summary>
    Left,
    Right
}
