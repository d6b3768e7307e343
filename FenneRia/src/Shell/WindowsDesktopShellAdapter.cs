/*
 * Connects the Photino main window to a tray icon so that closing can hide the window instead of
 * ending the app. Attach must run first: it captures the native window handle and creates the tray
 * icon. Only when both succeed does the tray get its menu and activation handler, and
 * CanBackground report true. HideMainWindow and ShowMainWindow act on that handle, and the first
 * hide shows a one-time notice recorded in the installation settings.
 */
using FenneRia.Common;
using FenneRia.Services.Services.Settings;
using FenneRia.Shell.Interop;
using FenneRia.Shell.Tray;
using Microsoft.Extensions.Logging;
using Photino.NET;

namespace FenneRia.Shell;

/// <summary>
/// Adapts native Win32 window and tray operations to the platform-neutral desktop shell contract.
/// </summary>
internal sealed class WindowsDesktopShellAdapter : IDesktopShellAdapter
{
    private readonly ISettingsService _settings;
    private readonly ILogger<WindowsDesktopShellAdapter> _logger;
    private readonly ITrayIcon _tray;

    private nint _windowHandle;

    public WindowsDesktopShellAdapter(ITrayIcon tray, ISettingsService settings, ILogger<WindowsDesktopShellAdapter> logger)
    {
        _tray      = tray;
        _settings  = settings;
        _logger    = logger;
    }

    public bool CanBackground => _windowHandle != nint.Zero && _tray.IsAvailable;

    public void Attach(PhotinoWindow window, DesktopShellCallbacks callbacks)
    {
        try { _windowHandle = window.WindowHandle; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The native window handle was unavailable; closing the window will exit");
            // Returning early leaves the handle at zero, so CanBackground stays false and the hide
            // and show calls do nothing.
            return;
        }

        if (!_tray.TryCreate(AppIdentity.DisplayName))
        {
            _logger.LogWarning("No notification-area icon could be created; closing the window will exit");
            return;
        }

        _tray.Activated += callbacks.Activate;
        _tray.SetMenu(TrayMenu.For(AppIdentity.DisplayName, callbacks));
    }

    public void HideMainWindow()
    {
        if (_windowHandle == nint.Zero) return;

        Win32Shell.ShowWindow(_windowHandle, Win32ShowWindowCommands.Hide);
        ShowFirstBackgroundNotice();
    }

    public void ShowMainWindow()
    {
        if (_windowHandle == nint.Zero) return;

        Win32Shell.ShowWindow(_windowHandle, Win32ShowWindowCommands.Show);
        // Show alone leaves a minimised window minimised; Restore returns it to normal size before
        // it is brought to the foreground.
        Win32Shell.ShowWindow(_windowHandle, Win32ShowWindowCommands.Restore);
        Win32Shell.SetForegroundWindow(_windowHandle);
    }

    private void ShowFirstBackgroundNotice()
    {
        try
        {
            if (_settings.GetInstallationBool("windowCloseBackgroundNoticeShown", false)) return;

            _tray.ShowNotice(
                $"{AppIdentity.DisplayName} is still running",
                "Scans and connected AI assistants keep working. Open it again from here, or quit from this icon's menu.");
            // The flag is written only after the notice was requested, so the notice appears on
            // the first hide for each installation.
            _settings.SetInstallation("windowCloseBackgroundNoticeShown", bool.TrueString);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not show the background notice"); }
    }

    public void Dispose() => _tray.Dispose();
}
