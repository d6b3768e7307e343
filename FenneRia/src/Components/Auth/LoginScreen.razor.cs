using FenneRia.Async;
using FenneRia.Components.Common;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Serilog;

namespace FenneRia.Components.Auth;

public partial class LoginScreen : ComponentBase
{
    private bool _visible = true;
    private bool _silentAuthInProgress = true;
    private bool _loading = false;
    private bool _showForm = false;
    private string _statusMessage = "";
    private bool _statusIsError = false;
    private string _currentUserId = "";
    private bool _termsNeeded = false;
    private string _tenantId = "";
    private string _clientId = "";
    private string _clientSecret = "";
    private string _username = "";
    private string _password = "";

    private bool _migrationInProgress = false;
    private bool _migVerifying = false;
    private int _migDone = 0;
    private int _migTotal = 0;
    private long _migBytesDone = 0;
    private long _migBytesTotal = 0;

    [Inject] private ITenantDbMigrationService Migration { get; set; } = default!;
    [Inject] private ISettingsService Settings { get; set; } = default!;
    [Inject] private IUserService Users { get; set; } = default!;
    [Inject] private ITermsService Terms { get; set; } = default!;
    [Inject] private IAuthService Auth { get; set; } = default!;
    [Parameter] public EventCallback OnLoginSuccess { get; set; }

    /// <summary>
    /// Hard cap on how long we wait for the Microsoft sign-in to complete.
    /// Bounds the dead-time when the user wanders off mid-login, and gives
    /// the "Cancel" affordance a sensible deadline to render against.
    /// </summary>
    private static readonly TimeSpan InteractiveLoginTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// In-flight interactive sign-in cancellation source. Triggered by the
    /// inline Cancel button shown in the loading state, or by the timeout
    /// above. <c>null</c> outside active interactive logins.
    /// </summary>
    private CancellationTokenSource? _interactiveCts;

    /// <summary>
    /// Order matters: terms gate first, then any pending migration, then silent sign-in. A failed
    /// terms check does not block login.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try {
            // Ensure the current user is registered — otherwise there is no user id
            // and the terms acceptance record can't be matched.
            _currentUserId = await Users.EnsureCurrentUserAsync();
            // An empty user id skips the terms gate, because acceptance cannot be matched without
            // an id.
            if (!string.IsNullOrEmpty(_currentUserId)
                && !await Terms.HasAcceptedCurrentTermsAsync(_currentUserId))
            {
                _termsNeeded = true;
                // Startup pauses here; OnTermsAccepted resumes the same sequence once the gate
                // reports acceptance.
                return;
            }
        } catch (Exception ex) {
            Log.Warning(ex, "Pre-login terms check failed — proceeding to login");
        }

        await RunStartupAfterTerms();
    }

    private async Task OnTermsAccepted()
    {
        _termsNeeded = false;
        StateHasChanged();
        await RunStartupAfterTerms();
    }

    private async Task RunStartupAfterTerms()
    {
        await RunPendingMigrationIfAny();
        await TrySilentAuth();
    }

    private async Task RunPendingMigrationIfAny()
    {
        string? pending;
        try { pending = Settings.GetPendingTenantDbMigration(); }
        catch (Exception ex) { Log.Warning(ex, "Failed to read pending tenant-DB migration"); return; }
        if (string.IsNullOrWhiteSpace(pending)) return;

        // A plan failure is recorded and the request is dropped, so the app keeps using the
        // previous database location.
        MigrationPlan plan;
        try { plan = await Migration.CallAsync(m => m.BuildPlan(pending!)); }
        catch (Exception ex)
        {
            Log.Error(ex, "Tenant DB migration plan failed");
            Settings.SetTenantDbMigrationError(ex.Message);
            Settings.ClearPendingTenantDbMigration();
            return;
        }

        // Source and target resolve to the same location, so there is nothing to move; only the
        // request is dropped.
        if (plan.SamePath) { Settings.ClearPendingTenantDbMigration(); return; }

        _migTotal = plan.TenantCount;
        _migBytesTotal = plan.TotalBytes;
        _migDone = 0;
        _migBytesDone = 0;
        _migrationInProgress = true;
        StateHasChanged();

        // Progress<T> posts each report to the context captured when it is constructed, and the
        // migration itself runs on the thread pool, so field updates and re-renders are marshalled
        // through InvokeAsync to stay on the renderer's dispatcher.
        var progress = new Progress<TenantDbMoveProgress>(p =>
        {
            _ = InvokeAsync(() =>
            {
                _migDone = p.TenantsDone;
                _migTotal = p.TenantsTotal;
                _migBytesDone = p.BytesDone;
                _migBytesTotal = p.BytesTotal;
                // Phase is compared ordinally and case-sensitively; any value other than exactly
                // "Verifying" shows the copy view.
                _migVerifying = string.Equals(p.Phase, "Verifying", StringComparison.Ordinal);
                StateHasChanged();
            });
        });

        try
        {
            // Task.Run keeps the migration off the UI dispatcher so the progress bar can repaint
            // while files are copied and verified.
            await Task.Run(() => Migration.ExecuteAsync(pending!, progress: progress));
            // The pending marker is cleared on success and on failure alike, so a failing
            // migration is attempted once per request and never re-runs on every launch.
            Settings.ClearPendingTenantDbMigration();
            Settings.ClearTenantDbMigrationError();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Tenant DB migration failed at startup");
            Settings.SetTenantDbMigrationError(ex.Message);
            Settings.ClearPendingTenantDbMigration();
            // Shown on the login card once the migration view is hidden by the finally block
            // below.
            _statusMessage = $"Database migration failed — using previous location: {ex.Message}";
            _statusIsError = true;
        }
        finally
        {
            _migrationInProgress = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Percentage by bytes, not tenant count, so one large database moves the bar proportionally.
    /// Example: 512 MB of 2048 MB done gives 25. A total of zero yields 0 instead of dividing by
    /// zero.
    /// </summary>
    private int MigPct => _migBytesTotal <= 0
        ? 0
        : Math.Clamp((int)(100.0 * _migBytesDone / _migBytesTotal), 0, 100);

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the largest unit is reached. Example:
    /// 1536 gives "1.5 KB"; 500 gives "500 B" with no decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:N0} {units[i]}" : $"{v:N1} {units[i]}";
    }

    /// <summary>
    /// Starts with the splash spinner and falls back to the sign-in card only when no cached
    /// session is available or the check throws.
    /// </summary>
    private async Task TrySilentAuth()
    {
        _silentAuthInProgress = true;
        StateHasChanged();

        try
        {
            var result = await Auth.TrySilentAuthAsync();
            if (result.Authenticated)
            {
                await CompleteLogin(result.DisplayName, result.Email);
                return;
            }

            // No cached session. If we have a non-empty failure message
            // (e.g. transport error), surface it on the login card; otherwise
            // leave the standard "Sign in" UI in place.
            if (!string.IsNullOrEmpty(result.Message))
            {
                _statusMessage = result.Message;
                _statusIsError = true;
            }
        }
        catch (Exception ex)
        {
            _statusMessage = $"Auth check failed: {ex.Message}";
            _statusIsError = true;
        }

        _silentAuthInProgress = false;
        _loading = false;
        StateHasChanged();
    }

    private async Task HandleInteractiveLogin()
    {
        _loading = true;
        _statusMessage = "Opening browser for Microsoft sign-in...";
        _statusIsError = false;

        // Set up an internal cancellation source so the Cancel affordance can
        // abort the listener without waiting for the timeout. Linked with the
        // built-in timeout so a forgotten browser tab can't trap the user.
        // The CTS is disposed in the outer finally below so every exit path
        // (success, timeout, user-cancel, network failure) releases it.
        _interactiveCts = new CancellationTokenSource(InteractiveLoginTimeout);

        StateHasChanged();
        // A timeout and a Cancel click both surface as OperationCanceledException on this token
        // and are reported together.
        try
        {
            await Auth.LoginInteractiveAsync(_interactiveCts.Token);
            await CompleteLogin(Auth.UserDisplayName, Auth.UserEmail);
        }
        catch (OperationCanceledException) when (_interactiveCts?.IsCancellationRequested == true)
        {
            // Either the user clicked Cancel or the timeout fired — both leave
            // the form usable so they can retry without restarting the app.
            _statusMessage = "Sign-in cancelled or timed out. Please try again.";
            _statusIsError = true;
            _loading = false;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            _statusMessage = ex.Message;
            _statusIsError = true;
            _loading = false;
            StateHasChanged();
        }
        finally
        {
            // Always release the CTS — covers success, timeout, user-cancel,
            // and any unhandled exception during the AAD round trip.
            _interactiveCts?.Dispose();
            _interactiveCts = null;
        }
    }

    /// <summary>
    /// User-initiated cancellation of an in-flight interactive sign-in. The
    /// listener stops, <see cref="HandleInteractiveLogin"/> catches the
    /// resulting <see cref="OperationCanceledException"/>, and the UI resets
    /// to the form view.
    /// </summary>
    private void CancelInteractiveLogin()
    {
        // Cancel can race with the finally in HandleInteractiveLogin that disposes the source, so
        // an exception here is ignored.
        try { _interactiveCts?.Cancel(); }
        catch { /* CTS may already be disposed if login just completed */ }
    }

    private async Task OnFormKeyDown(KeyboardEventArgs e)
    {
        // Enter is ignored while a login is in flight, so repeated key presses cannot start
        // overlapping service-account logins.
        if (e.Key == "Enter" && !_loading)
            await HandleServiceAccountLogin();
    }

    private async Task HandleServiceAccountLogin()
    {
        // The secret is not checked here; empty username or password become null so delegated
        // credentials are only sent when both fields carry text.
        if (string.IsNullOrWhiteSpace(_tenantId) || string.IsNullOrWhiteSpace(_clientId))
        {
            _statusMessage = "Tenant ID and Client ID are required";
            _statusIsError = true;
            return;
        }

        _loading = true;
        _statusMessage = "Connecting to service account...";
        _statusIsError = false;
        StateHasChanged();

        try
        {
            string? username = string.IsNullOrWhiteSpace(_username) ? null : _username;
            string? password = string.IsNullOrWhiteSpace(_password) ? null : _password;
            await Auth.LoginAsServiceAccountAsync(_tenantId, _clientId, _clientSecret, username, password);
            await CompleteLogin(Auth.UserDisplayName, Auth.UserEmail);
        }
        catch (Exception ex)
        {
            _statusMessage = ex.Message;
            _statusIsError = true;
            _loading = false;
            StateHasChanged();
        }
    }

    private async Task CompleteLogin(string displayName, string? email)
    {
        await ProceedToAppAsync();
    }

    /// <summary>
    /// The success callback runs before the screen hides itself, so the host can set up the app
    /// before the login UI disappears.
    /// </summary>
    private async Task ProceedToAppAsync()
    {
        _loading = false;
        await OnLoginSuccess.InvokeAsync();
        _visible = false;
        StateHasChanged();
    }

    private void ToggleServiceForm()
    {
        _showForm = !_showForm;
        // Switching views clears any old status so an error from one path does not linger on the
        // other.
        _statusMessage = "";
    }
}
