/*
 * Renders a log panel pinned to the bottom of the screen, with a backdrop, a level filter, Clear
 * and Close buttons, and the log lines. Whether the drawer is open and the minimum level to show
 * both come from a shared drawer state, and entries come from the log service. Change events from
 * the log service, the drawer state and the display-time service all pass through OnChange into a
 * RenderCoalescer. The coalescer runs Update through InvokeAsync, and Update re-syncs the select's
 * local value with the drawer state before re-rendering. Choosing a level writes it back into the
 * drawer state, so that state, not this component, holds the filter.
 */
#nullable enable
using FenneRia.Services.Services.Time;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;

namespace FenneRia.Components.Common;

public class LogDrawer : ComponentBase, IDisposable
{
    [Inject] private IDisplayTimeService DisplayTime { get; set; } = default!;
    [Inject] private LogDrawerState Drawer { get; set; } = default!;
    [Inject] private LogService Logs { get; set; } = default!;

    /// <summary>
    /// Set at the start of Dispose, so change events raised after disposal are ignored instead of
    /// scheduling a render.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Local copy of the level, bound to the select. Update overwrites it whenever the drawer
    /// state's level differs.
    /// </summary>
    private LogLevel _selectedLevel;

    /// <summary>
    /// Builds a new filtered list on every access. BuildRenderTree reads it twice per render, once
    /// for the count and once for the loop, so the filter runs twice.
    /// </summary>
    private List<LogEntry> FilteredEntries =>
        Logs.Entries.Where(e => e.Level >= Drawer.MinDisplayLevel).ToList();

    private readonly RenderCoalescer _render;
    /// <summary>
    /// The coalescer is built in the constructor because a field initializer cannot refer to the
    /// instance methods InvokeAsync and Update.
    /// </summary>
    public LogDrawer() => _render = new RenderCoalescer(InvokeAsync, Update);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // The backdrop gets the "open" class only while the drawer is open, and clicking it closes
        // the drawer.
        __builder.AddAttribute(1, "class", "footer-drawer-backdrop " + (Drawer.IsOpen ? "open" : ""));
        __builder.AddAttribute(2, "aria-hidden", "true");
        __builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "id", "log-drawer");
        __builder.AddAttribute(7, "class", "fixed left-0 right-0 transition-transform duration-300 ease-in-out " + (Drawer.IsOpen ? "open" : ""));
        __builder.AddAttribute(8, "aria-hidden", !Drawer.IsOpen);
        // When closed, the panel is shifted down by its own height plus the 2.5rem bottom offset,
        // so the 45vh panel ends up fully below the viewport edge.
        __builder.AddAttribute(9, "style", "bottom: 2.5rem; transform: " + (Drawer.IsOpen ? "translateY(0)" : "translateY(calc(100% + 2.5rem))") + ";");
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "footer-drawer-panel shadow-lg flex flex-col");
        __builder.AddAttribute(12, "style", "height: 45vh; background: var(--bg-surface);");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "flex items-center justify-between px-4 py-1.5 border-b flex-shrink-0");
        __builder.AddAttribute(15, "style", "border-color: var(--border-primary);");
        __builder.OpenElement(16, "span");
        __builder.AddAttribute(17, "class", "text-[11px] font-semibold uppercase tracking-wider");
        __builder.AddAttribute(18, "style", "color: var(--text-muted);");
        __builder.AddMarkupContent(19, "\r\n                Log\r\n                ");
        __builder.OpenElement(20, "span");
        __builder.AddAttribute(21, "style", "color:var(--text-muted);font-family:'JetBrains Mono',monospace;");
        __builder.AddContent(22, "(");
        __builder.AddContent(23, FilteredEntries.Count);
        __builder.AddContent(24, ")");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(25, "\r\n            ");
        __builder.OpenElement(26, "div");
        __builder.AddAttribute(27, "class", "flex items-center gap-2");
        __builder.OpenElement(28, "label");
        __builder.AddAttribute(29, "class", "flex items-center gap-1.5 text-[11px]");
        __builder.AddAttribute(30, "style", "color: var(--text-muted);");
        __builder.AddMarkupContent(31, "<span>Level</span>\r\n                    ");
        __builder.OpenElement(32, "select");
        __builder.AddAttribute(33, "class", "rounded text-[11px] h-6 px-1.5");
        __builder.AddAttribute(34, "style", "background:transparent;border:1px solid var(--border-primary);color:var(--text-secondary);");
        __builder.AddAttribute(35, "value", BindConverter.FormatValue(_selectedLevel));
        // The binder parses the selected option into a LogLevel, stores it, and pushes it to the
        // drawer state. The drawer state's change event then comes back through OnChange to
        // re-render.
        __builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder<LogLevel>(this, value =>
        {
            _selectedLevel = value;
            OnLevelChanged();
            return Task.CompletedTask;
        }, _selectedLevel));
        __builder.SetUpdatesAttributeName("value");
        __builder.OpenElement(37, "option");
        // Option values are LogLevel members, and the filter keeps entries whose level is at least
        // the chosen one. For example, choosing Warning shows Warning and Error entries.
        __builder.AddAttribute(38, "value", LogLevel.Debug);
        __builder.AddContent(39, "Debug+");
        __builder.CloseElement();
        __builder.AddMarkupContent(40, "\r\n                        ");
        __builder.OpenElement(41, "option");
        __builder.AddAttribute(42, "value", LogLevel.Info);
        __builder.AddContent(43, "Info+");
        __builder.CloseElement();
        __builder.AddMarkupContent(44, "\r\n                        ");
        __builder.OpenElement(45, "option");
        __builder.AddAttribute(46, "value", LogLevel.Warning);
        __builder.AddContent(47, "Warning+");
        __builder.CloseElement();
        __builder.AddMarkupContent(48, "\r\n                        ");
        __builder.OpenElement(49, "option");
        __builder.AddAttribute(50, "value", LogLevel.Error);
        __builder.AddContent(51, "Error only");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(52, "\r\n                ");
        __builder.OpenElement(53, "button");
        __builder.AddAttribute(54, "type", "button");
        __builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClear));
        __builder.AddAttribute(56, "class", "flex items-center rounded text-[11px] text-white/50 hover:text-white/80 hover:bg-white/10 h-6 px-2 transition-colors");
        __builder.AddMarkupContent(57, "\r\n                    Clear\r\n                ");
        __builder.CloseElement();
        __builder.AddMarkupContent(58, "\r\n                ");
        __builder.OpenElement(59, "button");
        __builder.AddAttribute(60, "type", "button");
        __builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClose));
        __builder.AddAttribute(62, "class", "flex items-center rounded text-[11px] text-white/50 hover:text-white/80 hover:bg-white/10 h-6 px-2 transition-colors");
        __builder.AddMarkupContent(63, "\r\n                    Close\r\n                ");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(64, "\r\n        ");
        __builder.OpenElement(65, "div");
        __builder.AddAttribute(66, "id", "log-pane");
        __builder.AddAttribute(67, "class", "overflow-y-auto font-mono text-xs p-4 space-y-0.5 flex-1");
        // Lines are diffed by position, since no key is set. A line's class comes from its level,
        // and its timestamp is formatted with the display-time service's seconds pattern.
        foreach (var entry in FilteredEntries)
        {
            __builder.OpenElement(68, "div");
            __builder.AddAttribute(69, "class", LevelClass(entry.Level));
            __builder.AddMarkupContent(70, "\r\n                    [");
            __builder.AddContent(71, DisplayTime.ToDisplay(entry.Timestamp).ToString(DisplayTime.TimeWithSecondsPattern));
            __builder.AddContent(72, "] [");
            __builder.AddContent(73, entry.Level.ToString().ToUpperInvariant());
            __builder.AddContent(74, "] ");
            __builder.AddContent(75, entry.Message);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Starts the select at the drawer state's current level, so it matches the filter on the
        // first render.
        _selectedLevel = Drawer.MinDisplayLevel;
        Logs.OnChange += OnChange;
        Drawer.OnChange += OnChange;
        DisplayTime.OnChange += OnChange;
    }

    private void OnChange()
    {
        if (_disposed) return;
        _render.Notify();
    }

    private void Update()
    {
        // Covers a level changed elsewhere, such as by another component using the same drawer
        // state, so the select shows the level that is actually in force.
        if (_selectedLevel != Drawer.MinDisplayLevel)
            _selectedLevel = Drawer.MinDisplayLevel;
        StateHasChanged();
    }

    private void OnLevelChanged()
    {
        Drawer.SetMinDisplayLevel(_selectedLevel);
    }

    private void HandleClear()
    {
        Logs.Clear();
    }

    private void HandleClose()
    {
        Drawer.Close();
    }

    /// <summary>
    /// Debug, and any level not listed here, falls through to the dimmest colour.
    /// </summary>
    private static string LevelClass(LogLevel level) => level switch
    {
        LogLevel.Error => "text-red-400",
        LogLevel.Warning => "text-amber-400",
        LogLevel.Info => "text-slate-400",
        _ => "text-slate-600",
    };

    public void Dispose()
    {
        // The flag is set before unsubscribing, so an event already being raised on another path
        // still returns early in OnChange.
        _disposed = true;
        Logs.OnChange -= OnChange;
        Drawer.OnChange -= OnChange;
        DisplayTime.OnChange -= OnChange;
        // Disposing the coalescer comes after the unsubscriptions, so no new notifications reach
        // it.
        _render.Dispose();
    }
}
