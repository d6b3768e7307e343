namespace FenneRia.State;

/// <summary>
/// Kind of a <see cref="Notification"/>, orthogonal to its <see cref="NotificationPersistence"/>:
/// what the notification is *about*, not how long it lives. The <c>Set*</c> helpers on
/// <see cref="WorkspaceNotifications"/> consume this to apply sensible defaults
/// (see <c>NotificationDefaults</c>), e.g. a <see cref="JobProgress"/> set also feeds the
/// background-jobs drawer and a <see cref="JobCompleted"/> set also logs to History.
/// </summary>
public enum NotificationType
{
    /// <summary>No semantic default beyond what the explicit <c>Set*</c> parameters say.</summary>
    Ephemeral,
    /// <summary>An in-flight background job's progress (also surfaced in the jobs drawer).</summary>
    JobProgress,
    /// <summary>A background job's terminal state (also logged to History).</summary>
    JobCompleted,
    /// <summary>A standing warning that stays until resolved.</summary>
    Alert,
    /// <summary>A proactive suggestion; may carry Accept/Dismiss actions.</summary>
    Opportunity,
    /// <summary>The workspace is blocked waiting on the user; may carry resolution actions.</summary>
    DecisionRequired
}
