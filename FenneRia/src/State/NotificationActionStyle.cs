namespace FenneRia.State;

/// <summary>
/// Button styling a <see cref="NotificationAction"/> renders with. <see cref="Secondary"/> renders
/// a constrained ghost button even when its <see cref="NotificationAction.Kind"/> makes it the
/// fallback dismiss action.
/// </summary>
public enum NotificationActionStyle
{
    /// <summary>
    /// Style only affects rendering, not what the action does.
    /// </summary>
    Primary,
    Secondary
}
