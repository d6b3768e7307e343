/*
 * Keeps an ordered, lock-guarded list of toast notifications and raises OnChange after each change
 * that alters it. Show adds unkeyed toasts, while Upsert replaces a toast in place by a
 * case-insensitive key, keeping its Id and creation time. Dismissing a keyed progress toast adds
 * its key to a suppression set, and later JobProgress upserts for that key are refused until a
 * non-progress upsert or ReleaseProgressSuppression lifts it. Each created or replaced toast gets
 * a new, rising revision number, which TryDismiss checks against the caller's expected value.
 */
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.State;

public sealed class ToastService
{
    public static readonly TimeSpan StandardAutoDismiss = TimeSpan.FromMilliseconds(2_500);
    public static readonly TimeSpan ExtendedAutoDismiss = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Upper bound for a requested AutoDismissAfter; it has the same value as ExtendedAutoDismiss,
    /// so the defaults never exceed it.
    /// </summary>
    public static readonly TimeSpan MaximumAutoDismiss = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Incremented only inside the gate by NextRevision, so the first toast gets revision 1 and
    /// later revisions keep rising.
    /// </summary>
    private long _nextRevision;
    private readonly List<Toast> _toasts = [];
    /// <summary>
    /// Holds keys of dismissed progress toasts and matches them ignoring case, in the same way that
    /// Upsert matches keys.
    /// </summary>
    private readonly HashSet<string> _suppressedProgressKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public ToastService(TimeProvider? timeProvider = null)
    {
        TimeProvider = timeProvider ?? TimeProvider.System;
    }

    internal TimeProvider TimeProvider { get; }
    /// <summary>
    /// Returns a copy, so callers can enumerate it while other threads change the list.
    /// </summary>
    public IReadOnlyList<Toast> Toasts { get { lock (_gate) return _toasts.ToList(); } }
    public event Action? OnChange;

    /// <summary>Compatibility overload for transient confirmation messages.</summary>
    public Guid Show(ToastKind kind, string message) => Show(new NotificationDescriptor
    {
        Type = NotificationType.Ephemeral,
        Intent = kind switch { ToastKind.Success => NotificationIntent.Success, ToastKind.Error => NotificationIntent.Critical, _ => NotificationIntent.Info },
        Title = message,
        AutoDismiss = true
    });

    /// <summary>Shows a non-keyed notification and returns its stable per-toast identity.</summary>
    public Guid Show(NotificationDescriptor descriptor)
    {
        Toast toast;
        lock (_gate)
        {
            var now = TimeProvider.GetUtcNow();
            toast = CreateToast(Guid.NewGuid(), descriptor, now, now, NextRevision());
            _toasts.Add(toast);
        }

        // Raised after the lock is released, so handlers are not invoked while the gate is held.
        Notify();
        return toast.Id;
    }

    /// <summary>Creates or replaces the notification for a logical owner.</summary>
    public Guid Upsert(string key, NotificationDescriptor descriptor)
    {
        // A blank key skips both the suppression check and in-place replacement.
        if (string.IsNullOrWhiteSpace(key)) return Show(descriptor);
        Guid id;
        lock (_gate)
        {
            // A suppressed progress update is dropped, returns Guid.Empty and raises no
            // notification.
            if (descriptor.Type == NotificationType.JobProgress && _suppressedProgressKeys.Contains(key)) return Guid.Empty;
            // Any non-progress upsert for the key, such as a completion, lifts suppression so that
            // later progress can show again.
            if (descriptor.Type != NotificationType.JobProgress) _suppressedProgressKeys.Remove(key);
            var existingIndex = _toasts.FindIndex(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                var existing = _toasts[existingIndex];
                id = existing.Id;
                // Replacement keeps the toast's Id, CreatedAt and position in the list, and sets a
                // new revision and UpdatedAt.
                _toasts[existingIndex] = CreateToast(existing.Id, descriptor, existing.CreatedAt, TimeProvider.GetUtcNow(), NextRevision(), key);
            }
            else
            {
                var now = TimeProvider.GetUtcNow();
                var toast = CreateToast(Guid.NewGuid(), descriptor, now, now, NextRevision(), key);
                id = toast.Id;
                _toasts.Add(toast);
            }
        }
        Notify();
        return id;
    }

    /// <summary>Indicates whether a depleted progress key has been suppressed until terminal completion.</summary>
    public bool IsProgressSuppressed(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        lock (_gate) return _suppressedProgressKeys.Contains(key);
    }

    public void ReleaseProgressSuppression(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (_gate) _suppressedProgressKeys.Remove(key);
    }

    public void Success(string message) => Show(ToastKind.Success, message);
    public void Error(string message) => Show(ToastKind.Error, message);
    public void Info(string message) => Show(ToastKind.Info, message);

    /// <summary>Dismisses by stable identity; stale identities are harmless.</summary>
    public void Dismiss(Guid id, bool suppressProgress = false)
    {
        bool removed;
        lock (_gate)
        {
            var existing = _toasts.FirstOrDefault(t => t.Id == id);
            // Adds suppression only when the toast exists and has a key; for an unknown id,
            // existing is null and nothing is suppressed.
            if ((suppressProgress || existing?.Type == NotificationType.JobProgress) && !string.IsNullOrWhiteSpace(existing?.Key)) _suppressedProgressKeys.Add(existing.Key!);
            removed = _toasts.RemoveAll(t => t.Id == id) > 0;
        }
        if (removed) Notify();
    }

    /// <summary>
    /// Removes only when the revision still matches; for example, after an upsert moves a toast
    /// from revision 4 to 7, TryDismiss(id, 4) returns false and leaves it.
    /// </summary>
    public bool TryDismiss(Guid id, long expectedRevision)
    {
        bool removed;
        lock (_gate)
        {
            var index = _toasts.FindIndex(t => t.Id == id && t.Revision == expectedRevision);
            removed = index >= 0;
            if (removed) _toasts.RemoveAt(index);
        }
        if (removed) Notify();
        return removed;
    }

    /// <summary>Dismisses a notification by shared occurrence key.</summary>
    public void Dismiss(string key, bool suppressProgress = false)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        bool removed;
        lock (_gate)
        {
            // Suppression is added even when no toast currently has this key.
            if (suppressProgress) _suppressedProgressKeys.Add(key);
            removed = _toasts.RemoveAll(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase)) > 0;
        }
        if (removed) Notify();
    }

    public void DismissAll()
    {
        bool removed;
        lock (_gate)
        {
            removed = _toasts.Count > 0;
            // Every keyed progress toast is suppressed before the list is cleared, the same way
            // Dismiss treats a single one.
            foreach (var t in _toasts.Where(t => t.Type == NotificationType.JobProgress && !string.IsNullOrWhiteSpace(t.Key))) _suppressedProgressKeys.Add(t.Key!);
            _toasts.Clear();
        }
        if (removed) Notify();
    }

    private Toast CreateToast(Guid id, NotificationDescriptor descriptor, DateTimeOffset createdAt, DateTimeOffset updatedAt, long revision, string? withKey = null)
    {
        var intent = descriptor.Intent;
        // Blocked also maps to the Error kind.
        var kind = intent switch { NotificationIntent.Success => ToastKind.Success, NotificationIntent.Critical or NotificationIntent.Blocked => ToastKind.Error, _ => ToastKind.Info };
        var autoDismiss = descriptor.AutoDismiss;
        // A positive request is capped; 5s becomes 3s and 1s stays 1s, while null, zero or a
        // negative value falls back to the default for the type and intent.
        var autoDismissAfter = descriptor.AutoDismissAfter is { } requested && requested > TimeSpan.Zero
            ? requested <= MaximumAutoDismiss ? requested : MaximumAutoDismiss
            : DefaultAutoDismiss(descriptor.Type, descriptor.Intent);
        return new Toast
        {
            Id = id,
            Key = withKey ?? descriptor.Key,
            Kind = kind,
            Type = descriptor.Type,
            Intent = intent,
            Title = descriptor.Title,
            Message = descriptor.Message,
            Detail = descriptor.Detail,
            ProgressPercent = descriptor.ProgressPercent,
            ProgressLabel = descriptor.ProgressLabel,
            EtaLabel = descriptor.EtaLabel,
            SourceLabel = descriptor.SourceLabel,
            StatusLabel = descriptor.StatusLabel,
            IconName = descriptor.IconName,
            IsDismissible = descriptor.IsDismissible,
            AutoDismiss = autoDismiss,
            AutoDismissAfter = autoDismissAfter,
            Actions = descriptor.Actions,
            Persistence = descriptor.Persistence,
            Revision = revision,
            CreatedAt = createdAt,
            UpdatedAt = updatedAt
        };
    }

    /// <summary>
    /// Other types get 3s only for Critical or Blocked intent; for example, an Info Ephemeral toast
    /// gets 2.5s.
    /// </summary>
    internal static TimeSpan DefaultAutoDismiss(NotificationType type, NotificationIntent intent) => type switch
    {
        NotificationType.JobCompleted => ExtendedAutoDismiss,
        NotificationType.Alert or NotificationType.DecisionRequired => ExtendedAutoDismiss,
        NotificationType.Opportunity => ExtendedAutoDismiss,
        _ => intent is NotificationIntent.Critical or NotificationIntent.Blocked
            ? ExtendedAutoDismiss
            : StandardAutoDismiss
    };

    private long NextRevision() => ++_nextRevision;
    private void Notify() => OnChange?.Invoke();
}
