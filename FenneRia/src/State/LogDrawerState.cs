/*
 * Pairs the log drawer's open flag, held by the shared DrawerOverlayCoordinator under the Logs
 * kind, with a locally held minimum level for filtering entries.
 */
namespace FenneRia.State;

/// <summary>Same idea as JobsDrawerState: drawer open-flag plus the log level the drawer is filtering to.</summary>
public sealed class LogDrawerState
{
    private readonly DrawerOverlayCoordinator _coordinator;

    public LogDrawerState(DrawerOverlayCoordinator coordinator)
    {
        _coordinator = coordinator;
        _coordinator.OnChange += () => OnChange?.Invoke();
    }

    public bool IsOpen => _coordinator.IsOpen(DrawerOverlayKind.Logs);
    public LogLevel MinDisplayLevel { get; private set; } = LogLevel.Info;
    public event Action? OnChange;

    public void Toggle() => _coordinator.Toggle(DrawerOverlayKind.Logs);
    public void Open() => _coordinator.Open(DrawerOverlayKind.Logs);
    public void Close() => _coordinator.Close(DrawerOverlayKind.Logs);

    public void SetMinDisplayLevel(LogLevel level)
    {
        // Skips an unchanged level, so re-selecting the current filter raises no OnChange and no
        // re-render.
        if (MinDisplayLevel == level) return;
        MinDisplayLevel = level;
        OnChange?.Invoke();
    }
}
