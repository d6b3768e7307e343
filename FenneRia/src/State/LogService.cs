/*
 * Keeps recent log lines in a capped, locked list and notifies subscribers after each add or
 * clear, outside the lock.
 */
namespace FenneRia.State;

public sealed record LogEntry(LogLevel Level, DateTimeOffset Timestamp, string Message);

/// <summary>
/// The in-memory ring buffer behind the log drawer, capped at 1,000 entries rather than growing forever.
/// </summary>
public sealed class LogService
{
    private const int MaxEntries = 1000;
    private readonly LinkedList<LogEntry> _entries = new();
    private readonly object _gate = new();

    public IReadOnlyList<LogEntry> Entries
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate while other threads add.
                return _entries.ToList();
            }
        }
    }

    public event Action? OnChange;

    public void Add(LogLevel level, string message)
    {
        lock (_gate)
        {
            _entries.AddLast(new LogEntry(level, DateTimeOffset.Now, message));
            // Evicts oldest entries from the front; with 1,000 stored, adding a 1,001st drops the
            // first.
            while (_entries.Count > MaxEntries)
            {
                _entries.RemoveFirst();
            }
        }

        Notify();
    }

    public void Clear()
    {
        lock (_gate)
        {
            if (_entries.Count == 0)
            {
                // Returns early, so clearing an empty log fires no OnChange.
                return;
            }
            _entries.Clear();
        }

        Notify();
    }

    private void Notify()
    {
        OnChange?.Invoke();
    }
}
