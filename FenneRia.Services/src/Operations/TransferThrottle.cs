using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Process-wide throttle + retry + concurrency gate for transfer Graph calls.
/// One global semaphore bounds total in-flight transfers; throttled
/// calls (429 / 503) back off honoring Retry-After, bounded by MaxTransientRetries.
///
/// Options are read lazily on first use so the settings held by
/// <see cref="IPerformanceOptionsProvider"/> govern both concurrency
/// and retry settings.
/// </summary>
public sealed class TransferThrottle : ITransferThrottle
{
    private readonly IPerformanceOptionsProvider _perf;
    private readonly ILogger<TransferThrottle> _logger;
    private readonly object _initLock = new();
    private SemaphoreSlim? _gate;
    private int _maxConcurrency;
    private int _maxRetries;
    private int _retryBaseDelay;

    public TransferThrottle(IPerformanceOptionsProvider perf, ILogger<TransferThrottle> logger)
    {
        _perf = perf;
        _logger = logger;
    }

    public int MaxConcurrency {
        get {
            EnsureInitialized();
            return _maxConcurrency;
        }
    }

    /// <summary>
    /// LAZY init: the provider is hydrated with persisted settings AFTER DI
    /// construction, so construction-time snapshot would silently win over
    /// operator settings. We read the provider on first use instead.
    /// </summary>
    private SemaphoreSlim EnsureInitialized() {
        // Unlocked fast path; _gate is assigned last, after the limits it guards, so a non-null
        // gate means settings are already read.
        if (_gate != null) return _gate;
        lock (_initLock) {
            if (_gate != null) return _gate;
            var conc = 4;
            var retries = 3;
            var baseDelay = 2;
            try {
                var o = _perf.Current;
                // Floors keep the gate at one slot or more, allow zero retries, and keep the
                // backoff base at one second or more.
                conc      = Math.Max(1,  o.TransferConcurrency);
                retries   = Math.Max(0,  o.MaxTransientRetries);
                baseDelay = Math.Max(1,  o.RetryBaseDelaySeconds);
            } catch (Exception ex) {
                _logger.LogWarning(ex,
                    "TransferThrottle: perf options unavailable — using defaults");
            }
            _maxConcurrency = conc;
            _maxRetries     = retries;
            _retryBaseDelay = baseDelay;
            // Initial and maximum counts are equal, so at most conc transfers hold the gate at
            // once across the process.
            _gate = new SemaphoreSlim(conc, conc);
            return _gate;
        }
    }

    public async Task RunAsync(
        Func<CancellationToken, Task> work, CancellationToken ct)
    {
        var gate = EnsureInitialized();
        // The slot is held through every retry and backoff delay, so a throttled call keeps its
        // place instead of queueing again.
        await gate.WaitAsync(ct);
        try
        {
            for (var attempt = 0; ; )
            {
                try {
                    await work(ct);
                    return;
                }
                catch (OperationCanceledException) { throw; }
                // No heuristic retry on unknown exceptions: a mid-transfer crash with
                // server-side side effects already applied must NEVER be silently re-run.
                // Only throttle signals are retried here.
                catch (Exception ex) when (attempt < _maxRetries
                    && IsThrottle(ex, out var retryAfter))
                {
                    attempt++;
                    // Server Retry-After wins; otherwise the delay is base^attempt capped at 60s,
                    // e.g. base 2 gives 2s, 4s, 8s.
                    var delay = retryAfter ?? TimeSpan.FromSeconds(
                        Math.Min(60, Math.Pow(_retryBaseDelay, attempt)));
                    _logger.LogWarning(
                        "Transfer throttled — backoff {Seconds}s (attempt {Attempt}/{Max})",
                        delay.TotalSeconds, attempt, _maxRetries);
                    await Task.Delay(delay, ct);
                }
            }
        }
        finally { gate.Release(); }
    }

    private static bool IsThrottle(Exception ex, out TimeSpan? retryAfter)
    {
        retryAfter = null;
        switch (ex)
        {
            case ApiException api when api.ResponseStatusCode is 429 or 503:
                // Only whole-second Retry-After values are read, capped at 120s; a date form or
                // non-positive value falls back to exponential backoff.
                if (api.ResponseHeaders.TryGetValue("Retry-After", out var vals)
                    && int.TryParse(vals.FirstOrDefault(), out var secs) && secs > 0)
                    retryAfter = TimeSpan.FromSeconds(Math.Min(120, secs));
                return true;
            // HttpRequestException carries no headers here, so its throttles always use
            // exponential backoff.
            case HttpRequestException http when http.StatusCode is
                HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable:
                return true;
        }
        return false;
    }
}
