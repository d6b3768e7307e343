/*
 * Views the jobs drawer's open flag through the shared DrawerOverlayCoordinator, so opening it
 * replaces any other active drawer.
 */
namespace FenneRia.State;

/// <summary>Tracks whether the jobs drawer is showing and notifies subscribers when that changes.</summary>
public sealed class JobsDrawerState
{
    private readonly DrawerOverlayCoordinator _coordinator;

    public JobsDrawerState(DrawerOverlayCoordinator coordinator)
    {
        _coordinator = coordinator;
        // Forwards every coordinator change, including another drawer opening, so subscribers see
        // Jobs close.
        _coordinator.OnChange += () => OnChange?.Invoke();
    }

    public bool IsOpen => _coordinator.IsOpen(DrawerOverlayKind.Jobs);
    public event Action? OnChange;

    public void Toggle() => _coordinator.Toggle(DrawerOverlayKind.Jobs);
    public void Open() => _coordinator.Open(DrawerOverlayKind.Jobs);
    public void Close() => _coordinator.Close(DrawerOverlayKind.Jobs);
}
