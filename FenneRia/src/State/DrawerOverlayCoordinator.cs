namespace FenneRia.State;

/// <summary>
/// Ensures app drawers and their shared backdrop behave as one overlay. Opening
/// a drawer replaces the active overlay, so the backdrop cannot briefly hide a
/// drawer that is still active.
/// </summary>
public sealed class DrawerOverlayCoordinator
{
    public DrawerOverlayKind Active { get; private set; }

    public event Action? OnChange;

    public bool IsOpen(DrawerOverlayKind kind) => Active == kind;

    public void Toggle(DrawerOverlayKind kind)
    {
        // Toggling the active kind closes it. Toggling any other kind replaces it, so at most one
        // drawer is Active at a time.
        Active = Active == kind ? DrawerOverlayKind.None : kind;
        OnChange?.Invoke();
    }

    public void Open(DrawerOverlayKind kind)
    {
        // Reopening the active drawer raises no OnChange.
        if (Active == kind)
        {
            return;
        }

        Active = kind;
        OnChange?.Invoke();
    }

    public void Close(DrawerOverlayKind kind)
    {
        // Closing a drawer that isn't active does nothing, so one drawer's close never dismisses
        // another drawer.
        if (Active != kind)
        {
            return;
        }

        Active = DrawerOverlayKind.None;
        OnChange?.Invoke();
    }
}
