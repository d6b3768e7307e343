namespace FenneRia.State;

/// <summary>
/// What a workspace tab is currently rendering. <see cref="SplitBrowse"/> and
/// <see cref="Compare"/> reuse the existing two-panel (right) pane codepath via
/// <c>WorkspaceTab.UseRightPane</c>, but are tracked as a mode (rather than a stray right-pane
/// route) so the tab bar can label the tab and higher-level commands (change, reopen, close)
/// can tell a two-panel tab apart from a plain one. <see cref="Browse"/> is the single-pane
/// default; see <c>WorkspaceTabContent.modeByTab</c>.
/// </summary>
public enum WorkspaceTabContentMode
{
    /// <summary>Single pane browsing the tab's own folder (the pre-existing tab default).</summary>
    Browse,

    /// <summary>Two-panel tab whose right pane is split-browse content.</summary>
    SplitBrowse,

    /// <summary>Two-panel tab whose right pane is comparison content.</summary>
    Compare
}
