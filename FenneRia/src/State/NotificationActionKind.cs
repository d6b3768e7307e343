namespace FenneRia.State;

/// <summary>
/// What a <see cref="NotificationAction"/> does beyond invoking its own handler.
/// </summary>
public enum NotificationActionKind
{
    /// <summary>
    /// None means only the action's own handler runs.
    /// </summary>
    None,
    Dismiss
}
