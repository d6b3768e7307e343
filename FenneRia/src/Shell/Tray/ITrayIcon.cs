namespace FenneRia.Shell.Tray;

/// <summary>
/// System tray icon with a tooltip, a context menu and balloon notices.
/// </summary>
public interface ITrayIcon : IDisposable
{
    /// <summary>
    /// When false, the other members may have nothing to show.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Returns false when the icon could not be created.
    /// </summary>
    bool TryCreate(string tooltip);

    void SetTooltip(string tooltip);

    void SetMenu(IReadOnlyList<TrayMenuItem> items);

    /// <summary>
    /// Raised when the user activates the tray icon.
    /// </summary>
    event Action Activated;

    void ShowNotice(string title, string message);
}
