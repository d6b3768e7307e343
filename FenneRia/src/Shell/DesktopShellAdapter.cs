using FenneRia.Services.Services.Settings;
using FenneRia.Shell.Tray;
using Photino.NET;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace FenneRia.Shell;

// Desktop integration boundary. Platform adapters own native tray/window behavior;
// the application only supplies semantic callbacks. This keeps Photino window
// state separate from presentation state.
internal static class DesktopShellAdapterFactory
{
    /// <summary>
    /// Only Windows gets tray integration; every other platform gets the no-op adapter, which
    /// cannot run in the background.
    /// </summary>
    public static IDesktopShellAdapter Create(ISettingsService settings, ILoggerFactory loggerFactory) =>
        OperatingSystem.IsWindows()
            ? new WindowsDesktopShellAdapter(new WindowsTrayIcon(), settings, loggerFactory.CreateLogger<WindowsDesktopShellAdapter>())
            : new NoopDesktopShellAdapter();
}

/// <summary>
/// Shell actions supplied by the host. The adapter never imports Photino
/// window types in these callbacks, preserving the abstraction boundary.
/// </summary>
public sealed record DesktopShellCallbacks(Action Activate, Action RequestExit);

internal sealed class NoopDesktopShellAdapter : IDesktopShellAdapter
{
    private static readonly TimeSpan TopMostFlash = TimeSpan.FromMilliseconds(200);
    private PhotinoWindow? _window;

    /// <summary>
    /// With no tray, hiding the window would leave no way back, so backgrounding is reported as
    /// unavailable and HideMainWindow does nothing.
    /// </summary>
    public bool CanBackground => false;

    public void Attach(PhotinoWindow window, DesktopShellCallbacks callbacks) => _window = window;

    public void HideMainWindow()
    {
    }

    public void ShowMainWindow()
    {
        if (_window == null) return;
        // Briefly setting top-most raises the window to the front; it is reset after 200 ms so the
        // window does not stay above others.
        _window.SetTopMost(true);
        // The reset runs on the thread pool, not the UI thread, and re-reads the window field when
        // it fires.
        _ = Task.Delay(TopMostFlash).ContinueWith(_ => _window?.SetTopMost(false), TaskScheduler.Default);
    }

    public void Dispose()
    {
    }
}
