namespace FenneRia;

/// <summary>
/// Marks a routed page that takes the whole window: MainLayout then renders neither the scope
/// rail nor the workspace header and dock.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class HidesScopeRailAttribute : Attribute
{
    /// <summary>True when the page type carries the attribute; false for no page.</summary>
    public static bool IsHidden(Type? pageType) =>
        pageType is not null && pageType.IsDefined(typeof(HidesScopeRailAttribute), inherit: true);
}
