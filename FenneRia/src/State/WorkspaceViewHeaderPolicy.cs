namespace FenneRia.State;

/// <summary>
/// Encapsulates the shared full-page chrome decision for explorer, duplicate,
/// and future display-only presenters. Storage remains an intentional exception.
/// </summary>
public static class WorkspaceViewHeaderPolicy
{
    public static bool ShouldRender(WorkspaceLayoutMode layoutMode, WorkspaceSurfaceKind? activeSurface)
    {
        // Single view always renders the header; otherwise it renders for any active surface
        // except none or Storage.
        return layoutMode == WorkspaceLayoutMode.SingleView
            || activeSurface is not (null or WorkspaceSurfaceKind.Storage);
    }
}
