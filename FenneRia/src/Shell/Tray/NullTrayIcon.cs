namespace FenneRia.Shell.Tray;

/// <summary>Fallback used when the native notification area is unavailable; closing the window keeps the existing exit behaviour.</summary>
public sealed class NullTrayIcon : ITrayIcon
{
    /// <summary>
    /// Always false, so CanBackground is false and closing the window shuts down.
    /// </summary>
    public bool IsAvailable => false;

    public bool TryCreate(string tooltip) => false;

    public void SetTooltip(string tooltip) { }

    public void SetMenu(IReadOnlyList<TrayMenuItem> items) { }

    /// <summary>
    /// Subscriptions are discarded, so Activated never fires.
    /// </summary>
    public event Action? Activated
    {
        add { }
        remove { }
    }

    public void ShowNotice(string title, string message) { }

    public void Dispose() { }
}
