/*
 * Describes a command run on a list of grid items. The optional Disabled and Visible predicates
 * take the same list, and by default the action appears in both the toolbar and the context menu.
 */
using Microsoft.AspNetCore.Components;

namespace FenneRia.Components.Common;

public sealed class GridAction<TItem>
{
    public required string Label { get; init; }
    public RenderFragment? Icon { get; init; }
    public required Func<IReadOnlyList<TItem>, Task> Execute { get; init; }
    public Func<IReadOnlyList<TItem>, bool>? Disabled { get; init; }
    public Func<IReadOnlyList<TItem>, bool>? Visible { get; init; }
    public bool Danger { get; init; }
    public bool InToolbar { get; init; } = true;
    public bool InContextMenu { get; init; } = true;
}
