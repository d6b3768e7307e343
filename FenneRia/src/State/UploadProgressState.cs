/*
 * Tracks uploads by id in a lock-guarded dictionary of immutable UploadEntry records, which each
 * change replaces through with-copies. Add and UpdateProgress send throttled notifications, while
 * Complete, Fail, Remove and Clear always notify and reset the throttle clock. Updates for unknown
 * ids are ignored, and the Uploads getter returns a snapshot copy.
 */
namespace FenneRia.State;

/// <summary>
/// Scoped service that tracks in-flight file uploads so the UI can show a
/// premium progress bar with percent, bytes-so-far, and Cancel controls.
/// </summary>
public class UploadProgressState
{
    private readonly Dictionary<string, UploadEntry> _uploads = new();
    private readonly object _lock = new();
    private DateTime _lastNotify = DateTime.MinValue;
    private static readonly TimeSpan ThrottleInterval = TimeSpan.FromMilliseconds(50);

    public event Action? OnChange;

    public IReadOnlyDictionary<string, UploadEntry> Uploads
    {
        get { lock (_lock) return new Dictionary<string, UploadEntry>(_uploads); }
    }

    public void Add(string id, string fileName, long totalBytes)
    {
        // Reusing an id overwrites the entry, resetting it to Pending with zero bytes.
        lock (_lock) _uploads[id] = new UploadEntry(fileName, totalBytes, 0, UploadStatus.Pending);
        NotifyThrottled();
    }

    public void UpdateProgress(string id, long bytesTransferred)
    {
        lock (_lock)
        {
            if (!_uploads.TryGetValue(id, out var entry)) return;
            _uploads[id] = entry with { BytesTransferred = bytesTransferred, Status = UploadStatus.Uploading };
        }

        NotifyThrottled();
    }

    public void Complete(string id)
    {
        lock (_lock)
        {
            if (!_uploads.TryGetValue(id, out var entry)) return;
            // Sets transferred bytes to the total, so ProgressPercent reads 100.
            _uploads[id] = entry with { BytesTransferred = entry.TotalBytes, Status = UploadStatus.Complete };
        }

        Notify();
    }

    public void Fail(string id)
    {
        lock (_lock)
        {
            if (!_uploads.TryGetValue(id, out var entry)) return;
            _uploads[id] = entry with { Status = UploadStatus.Failed };
        }

        Notify();
    }

    public void Remove(string id)
    {
        lock (_lock) _uploads.Remove(id);
        // Notifies even when the id was not present.
        Notify();
    }

    public void Clear()
    {
        lock (_lock) _uploads.Clear();
        Notify();
    }

    /// <summary>Throttle rapid chunk updates so we don't flood the UI thread.</summary>
    private void NotifyThrottled()
    {
        var now = DateTime.UtcNow;
        // A call within 50ms of the last notification is dropped, so the final chunk may stay
        // unseen until Complete or Fail notifies.
        if (now - _lastNotify < ThrottleInterval) return;
        _lastNotify = now;
        OnChange?.Invoke();
    }

    private void Notify()
    {
        _lastNotify = DateTime.UtcNow;
        OnChange?.Invoke();
    }
}

/// <summary>
/// ProgressPercent example: 300 of 1200 bytes gives 25, a zero total gives 0, and a transfer past
/// the total is capped at 100.
/// </summary>
public sealed record UploadEntry(
    string FileName,
    long TotalBytes,
    long BytesTransferred,
    UploadStatus Status)
{
    /// <summary>0–100 percent.</summary>
    public double ProgressPercent => TotalBytes > 0
        ? Math.Min(100.0, (BytesTransferred * 100.0) / TotalBytes)
        : 0;
}
