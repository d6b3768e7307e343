namespace FenneRia.Common.Models.Modules;

/// <summary>
/// Represents a navigation surface advertised by a registered module.
/// </summary>
[PublicAPI]
public sealed record NavItemDefinition
{
    /// <summary>
    /// Gets the stable module identifier that owns this navigation item.
    /// </summary>
    public required ModuleId ModuleId { get; init; }

    /// <summary>
    /// Gets the short key used for UI registration and lookup.
    /// </summary>
    public required string Key { get; init; }

    /// <summary>
    /// Gets the user-facing title shown in shell navigation.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// Gets the Blazor route for the module surface.
    /// </summary>
    public required string Route { get; init; }

    /// <summary>
    /// Gets the icon key used by the shell navigation renderer.
    /// </summary>
    public string IconKey { get; init; } = "Sparkles";

    /// <summary>
    /// Gets the shell ordering value for navigation rendering.
    /// </summary>
    public int SortOrder { get; init; }

    /// <summary>
    /// Gets whether the item should be visible when the module is active.
    /// </summary>
    public bool IsVisibleByDefault { get; init; } = true;
}
