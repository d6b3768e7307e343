using Photino.NET;

namespace FenneRia.Shell;

/// <summary>
/// Platform-specific integration of the main window with the desktop shell.
/// </summary>
public interface IDesktopShellAdapter : IDisposable
{
    /// <summary>True when the app can keep running with its main window hidden.</summary>
    bool CanBackground { get; }

    /// <summary>
    /// Attach is the only call that receives the window and the callbacks.
    /// </summary>
    void Attach(PhotinoWindow window, DesktopShellCallbacks callbacks);

    void HideMainWindow();

    void ShowMainWindow();
}
