/*
 * Renders a vertical separator that resizes either the properties or storage panel, reading the
 * width from the workspace store and writing changes back as SetPanelWidth commands. Arrow keys
 * change the width directly. A pointer press lazily imports a JS module and passes it the start X,
 * the current width and a .NET reference, so the module can call ResizeFromPointer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenneRia.State;

namespace FenneRia.Components.Chrome;
public class WorkspacePanelSplitter : ComponentBase, IAsyncDisposable {
    private IJSObjectReference _module;
    private DotNetObjectReference<WorkspacePanelSplitter> _self;

    [Parameter, EditorRequired] public string Panel { get; set; } = "";
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "workspace-panel-splitter");
        builder.AddAttribute(2, "role", "separator");
        builder.AddAttribute(3, "aria-label", "Resize " + Panel + " panel");
        builder.AddAttribute(4, "aria-orientation", "vertical");
        builder.AddAttribute(5, "aria-valuemin", "260");
        builder.AddAttribute(6, "aria-valuemax", "480");
        // The 260–480 range is only announced to assistive tech; this component does not clamp to
        // it.
        builder.AddAttribute(7, "aria-valuenow", Width);
        builder.AddAttribute(8, "tabindex", "0");
        builder.AddAttribute(9, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, StartPointerResize));
        // Suppresses the browser's default pointer-down handling while a drag starts.
        builder.AddEventPreventDefaultAttribute(10, "onpointerdown", true);
        builder.AddAttribute(11, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ResizeByKeyboard));
        builder.CloseElement();
    }

    /// <summary>
    /// Any Panel value other than "properties" reads the storage panel's width.
    /// </summary>
    private double Width => Panel == "properties" ?
        Workspace.State.Panels.Properties.PreferredWidth :
        Workspace.State.Panels.Storage.PreferredWidth;

    private Task ResizeByKeyboard(KeyboardEventArgs args) {
        var step = args.ShiftKey ? 32 : 8;
        // ArrowLeft adds the step and ArrowRight subtracts it, so width 300 with Shift+ArrowLeft
        // gives 332.
        var newWidth = args.Key switch {
            "ArrowLeft" => Width + step,
            "ArrowRight" => Width - step,
            _ => Width
        };
        // Other keys leave the width unchanged, so no command is issued.
        return Math.Abs(newWidth - Width) < 0.1 ?
            Task.CompletedTask :
            Workspace.ExecuteAsync(new SetPanelWidth(Panel, newWidth));
    }

    private async Task StartPointerResize(PointerEventArgs args) {
        // The module and reference are created on the first drag and reused afterwards.
        _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-layout.js");
        _self ??= DotNetObjectReference.Create(this);
        await _module.InvokeVoidAsync("startPanelResize", [args.ClientX, Width, _self]);
    }

    [JSInvokable]
    public Task ResizeFromPointer(double width) => Workspace.ExecuteAsync(new SetPanelWidth(Panel, width));

    public async ValueTask DisposeAsync() {
        if (_module is not null) {
            // Errors are swallowed so disposal still completes when the JS side is unreachable.
            try { await _module.InvokeVoidAsync("cancelPanelResize"); } catch { }
            try { await _module.DisposeAsync(); } catch { }
        }
        _self?.Dispose();
    }
}
