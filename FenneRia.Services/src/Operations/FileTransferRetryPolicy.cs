using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Bounded exponential-backoff retry engine for local file writes.
/// Retries only genuine transient local IO faults — disk-full and missing-path are never
/// retried. Cancellation propagates immediately.
/// </summary>
internal sealed class FileTransferRetryPolicy
{
    private const int MaxBackoffSeconds = 60;

    private readonly int _maxRetries;
    private readonly double _baseDelaySeconds;
    private readonly ILogger? _logger;

    public FileTransferRetryPolicy(int maxRetries, double baseDelaySeconds, ILogger? logger)
    {
        _maxRetries = Math.Max(0, maxRetries);
        // A base of at least 1 keeps the backoff from shrinking. With base 2 the delays are 2s,
        // 4s, 8s and so on, up to 60s. With base 1 every delay is 1s.
        _baseDelaySeconds = Math.Max(1, baseDelaySeconds);
        _logger = logger;
    }

    /// <summary>
    /// A transient local IO fault worth retrying. Disk-full and I/O missing-resource
    /// faults are deliberately excluded — a retry cannot fix either.
    /// </summary>
    internal static bool IsTransientIo(Exception ex, CancellationToken ct)
    {
        if (ex is not IOException) return false;
        // These are IOException subtypes for a missing path, which a retry cannot fix.
        if (ex is DirectoryNotFoundException or FileNotFoundException or PathTooLongException)
            return false;
        // Once cancellation is requested, no further retry starts.
        return !IsDiskFull(ex) && !ct.IsCancellationRequested;
    }

    private static bool IsDiskFull(Exception ex)
    {
        const int ERROR_DISK_FULL = unchecked((int)0x80070070);           // 112
        const int ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);    // 39
        if (ex.HResult is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL) return true;
        // Where HResult does not carry a disk-full code, this falls back to matching the message
        // text.
        return ex.Message.Contains("No space left on device", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs <paramref name="attempt"/>, retrying transient local I/O faults up to
    /// <see cref="_maxRetries"/> times with a delay of min(<see cref="MaxBackoffSeconds"/>,
    /// baseDelaySeconds^(retries+1)). Cancellation propagates immediately.
    /// </summary>
    public async Task RunAsync(string itemName, Func<Task> attempt, CancellationToken ct)
    {
        var attemptNo = 0;
        while (true)
        {
            try
            {
                await attempt().ConfigureAwait(false);
                break;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (attemptNo < _maxRetries && IsTransientIo(ex, ct))
            {
                var delay = TimeSpan.FromSeconds(Math.Min(MaxBackoffSeconds,
                    Math.Pow(_baseDelaySeconds, attemptNo + 1)));
                _logger?.LogWarning(
                    "Transient file IO error for {Name} — retrying in {Seconds}s (attempt {Attempt}/{Max}): {Error}",
                    itemName, (int)delay.TotalSeconds, attemptNo + 1, _maxRetries, ex.Message);
                // Task.Delay observes the token, so a cancel during backoff throws
                // OperationCanceledException out of the loop.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            attemptNo++;
        }
    }
}
