using FenneRia.Connect.Common;

namespace FenneRia.Connect.Mcp.Mapping;

/// <summary>
/// Governance for the MCP host's own loop, enforced before any capability is
/// called: a rate bound so a client in a loop cannot stall the host with work it will never use, and a
/// concurrency bound so a host that disconnects without cancelling cannot leak in-flight calls.
/// </summary>
/// <remarks>
/// Deliberately per-endpoint rather than per-client: the ceiling must hold even if the host
/// misbehaves. Shared by the endpoint's connections, so the window is lock-guarded.
/// </remarks>
internal sealed class CallGovernor : IDisposable
{
    private const int MaxCallsPerMinute = 60;
    private const int MaxConcurrentCalls = 8;

    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _concurrency = new(MaxConcurrentCalls);
    private readonly Queue<DateTimeOffset> _recentCalls = new();
    private readonly object _gate = new();

    internal CallGovernor(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// Admits one call when both bounds have room, returning the lease that must be disposed
    /// when the call ends. On refusal returns a retryable capability error describing which
    /// bound was hit.
    /// </summary>
    internal bool TryEnter(out IDisposable lease, out CapabilityError? refusal)
    {
        // The null lease is assigned first so a refused caller can dispose the out value safely.
        lease = NullLease.Instance;
        lock (_gate)
        {
            var now = _time.GetUtcNow();
            // Entries exactly one window old are dropped, so a call at t=0 stops counting at
            // t=60s.
            while (_recentCalls.Count > 0 && now - _recentCalls.Peek() >= Window)
            {
                _recentCalls.Dequeue();
            }

            // The rate check comes before the semaphore, so a rate refusal never takes a
            // concurrency slot.
            if (_recentCalls.Count >= MaxCallsPerMinute)
            {
                refusal = new CapabilityError(
                    CapabilityErrorCode.Throttled,
                    $"Too many requests: at most {MaxCallsPerMinute} calls per minute.",
                    retryable: true,
                    remediationHint: "Wait before retrying, and prefer one broader call to many narrow ones.");
                return false;
            }

            // Wait(0) never blocks, so an over-limit call is refused at once instead of queuing.
            if (!_concurrency.Wait(0))
            {
                refusal = new CapabilityError(
                    CapabilityErrorCode.Throttled,
                    $"Too many requests in flight: at most {MaxConcurrentCalls} at once.",
                    retryable: true);
                return false;
            }

            // Only admitted calls are recorded, so refused attempts do not extend the rate window.
            _recentCalls.Enqueue(now);
        }

        refusal = null;
        lease = new Lease(_concurrency);
        return true;
    }

    public void Dispose() => _concurrency.Dispose();

    private sealed class Lease(SemaphoreSlim held) : IDisposable
    {
        public void Dispose()
        {
            // Exchange makes Dispose idempotent; a second Dispose cannot release the semaphore
            // twice and inflate its count.
            var once = Interlocked.Exchange(ref held, null!);
            if (once is null)
            {
                return;
            }

            try
            {
                once.Release();
            }
            catch (ObjectDisposedException)
            {
                // Endpoint already shut down; nothing is left to release.
            }
        }
    }

    private sealed class NullLease : IDisposable
    {
        internal static readonly NullLease Instance = new();

        public void Dispose() { }
    }
}
