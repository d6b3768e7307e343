/*
 * Defines the data shapes for user notifications. NotificationAction is a button with a label, a
 * style, and an optional route or async handler. NotificationDescriptor holds what a caller asks
 * to show. Toast is the shown record, adding an id, kind, revision and creation and update times.
 * Descriptor and toast both start out dismissible and auto-dismissing with no actions.
 */
namespace FenneRia.State;

public sealed class NotificationAction
{
    public string Label { get; init; } = "";
    public NotificationActionStyle Style { get; init; }
    public NotificationActionKind Kind { get; init; }
    public string? Route { get; init; }
    public Func<Task>? Handler { get; init; }

    /// <summary>
    /// Primary and Secondary build the same action apart from Style; kind defaults to None, and
    /// route and handler default to null.
    /// </summary>
    public static NotificationAction Primary(string label, NotificationActionKind kind = NotificationActionKind.None, string? route = null, Func<Task>? handler = null) => new()
    {
        Label = label,
        Style = NotificationActionStyle.Primary,
        Kind = kind,
        Route = route,
        Handler = handler
    };

    public static NotificationAction Secondary(string label, NotificationActionKind kind = NotificationActionKind.None, string? route = null, Func<Task>? handler = null) => new()
    {
        Label = label,
        Style = NotificationActionStyle.Secondary,
        Kind = kind,
        Route = route,
        Handler = handler
    };
}

public sealed class NotificationDescriptor
{
    public string? Key { get; init; }
    public string Title { get; init; } = "";
    public NotificationType Type { get; init; }
    public NotificationIntent Intent { get; init; }
    public string? Message { get; init; }
    public string? Detail { get; init; }
    public int? ProgressPercent { get; init; }
    public string? ProgressLabel { get; init; }
    public string? EtaLabel { get; init; }
    public string? SourceLabel { get; init; }
    public string? StatusLabel { get; init; }
    public string? IconName { get; init; }
    public bool IsDismissible { get; init; } = true;
    public bool AutoDismiss { get; init; } = true;
    /// <summary>
    /// Nullable here, whereas Toast.AutoDismissAfter is a concrete TimeSpan that defaults to
    /// ToastService.StandardAutoDismiss.
    /// </summary>
    public TimeSpan? AutoDismissAfter { get; init; }
    public NotificationPersistence Persistence { get; init; }
    public IReadOnlyList<NotificationAction> Actions { get; init; } = Array.Empty<NotificationAction>();
}

public sealed class Toast
{
    public Guid Id { get; init; }
    public string? Key { get; init; }
    public ToastKind Kind { get; init; }
    public NotificationType Type { get; init; }
    public NotificationIntent Intent { get; init; }
    public string Title { get; init; } = "";
    public string? Message { get; init; }
    public string? Detail { get; init; }
    public int? ProgressPercent { get; init; }
    public string? ProgressLabel { get; init; }
    public string? EtaLabel { get; init; }
    public string? SourceLabel { get; init; }
    public string? StatusLabel { get; init; }
    public string? IconName { get; init; }
    public bool IsDismissible { get; init; } = true;
    public bool AutoDismiss { get; init; } = true;
    public TimeSpan AutoDismissAfter { get; init; } = ToastService.StandardAutoDismiss;
    public NotificationPersistence Persistence { get; init; }
    public IReadOnlyList<NotificationAction> Actions { get; init; } = Array.Empty<NotificationAction>();
    /// <summary>
    /// Every property is init-only, so changing a shown toast means building a new instance, and
    /// whoever builds it sets Revision and UpdatedAt.
    /// </summary>
    public long Revision { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}
