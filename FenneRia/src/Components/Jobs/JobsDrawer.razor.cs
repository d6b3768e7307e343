/*
 * Renders a bottom drawer that slides up over a backdrop and holds a JobsPanel under a title bar
 * with a Close button. Every render reads the open state from the injected JobsDrawerState.
 * OnInitialized subscribes to that state's OnChange, and each notification that arrives before
 * disposal is passed to a RenderCoalescer rather than calling StateHasChanged directly. Clicking
 * the backdrop or the Close button calls Drawer.Close, and Dispose unsubscribes and disposes the
 * coalescer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.State;

namespace FenneRia.Components.Jobs;

public class JobsDrawer : ComponentBase, IDisposable
{
    [Inject] private JobsDrawerState Drawer { get; set; } = default!;

    /// <summary>
    /// Set by Dispose and checked in OnChange, so a late notification does not reach the coalescer
    /// after it has been disposed.
    /// </summary>
    private bool _disposed;
    private readonly RenderCoalescer _render;

    public JobsDrawer()
    {
        // The coalescer is given InvokeAsync and StateHasChanged, so state changes reach rendering
        // only through its Notify.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once, so the backdrop class, drawer class, aria-hidden and transform all agree
        // within a single render.
        var isOpen = Drawer.IsOpen;

        // Backdrop behind the drawer
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "footer-drawer-backdrop " + (isOpen ? "open" : ""));
        builder.AddAttribute(2, "aria-hidden", "true");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
        builder.CloseElement();
        builder.AddMarkupContent(4, "\r\n\r\n");

        // Sliding drawer
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "id", "jobs-drawer");
        builder.AddAttribute(7, "class", "fixed left-0 right-0 transition-transform duration-300 ease-in-out " + (isOpen ? "open" : ""));
        // While the drawer is open this is false; the backdrop's aria-hidden is always true.
        builder.AddAttribute(8, "aria-hidden", !isOpen);
        // When closed, the drawer shifts down by its own height plus the 2.5rem bottom offset, so
        // its top edge sits at the viewport's bottom.
        builder.AddAttribute(9, "style", "bottom: 2.5rem; transform: " + (isOpen ? "translateY(0)" : "translateY(calc(100% + 2.5rem))") + ";");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "footer-drawer-panel shadow-lg flex flex-col");
        builder.AddAttribute(12, "style", "height: 45vh; background: var(--bg-surface);");

        // Title bar
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "footer-drawer-titlebar flex items-center justify-between px-4 py-1.5 border-b flex-shrink-0");
        builder.AddAttribute(15, "style", "border-color: var(--border-primary);");
        builder.AddMarkupContent(16,
            "<span class=\"text-[11px] font-semibold uppercase tracking-wider\" style=\"color: var(--text-muted);\">\r\n" +
            "                Jobs\r\n" +
            "            </span>\r\n            ");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "type", "button");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
        builder.AddAttribute(20, "class", "flex items-center rounded text-[11px] text-white/50 hover:text-white/80 hover:bg-white/10 h-6 px-2 transition-colors");
        builder.AddMarkupContent(21, "\r\n                Close\r\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, "\r\n        ");

        // Body
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "jobs-drawer-body");
        builder.OpenComponent<JobsPanel>(25);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Drawer.OnChange += OnChange;
    }

    private void OnChange()
    {
        if (_disposed) return;
        _render.Notify();
    }

    private void HandleClose() => Drawer.Close();

    public void Dispose()
    {
        // This flag is set before unsubscribing, so an OnChange call that is already running stops
        // at the guard.
        _disposed = true;
        Drawer.OnChange -= OnChange;
        _render.Dispose();
    }
}
