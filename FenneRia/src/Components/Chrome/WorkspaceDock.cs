/*
 * Lays out the workspace side panels from WorkspaceStore.EffectivePanelLayout. The Properties and
 * Storage panels are each rendered docked at their preferred width, collapsed to a rail button,
 * or, when a railed panel is the one named as temporarily expanded, shown as a focusable overlay
 * with a backdrop. State changes are not made here: rail clicks, Escape, backdrop clicks and JS
 * callbacks all go to the store as SetTemporaryPanel or ViewportChanged commands, and the store's
 * OnChange event drives rerendering through the coalescer. After the first render a JS module is
 * imported to observe the host width. Later renders compare the shown overlay with
 * _focusedTemporaryPanel to activate or deactivate it in JS and to return focus to its rail
 * button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenneRia.Components.Common;
using FenneRia.Components.FileBrowser;
using FenneRia.Components.Intelligence;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.Chrome;

public class WorkspaceDock : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured during rendering and passed to JS; _overlay refers to a live element only while an
    /// overlay is rendered.
    /// </summary>
    private ElementReference _host;
    private ElementReference _overlay;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;

    private IJSObjectReference? _module;
    private DotNetObjectReference<WorkspaceDock>? _self;
    /// <summary>
    /// The overlay panel last activated in JS; lets OnAfterRenderAsync activate once per opening
    /// instead of on every render.
    /// </summary>
    private string? _focusedTemporaryPanel;
    /// <summary>
    /// The rail whose button receives focus again after its overlay closes.
    /// </summary>
    private string? _returnFocusPanel;

    private readonly RenderCoalescer _render;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "workspace-dock-host");
        __builder.AddElementReferenceCapture(2, __value => _host = __value);

        var layout = Workspace.EffectivePanelLayout;

        if (layout.Properties == EffectivePanelMode.Docked)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "workspace-docked-panel");
            __builder.AddAttribute(5, "style", $"width:{Workspace.State.Panels.Properties.PreferredWidth}px");
            __builder.OpenComponent<WorkspacePanelSplitter>(6);
            __builder.AddComponentParameter(7, "Panel", "properties");
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\n            ");
            __builder.OpenComponent<PropertiesPanel>(9);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        if (layout.Storage == EffectivePanelMode.Docked)
        {
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "workspace-docked-panel");
            __builder.AddAttribute(12, "style", $"width:{Workspace.State.Panels.Storage.PreferredWidth}px");
            __builder.OpenComponent<WorkspacePanelSplitter>(13);
            __builder.AddComponentParameter(14, "Panel", "storage");
            __builder.CloseComponent();
            __builder.AddMarkupContent(15, "\n            ");
            __builder.OpenComponent<StorageSummaryPanel>(16);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        // A single rail holds a button for each panel in Rail mode, and it is omitted when neither
        // panel is railed.
        if (layout.Properties == EffectivePanelMode.Rail || layout.Storage == EffectivePanelMode.Rail)
        {
            __builder.OpenElement(17, "aside");
            __builder.AddAttribute(18, "class", "workspace-panel-rail");
            __builder.AddAttribute(19, "aria-label", "Collapsed panels");
            if (layout.Properties == EffectivePanelMode.Rail)
            {
                __builder.OpenElement(20, "button");
                __builder.AddAttribute(21, "type", "button");
                __builder.AddAttribute(22, "class", "workspace-panel-rail-button");
                // Carries the same panel name that is later passed to focusWorkspacePanelRail.
                __builder.AddAttribute(23, "data-workspace-panel-rail", "properties");
                __builder.AddAttribute(24, "aria-label", "Open Properties panel");
                // Inside this block the panel is railed, so IsTemporary agrees with whether
                // TemporaryPanel shows its overlay.
                __builder.AddAttribute(25, "aria-expanded", IsTemporary("properties"));
                __builder.AddAttribute(26, "onclick", EventCallback.Factory.Create(this, () => ToggleTemporary("properties")));
                __builder.AddMarkupContent(27, "<span class=\"workspace-panel-rail-icon\" aria-hidden=\"true\">ⓘ</span>\n                    ");
                __builder.AddMarkupContent(28, "<span class=\"workspace-panel-rail-label\">Properties</span>");
                __builder.CloseElement();
            }
            if (layout.Storage == EffectivePanelMode.Rail)
            {
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "type", "button");
                __builder.AddAttribute(31, "class", "workspace-panel-rail-button");
                __builder.AddAttribute(32, "data-workspace-panel-rail", "storage");
                __builder.AddAttribute(33, "aria-label", "Open Storage panel");
                __builder.AddAttribute(34, "aria-expanded", IsTemporary("storage"));
                __builder.AddAttribute(35, "onclick", EventCallback.Factory.Create(this, () => ToggleTemporary("storage")));
                __builder.AddMarkupContent(36, "<span class=\"workspace-panel-rail-icon\" aria-hidden=\"true\">▥</span>\n                    ");
                __builder.AddMarkupContent(37, "<span class=\"workspace-panel-rail-label\">Storage</span>");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        // A panel named as temporarily expanded but not in Rail mode gets no overlay.
        var temporary = TemporaryPanel(layout);
        if (temporary is not null)
        {
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "workspace-panel-overlay-backdrop");
            __builder.AddAttribute(40, "onclick", EventCallback.Factory.Create(this, DismissTemporary));
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\n        ");
            __builder.OpenElement(42, "aside");
            __builder.AddAttribute(43, "class", "workspace-panel-overlay");
            __builder.AddAttribute(44, "aria-label", $"{temporary} panel");
            // A tabindex of -1 lets the overlay take focus from script, so it can receive the
            // Escape keydown.
            __builder.AddAttribute(45, "tabindex", "-1");
            __builder.AddAttribute(46, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleOverlayKey));
            __builder.AddAttribute(47, "style", $"width:{TemporaryWidth(temporary)}px");
            __builder.AddElementReferenceCapture(48, __value => _overlay = __value);
            if (temporary == "properties")
            {
                __builder.OpenComponent<PropertiesPanel>(49);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<StorageSummaryPanel>(50);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    public WorkspaceDock()
    {
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    protected override void OnInitialized()
    {
        Workspace.OnChange += Changed;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                // If the import fails, _module stays null and the check below skips all overlay
                // focus handling. If only observeWorkspaceWidth throws, _module and _self are
                // already set, so focus handling still runs.
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./js/workspace-layout.js");
                _self = DotNetObjectReference.Create(this);
                await _module.InvokeVoidAsync("observeWorkspaceWidth", _host, _self);
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Workspace resize observation could not be installed");
            }
        }
        if (_module is null || _self is null) return;
        var temporary = TemporaryPanel(Workspace.EffectivePanelLayout);
        // Fires on a new or different overlay: going from null to "storage", or straight from
        // "properties" to "storage", activates the new panel without a deactivate call in between.
        if (temporary is not null && !string.Equals(temporary, _focusedTemporaryPanel, StringComparison.Ordinal))
        {
            _focusedTemporaryPanel = temporary;
            _returnFocusPanel = temporary;
            await _module.InvokeVoidAsync("activateTemporaryPanel", _overlay, temporary, _self);
        }
        else if (temporary is null && _focusedTemporaryPanel is not null)
        {
            _focusedTemporaryPanel = null;
            await _module.InvokeVoidAsync("deactivateTemporaryPanel");
            if (_returnFocusPanel is { } panel) await _module.InvokeVoidAsync("focusWorkspacePanelRail", panel);
            _returnFocusPanel = null;
        }
    }

    [Microsoft.JSInterop.JSInvokable]
    public Task ViewportChanged(double width) => Workspace.ExecuteAsync(new ViewportChanged(width));

    [Microsoft.JSInterop.JSInvokable]
    public Task TemporaryPanelFocusLeft(string panel)
        => IsTemporary(panel) ? DismissTemporary() : Task.CompletedTask;

    private void Changed() => _render.Notify();

    private bool IsTemporary(string panel)
        => string.Equals(Workspace.State.Panels.TemporarilyExpandedPanel, panel, StringComparison.Ordinal);

    /// <summary>
    /// Only a rail-mode panel yields an overlay name; anything else, including null or an unknown
    /// name, yields null.
    /// </summary>
    private string? TemporaryPanel(WorkspacePanelLayout layout)
        => Workspace.State.Panels.TemporarilyExpandedPanel switch
        {
            "properties" when layout.Properties == EffectivePanelMode.Rail => "properties",
            "storage" when layout.Storage == EffectivePanelMode.Rail => "storage",
            _ => null
        };

    /// <summary>
    /// Clicking the expanded panel's rail button closes it; clicking another rail button switches
    /// the overlay to that panel.
    /// </summary>
    private Task ToggleTemporary(string panel) => Workspace.ExecuteAsync(new SetTemporaryPanel(IsTemporary(panel) ? null : panel));
    private Task DismissTemporary() => Workspace.ExecuteAsync(new SetTemporaryPanel(null));

    private Task HandleOverlayKey(KeyboardEventArgs args)
        => args.Key == "Escape" ? DismissTemporary() : Task.CompletedTask;

    /// <summary>
    /// Any name other than "properties" gets the Storage width.
    /// </summary>
    private double TemporaryWidth(string panel)
        => panel == "properties" ? Workspace.State.Panels.Properties.PreferredWidth : Workspace.State.Panels.Storage.PreferredWidth;

    /// <summary>
    /// Each JS call has its own try, so one failure does not skip the later teardown steps; _self
    /// is disposed after JS has been told to stop using it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Workspace.OnChange -= Changed;
        _render.Dispose();
        if (_module is not null) 
        {
            try { await _module.InvokeVoidAsync("disconnectWorkspaceWidth"); } catch { }
            try { await _module.InvokeVoidAsync("deactivateTemporaryPanel"); } catch { }
            try { await _module.DisposeAsync(); } catch { }
        }
        _self?.Dispose();
    }
}
