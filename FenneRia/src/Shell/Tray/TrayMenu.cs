/*
 * Builds the fixed tray menu: open the app, a separator, then quit, with each command bound to the
 * shell callbacks.
 */
namespace FenneRia.Shell.Tray;

/// <summary>The menu shown from the tray icon.</summary>
public static class TrayMenu
{
    public static IReadOnlyList<TrayMenuItem> For(string displayName, DesktopShellCallbacks callbacks) => new[]
    {
        TrayMenuItem.Command($"Open {displayName}", callbacks.Activate),
        TrayMenuItem.Separator(),
        TrayMenuItem.Command("Quit", callbacks.RequestExit),
    };
}
