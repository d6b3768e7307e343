/*
 * A modal for adding a tenant, drawn by hand with RenderTreeBuilder inside a ModalShell. It offers
 * interactive Microsoft sign-in through AddInteractiveTenantAsync, limited by a 60-second token
 * the user can also cancel, or a service-account form whose inputs are bound to private strings
 * and passed to AddServiceAccountTenantAsync. Both paths share _loading, _error and _status:
 * _loading disables the buttons and backdrop dismissal and turns Close into a no-op, while _status
 * shows progress or an error. On success the component raises OnAdded, then Close resets the view
 * state and raises OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.State;

namespace FenneRia.Components.Auth;

public class TenantLoginModal : ComponentBase
{
    /// <summary>
    /// Used as the CancellationTokenSource delay, so interactive sign-in is cancelled on its own
    /// after this time even if the user never presses Cancel.
    /// </summary>
    private static readonly TimeSpan InteractiveTimeout = TimeSpan.FromSeconds(60);

    private bool _showServiceForm;
    private bool _loading;
    private bool _error;
    private string _status = "";
    private string _tenantId = "";
    private string _clientId = "";
    private string _clientSecret = "";
    private string _username = "";
    private string _password = "";
    /// <summary>
    /// Non-null only while an interactive sign-in is running. Its presence is what shows the Cancel
    /// button, and AddInteractive disposes it and clears it in finally.
    /// </summary>
    private CancellationTokenSource? _interactiveCts;

    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback OnAdded { get; set; }
    [Inject] private ITenantSessionCoordinator TenantSessions { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModalShell>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Add tenant");
        // The shell's close goes through Close rather than straight to the parent, so a dismissal
        // while loading is ignored and the view state is reset first.
        builder.AddComponentParameter(3, "OnClose", EventCallback.Factory.Create(this, new Func<Task>(Close)));
        builder.AddComponentParameter(4, "DismissOnBackdropClick", !_loading);
        builder.AddComponentParameter(5, "DialogStyle", "max-width:480px;");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)RenderContent);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        if (!_showServiceForm)
        {
            // Each branch opens its own region, so the sequence numbers inside the two branches
            // can overlap without confusing the render diff.
            builder.OpenRegion(0);
            RenderOptions(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(1);
            RenderServiceForm(builder);
            builder.CloseRegion();
        }

        // Whitespace-only status hides the line. For example, after SetError(null) it shows "The
        // tenant could not be added." with class "login-status error".
        if (!string.IsNullOrWhiteSpace(_status))
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "login-status " + (_error ? "error" : "loading"));
            builder.AddContent(4, _status);
            builder.CloseElement();
        }

        // Only the interactive path creates a token source, so the service-account path shows no
        // Cancel button.
        if (_loading && _interactiveCts != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "tenant-login-cancel");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelInteractive));
            builder.AddContent(10, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderOptions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-options tenant-login-options");
        RenderOption(builder, 2, "globe", "Sign in with Microsoft", "Use your Microsoft 365 account",
            EventCallback.Factory.Create<MouseEventArgs>(this, AddInteractive));
        RenderOption(builder, 3, "gear", "Service Account", "Connect with Azure AD app credentials",
            EventCallback.Factory.Create<MouseEventArgs>(this, ShowServiceForm));
        builder.CloseElement();
    }

    private void RenderOption(
        RenderTreeBuilder builder,
        int sequence,
        string icon,
        string label,
        string description,
        EventCallback<MouseEventArgs> onClick)
    {
        // Wrapping each option in a region keyed by the caller's sequence lets the fixed numbers 0
        // to 15 below repeat for both options.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "login-option");
        builder.AddAttribute(2, "onclick", onClick);
        // Disabling while loading stops a second request from starting while one is still running.
        builder.AddAttribute(3, "disabled", _loading);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-option-icon");
        builder.OpenComponent<Icons>(6);
        builder.AddComponentParameter(7, "Name", icon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "login-option-text");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "login-option-label");
        builder.AddContent(12, label);
        builder.CloseElement();
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "login-option-desc");
        builder.AddContent(15, description);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderServiceForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-service-form tenant-login-service-form");
        RenderField(builder, 2, "Tenant ID", "text", "e.g. contoso.onmicrosoft.com or GUID", _tenantId, value => _tenantId = value);
        RenderField(builder, 3, "Client ID", "text", "Azure AD application (client) ID", _clientId, value => _clientId = value);
        RenderField(builder, 4, "Client Secret", "password", "Client secret value", _clientSecret, value => _clientSecret = value);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "login-form-divider");
        builder.AddContent(7, "Optional: Service Account (for delegated operations)");
        builder.CloseElement();
        RenderField(builder, 8, "Username", "text", "svc-account@contoso.com", _username, value => _username = value);
        RenderField(builder, 9, "Password", "password", "Service account password", _password, value => _password = value);
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "login-form-actions");
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "login-form-back");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowOptions));
        builder.AddAttribute(15, "disabled", _loading);
        builder.AddContent(16, "Back");
        builder.CloseElement();
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "login-form-submit");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddServiceAccount));
        builder.AddAttribute(20, "disabled", _loading);
        builder.AddContent(21, _loading ? "Connecting…" : "Connect");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderField(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string type,
        string placeholder,
        string value,
        Action<string> setValue)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "login-form-field");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", type);
        builder.AddAttribute(6, "placeholder", placeholder);
        // Two-way binding written out by hand: the current value is formatted into the input, the
        // onchange binder writes the new text back through setValue, and SetUpdatesAttributeName
        // marks "value" as changed by the browser.
        builder.AddAttribute(7, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void ShowServiceForm()
    {
        _showServiceForm = true;
        // Clearing the status stops an error from one view from carrying over into the other.
        _status = "";
    }

    private void ShowOptions()
    {
        _showServiceForm = false;
        _status = "";
    }

    private async Task AddInteractive()
    {
        _loading = true;
        _error = false;
        _status = "Opening browser for Microsoft sign-in…";
        // A new source is made for each attempt and is cancelled either by its timer or by
        // CancelInteractive.
        _interactiveCts = new CancellationTokenSource(InteractiveTimeout);
        try
        {
            var result = await TenantSessions.AddInteractiveTenantAsync(_interactiveCts.Token).ConfigureAwait(true);
            if (!result.Succeeded)
            {
                SetError(result.Error);
                return;
            }

            // _loading must be false before Close runs, since Close returns early while loading
            // and the modal would otherwise stay open.
            _loading = false;
            await OnAdded.InvokeAsync();
            await Close();
        }
        catch (OperationCanceledException) when (_interactiveCts?.IsCancellationRequested == true)
        {
            SetError("Sign-in cancelled or timed out. Please try again.");
        }
        finally
        {
            // CancelInteractive catches ObjectDisposedException in case it reaches a source that
            // has already been disposed.
            _interactiveCts?.Dispose();
            _interactiveCts = null;
            _loading = false;
        }
    }

    private async Task AddServiceAccount()
    {
        // Checked before _loading is set, so a missing ID shows an error without any request being
        // made. The client secret is not part of this check.
        if (string.IsNullOrWhiteSpace(_tenantId) || string.IsNullOrWhiteSpace(_clientId))
        {
            SetError("Tenant ID and Client ID are required.");
            return;
        }

        _loading = true;
        _error = false;
        _status = "Connecting to service account…";
        try
        {
            // The IDs are trimmed, but the secret and password are passed as typed. A blank
            // optional username or password becomes null; for example, a username of "  " is sent
            // as null.
            var result = await TenantSessions.AddServiceAccountTenantAsync(
                    _tenantId.Trim(),
                    _clientId.Trim(),
                    _clientSecret,
                    string.IsNullOrWhiteSpace(_username) ? null : _username.Trim(),
                    string.IsNullOrWhiteSpace(_password) ? null : _password)
                .ConfigureAwait(true);
            if (!result.Succeeded)
            {
                SetError(result.Error);
                return;
            }

            _loading = false;
            await OnAdded.InvokeAsync();
            await Close();
        }
        finally
        {
            // Only _loading is reset here. An exception from the coordinator leaves _status and
            // _error as they were and propagates to the caller.
            _loading = false;
        }
    }

    private void SetError(string? message)
    {
        _error = true;
        // A null or blank message from the coordinator is replaced with a generic text, so an
        // error is never shown as an empty line.
        _status = string.IsNullOrWhiteSpace(message)
            ? "The tenant could not be added."
            : message;
    }

    private void CancelInteractive()
    {
        try
        {
            _interactiveCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task Close()
    {
        // Ignored while loading, so neither the backdrop nor the shell can dismiss the modal
        // during a request. The typed field values are not cleared, so they reappear when the form
        // is opened again.
        if (_loading)
            return;

        _status = "";
        _error = false;
        _showServiceForm = false;
        await OnClose.InvokeAsync();
    }
}
