namespace FenneRia.State;

/// <summary>
/// Semantic color/icon role of a notification. Renderers map this to the theme's status colors
/// (<see cref="Critical"/> ⇒ error, <see cref="Opportunity"/> ⇒ info, …); callers pick by meaning,
/// never by a hard-coded color.
/// </summary>
public enum NotificationIntent
{
    /// <summary>
    /// Callers choose a member by meaning; renderers decide which color it gets.
    /// </summary>
    Info,
    Progress,
    Success,
    Warning,
    Critical,
    Opportunity,
    Restore,
    Neutral,
    /// <summary>An action was refused or cannot go on; shown as an error.</summary>
    Blocked
}
