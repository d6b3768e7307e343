namespace FenneRia.Diagnostics;

// Holds the consent switch. Both the metrics and logging pipelines consult it through a
// consent-gated exporter, so the switch covers everything the connection emits.
//
// The value is read from a bound source. Until a source is bound, consent counts as
// granted.
//
// Thread-safe.

public sealed class TelemetryConsent
{
    private readonly object _gate = new();

    // Cached for a short window so the per-batch hot path doesn't hit the settings
    // store on every log line; a revoke still takes effect within the window.
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(2);

    /// <summary>
    /// This stays null until BindSource is called, and IsGranted returns true while it is unset.
    /// </summary>
    private Func<bool> _source;
    private bool _cached;
    private bool _hasCached;
    private long _cachedAtTicks;

    // Wire the runtime setting source. Rebinding invalidates the cache.
    public void BindSource(Func<bool> source)
    {
        ArgumentNullException.ThrowIfNull(source);
        lock (_gate)
        {
            _source = source;
            _hasCached = false;
        }
    }

    public bool IsGranted
    {
        get
        {
            // The source is called outside the lock, so a slow settings read does not block other
            // callers. When the cache expires, two callers may both call it, and the last write
            // wins.
            Func<bool> source;
            lock (_gate)
            {
                if (_source is null)
                    return true;
                // For example, a value read at t=0 is returned until t=2s, and the first call
                // after that reads the source again.
                if (_hasCached &&
                    DateTime.UtcNow.Ticks - _cachedAtTicks < CacheFor.Ticks)
                    return _cached;
                source = _source;
            }

            bool granted;
            try
            {
                // A throwing source is cached as false for the same window.
                granted = source();
            }
            catch
            {
                // An unreadable setting store counts as no consent.
                granted = false;
            }

            lock (_gate)
            {
                _cached = granted;
                _cachedAtTicks = DateTime.UtcNow.Ticks;
                _hasCached = true;
            }
            return granted;
        }
    }
}
