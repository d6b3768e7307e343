/*
 * Describes right-click menu entries and the single menu instance that displays them. Show
 * replaces the position and items, marks the menu open, and raises OnChange. Hide closes the menu,
 * empties the items, and raises OnChange only if the menu was open.
 */
namespace FenneRia.State;

/// <summary>
/// Right-click context menu state. The App-level shell renders one global overlay
/// that consumes this; row handlers call Show() with their per-row items.
/// </summary>
public sealed record ContextMenuItem(
    string Label,
    Func<Task>? Action,
    bool Danger = false,
    bool Disabled = false,
    bool Separator = false,
    IReadOnlyList<ContextMenuItem>? Submenu = null)
{
    /// <summary>
    /// A separator has an empty label and no action.
    /// </summary>
    public static ContextMenuItem Sep() => new(string.Empty, null, Separator: true);
    /// <summary>
    /// An entry that opens a submenu carries no action of its own.
    /// </summary>
    public static ContextMenuItem WithSubmenu(string label, IReadOnlyList<ContextMenuItem> submenu) =>
        new(label, null, Submenu: submenu);
}

public sealed class ContextMenuState
{
    public bool IsOpen { get; private set; }
    public double X { get; private set; }
    public double Y { get; private set; }
    public IReadOnlyList<ContextMenuItem> Items { get; private set; } = Array.Empty<ContextMenuItem>();

    public event Action? OnChange;

    /// <summary>
    /// Show raises OnChange even when the menu is already open, replacing the previous items and
    /// position.
    /// </summary>
    public void Show(double x, double y, IReadOnlyList<ContextMenuItem> items)
    {
        X = x;
        Y = y;
        Items = items;
        IsOpen = true;
        Notify();
    }

    public void Hide()
    {
        // Returning early when already closed means repeated Hide calls raise no extra OnChange
        // events.
        if (!IsOpen) return;
        IsOpen = false;
        Items = Array.Empty<ContextMenuItem>();
        Notify();
    }

    private void Notify() => OnChange?.Invoke();
}
