namespace FenneRia.State;

/// <summary>
/// How durable a notification is. <see cref="VisualOnly"/> is transient chrome (toasts);
/// <see cref="Activity"/> lands in the activity surface (the notification center / session log);
/// <see cref="Persistent"/> lands in the persistent surface (shown until acked/dismissed).
/// </summary>
public enum NotificationPersistence
{
    /// <summary>
    /// Ordered from least to most durable.
    /// </summary>
    VisualOnly,
    Activity,
    Persistent
}
