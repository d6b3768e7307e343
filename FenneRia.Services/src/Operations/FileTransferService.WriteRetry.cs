using Microsoft.Extensions.Logging;
using FenneRia.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Per-file write bounded retry for <see cref="FileTransferService"/>.
/// <see cref="WriteWithRetryAsync"/> wraps a local write in an exponential-backoff loop.
/// Transient local I/O faults (IOException) are retried up to the configured number of
/// retries; OperationCanceledException propagates; nothing else is retryable.
/// </summary>
public partial class FileTransferService
{
    /// <summary>
    /// Runs <paramref name="attempt"/>, retrying transient local I/O faults (IOException) up to
    /// <paramref name="maxRetries"/> times with a delay of baseDelaySeconds^(retries+1) capped at
    /// 60s. When <paramref name="logger"/> is supplied a warning is logged before each retry.
    /// </summary>
    internal static async Task WriteWithRetryAsync(
        string itemName,
        Func<Task> attempt,
        int maxRetries,
        double baseDelaySeconds,
        ILogger? logger,
        CancellationToken ct)
    {
        // A new policy is built per call, so there is no retry state shared across files.
        // Out-of-range arguments are clamped by the policy: negative retries become 0 and a base
        // delay below 1 becomes 1.
        var policy = new FileTransferRetryPolicy(maxRetries, baseDelaySeconds, logger);
        await policy.RunAsync(itemName, attempt, ct);
    }

}
