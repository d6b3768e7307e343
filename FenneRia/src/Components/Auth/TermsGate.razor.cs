using FenneRia.Async;
using FenneRia.Models;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Operations;
using Microsoft.AspNetCore.Components;
using Serilog;

namespace FenneRia.Components.Auth;

/// <summary>
/// Full-screen Terms of Use gate shown before sign-in until the user accepts the current terms.
/// Showing and accepting are both recorded through <see cref="ITermsService"/> for the user.
/// </summary>
public partial class TermsGate : ComponentBase
{
    private bool _agreed;
    private bool _saving;
    private string? _error;

    [Inject] private ITermsService Terms { get; set; } = default!;

    /// <summary>The signed-in user whose acceptance is recorded.</summary>
    [Parameter] public string UserId { get; set; } = "";

    /// <summary>Raised once the acceptance is recorded.</summary>
    [Parameter] public EventCallback OnAccepted { get; set; }

    /// <summary>
    /// A failure to record the showing is only logged; it does not keep the user from accepting.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            await Terms.CallAsync(t => t.RecordEvent(TermsContent.Version, TermsEvent.Shown, AppVersion.Current, UserId));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not record that the terms were shown");
        }
    }

    /// <summary>
    /// The gate stays up when the acceptance cannot be recorded, since the next start would ask
    /// again.
    /// </summary>
    private async Task AcceptAsync()
    {
        if (!_agreed || _saving) return;
        _saving = true;
        _error = null;
        try
        {
            await Terms.CallAsync(t => t.RecordEvent(TermsContent.Version, TermsEvent.Accepted, AppVersion.Current, UserId));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not record terms acceptance");
            _error = "Couldn't save your acceptance. Please try again.";
            _saving = false;
            return;
        }
        await OnAccepted.InvokeAsync();
    }
}
