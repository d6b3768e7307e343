/*
 * Installs browser keyboard shortcuts once, on the first render. It loads a JS module and gives it
 * a .NET reference to this component along with the id and combo of every shortcut in the injected
 * service. The module calls back into DispatchFromJs with a shortcut id, which is forwarded to
 * that same service. On dispose, the module's reference is cleared before the module and the
 * reference are released.
 */
using FenneRia.Services.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;

namespace FenneRia.Components.Common;

public class KeyboardShortcutsListener : ComponentBase, IAsyncDisposable
{
    private IJSObjectReference? _module;
    private DotNetObjectReference<KeyboardShortcutsListener>? _selfRef;

    [Inject] private KeyboardShortcutsService Shortcuts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Later renders return here, so the module is imported and the shortcuts are installed
        // only once per component instance.
        if (!firstRender) return;
        try
        {
            _module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/keyboard-shortcuts.js");
            _selfRef = DotNetObjectReference.Create(this);
            var combos = Shortcuts.All.Select(s => new { id = s.Id, combo = s.Combo }).ToArray();
            await _module.InvokeVoidAsync("installShortcuts", _selfRef, combos);
        }
        catch (Exception ex)
        {
            // A failed import or install only logs a warning, and the page keeps working without
            // shortcuts.
            Log.Warning(ex, "Failed to install keyboard-shortcuts module");
        }
    }

    [JSInvokable]
    public void DispatchFromJs(string shortcutId) => Shortcuts.Dispatch(shortcutId);

    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            // The JS side drops its reference to this object before the module and _selfRef are
            // disposed.
            try { await _module.InvokeVoidAsync("clearDotnetRef"); } catch { /* JS gone during app shutdown */ }
            try { await _module.DisposeAsync(); } catch { }
        }
        _selfRef?.Dispose();
    }
}
