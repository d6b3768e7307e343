/*
 * Shows the about dialog with license state, app version and platform, and offers upgrade and
 * update-check actions. License StateChanged events go through a RenderCoalescer, which dispatches
 * via InvokeAsync to Update, so the latest license state is re-read before rendering. Dispose
 * unsubscribes and disables the coalescer. Backdrop clicks, Escape and the upgrade action all
 * close the dialog through OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Async;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.Common;

public partial class AboutModal : IDisposable
{
    private bool _checkingUpdates;
    private ElementReference _backdrop;
    private bool _wasOpen;
    private readonly RenderCoalescer _render;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    public AboutModal()
    {
        // Built in the constructor because it binds the instance members InvokeAsync and Update.
        // License events that arrive while a render is already queued collapse into one Update
        // call.
        _render = new RenderCoalescer(InvokeAsync, Update);
    }

    private LicenseState _license = new();

    protected override void OnInitialized()
    {
        _license = License.GetCurrentState();
        License.StateChanged += OnLicenseChanged;
    }

    /// <summary>
    /// The payload is ignored because Update reads the current state itself.
    /// </summary>
    private void OnLicenseChanged(LicenseState _) => _render.Notify();

    private void Update()
    {
        _license = License.GetCurrentState();
        StateHasChanged();
    }

    private async Task UpgradeAsync()
    {
        // The dialog closes before the purchase URL is opened.
        await OnClose.InvokeAsync();

        var url = LicenseGate.Value.PurchaseUrl;
        var opened = await Launcher.CallAsync(launcher => launcher.Open(url));
        if (!opened) Toasts.Info("Visit fenneria.com to upgrade your license.");
    }

    public void Dispose()
    {
        License.StateChanged -= OnLicenseChanged;
        _render.Dispose();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IsOpen && !_wasOpen)
        {
            // Focus moves only on the closed-to-open change, so later renders while open do not
            // move it again. A failed focus call is swallowed.
            _wasOpen = true;
            try { await _backdrop.FocusAsync(); } catch { }
        }
        else if (!IsOpen && _wasOpen)
        {
            _wasOpen = false;
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        // Ignores a second request while a check is in flight. The finally block clears the flag
        // even after a failure, so the check can be retried.
        if (_checkingUpdates) return;
        _checkingUpdates = true;

        try
        {
            var update = await Updates.CheckForUpdatesAsync();
            Toasts.Info(update is null
                ? "Already up to date."
                : "Update available: v" + update.Version);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AboutModal update check failed");
            Toasts.Error("Update check failed.");
        }
        finally
        {
            _checkingUpdates = false;
        }
    }

    private string Version
    {
        get
        {
            var version = Updates.CurrentState.CurrentVersion;
            // An empty or whitespace updater version falls back to AppVersion.Current.
            return version is null || string.IsNullOrWhiteSpace(version) ? GetAppVersion() : version;
        }
    }

    private static string PlatformLabel => OperatingSystem.IsMacOS()
        ? "Desktop · macOS"
        : OperatingSystem.IsWindows()
            ? "Desktop · Windows"
            : OperatingSystem.IsLinux()
                ? "Desktop · Linux"
                : "Desktop";

    /// <summary>
    /// Fallback version from <c>AppVersion.Current</c>, used when the updater state has none.
    /// </summary>
    private static string GetAppVersion() => AppVersion.Current;

    private async Task HandleBackdropClick()
    {
        await OnClose.InvokeAsync();
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
            await OnClose.InvokeAsync();
    }
}
