namespace FenneRia.State;

/// <summary>
/// How the workspace presents its tabs. <see cref="Tabbed"/> (the default) shows the full
/// tab bar over every tab's content; <see cref="SingleView"/> collapses to one tab at a
/// time — the bar condenses into a dropdown listing every open tab plus the next pane
/// queued — while keeping the whole multi-tab model intact underneath (Ctrl+Tab/Ctrl+Shift+Tab,
/// close active, the browser tab-order list, and "F&amp;F: &lt;tab&gt;" for a co-present
/// Filter &amp; Find pane still work).
/// </summary>
public enum WorkspaceLayoutMode
{
    /// <summary>
    /// Tabbed is the default because it is the zero value.
    /// </summary>
    Tabbed,
    SingleView
}
