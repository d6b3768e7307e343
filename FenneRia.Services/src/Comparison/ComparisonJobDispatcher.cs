/*
 * Deduplicates comparison requests by a hash of their serialized form. The first caller for a key
 * creates a pending entry and starts preparation in the background, and later callers with the
 * same key join it. Once preparation succeeds, the job is queued and the entry moves from the
 * pending map to the active map. Each caller's progress sink is added to a shared hub, and all
 * access to both maps happens under the single-slot _admission semaphore. A pending preparation is
 * cancelled once every waiting caller has left, and an active entry is dropped when its job's
 * Completion settles.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Shares one queued comparison job between identical comparison requests within this process.
/// </summary>
public sealed class ComparisonJobDispatcher : IComparisonJobDispatcher
{
    private readonly IJobService _jobs;
    private readonly IHierarchyComparisonService _comparison;
    /// <summary>
    /// Guards both dictionaries. It is held only for short map updates and never across preparation
    /// or queuing.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(1, 1);
    /// <summary>
    /// Keyed by request hash. A job here is handed out again only while its Completion has not
    /// finished.
    /// </summary>
    private readonly Dictionary<string, ActiveComparison> _active = new(StringComparer.Ordinal);
    /// <summary>
    /// Requests still being prepared, keyed the same way. An entry stays here until its job is
    /// queued or its preparation ends in an error or cancellation.
    /// </summary>
    private readonly Dictionary<string, PendingComparison> _pending = new(StringComparer.Ordinal);

    public ComparisonJobDispatcher(IJobService jobs, IHierarchyComparisonService comparison)
    {
        _jobs = jobs;
        _comparison = comparison;
    }

    public async Task<ComparisonJobHandle> QueueAsync(
        ComparisonRequest request,
        IProgress<ComparisonProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The collections are copied into new arrays, so the key and the background work use a
        // snapshot that later changes to the caller's collections cannot alter.
        var normalized = request with
        {
            Profile = request.Profile with
            {
                MetadataFields = request.Profile.MetadataFields?.ToArray()
            },
            PathMappings = request.PathMappings?.ToArray(),
            Exclusions = request.Exclusions?.ToArray()
        };
        var key = RequestKey(normalized);
        var startNew = false;
        PendingComparison pending;
        await _admission.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A finished active job is not reused. Its entry is removed, and this request goes on
            // to the pending path.
            if (_active.TryGetValue(key, out var existingComparison))
            {
                if (!existingComparison.Handle.Completion.IsCompleted)
                {
                    existingComparison.Progress.Subscribe(progress);
                    return existingComparison.Handle;
                }

                _active.Remove(key);
            }

            // A pending entry whose lifetime was cancelled, because all its earlier callers left,
            // is replaced instead of joined.
            if (!_pending.TryGetValue(key, out pending) ||
                pending.Lifetime.IsCancellationRequested)
            {
                _pending.Remove(key);
                var hub = new ComparisonProgressHub();
                hub.Subscribe(progress);
                pending = new PendingComparison(hub);
                _pending[key] = pending;
                startNew = true;
            }
            else
            {
                pending.Progress.Subscribe(progress);
            }

            // The count is raised while the semaphore is still held, so the last caller leaving
            // cannot cancel the preparation in the gap between joining and waiting.
            pending.AddSubscriber();
        }
        finally
        {
            _admission.Release();
        }

        if (startNew)
        {
            // Not awaited. Its outcome reaches every joined caller through pending.Completion, and
            // it catches its own errors.
            _ = Task.Run(() => PrepareAndQueueAsync(key, normalized, pending));
        }

        try
        {
            // Cancelling this token ends only this caller's wait. Example: two callers join and
            // one cancels, so the count goes from 2 to 1 and preparation continues. When the
            // second caller leaves too, the count reaches 0 and Lifetime is cancelled.
            return await pending.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Also runs on success. Once Completion is set, the decrement no longer cancels
            // anything.
            pending.ReleaseSubscriber();
        }
    }

    private async Task PrepareAndQueueAsync(
        string key,
        ComparisonRequest request,
        PendingComparison pending)
    {
        try
        {
            var prepared = await _comparison.PrepareAsync(
                request,
                pending.Progress,
                pending.Lifetime.Token).ConfigureAwait(false);
            // Checked again in case PrepareAsync returned without observing a cancellation that
            // had arrived.
            pending.Lifetime.Token.ThrowIfCancellationRequested();
            var job = new ComparisonJob(
                request,
                prepared,
                _comparison,
                pending.Progress);
            var queued = await _jobs.QueueJobsAsync([job]).ConfigureAwait(false);
            // One job was passed in, so exactly one id is expected back. Any other count throws
            // and goes through the failure path below.
            var jobId = queued.Single();
            var handle = new ComparisonJobHandle(
                jobId,
                job.Completion,
                () => _jobs.CancelJobAsync(jobId));
            var active = new ActiveComparison(handle, pending.Progress);

            // No token is used here, so the pending-to-active move cannot be skipped by a
            // cancellation.
            await _admission.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // The pending entry is removed only if it is still this one, because QueueAsync
                // may have replaced a cancelled entry under the same key.
                if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, pending))
                {
                    _pending.Remove(key);
                }

                _active[key] = active;
            }
            finally
            {
                _admission.Release();
            }

            // Set after the active entry is stored, so a caller arriving from this point on finds
            // the active handle.
            pending.Completion.TrySetResult(handle);
            // When the job settles in any way, its active entry is removed. The static lambda
            // receives its values through the state tuple instead of capturing them, and
            // RemoveActiveAsync is not awaited.
            _ = job.Completion.ContinueWith(
                static (_, state) =>
                {
                    var (dispatcher, requestKey, activeComparison) =
                        ((ComparisonJobDispatcher, string, ActiveComparison))state!;
                    _ = dispatcher.RemoveActiveAsync(requestKey, activeComparison);
                },
                (this, key, active),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        catch (Exception exception)
        {
            await _admission.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, pending))
                {
                    _pending.Remove(key);
                }
            }
            finally
            {
                _admission.Release();
            }

            // Lifetime cancellation, which happens when every caller has left, reaches callers as
            // a cancelled Completion. Any other error reaches them as a faulted one.
            if (exception is OperationCanceledException cancelled)
            {
                pending.Completion.TrySetCanceled(cancelled.CancellationToken);
            }
            else
            {
                pending.Completion.TrySetException(exception);
            }
        }
        finally
        {
            // Runs on every path. The flag set in DisposeLifetime keeps a later ReleaseSubscriber
            // from cancelling a disposed source.
            pending.DisposeLifetime();
        }
    }

    private async Task RemoveActiveAsync(string key, ActiveComparison entry)
    {
        await _admission.WaitAsync().ConfigureAwait(false);
        try
        {
            // Removes only this exact entry, so a newer run stored under the same key is kept.
            if (_active.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
            {
                _active.Remove(key);
            }
        }
        finally
        {
            _admission.Release();
        }
    }

    private sealed record ActiveComparison(
        ComparisonJobHandle Handle,
        ComparisonProgressHub Progress);

    /// <summary>
    /// Per-request state during preparation: a cancellation source cancelled when the last waiting
    /// caller leaves, the handle completion all callers await, and the shared progress hub.
    /// </summary>
    private sealed class PendingComparison
    {
        private readonly object _lifetimeGate = new();
        private int _subscriberCount;
        private bool _lifetimeDisposed;

        public PendingComparison(ComparisonProgressHub progress)
        {
            Progress = progress;
        }

        public CancellationTokenSource Lifetime { get; } = new();

        public TaskCompletionSource<ComparisonJobHandle> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public ComparisonProgressHub Progress { get; }

        public void AddSubscriber()
        {
            lock (_lifetimeGate)
            {
                _subscriberCount++;
            }
        }

        public void ReleaseSubscriber()
        {
            lock (_lifetimeGate)
            {
                _subscriberCount--;
                // Cancels only while no handle has been produced and the source has not been
                // disposed. These checks and the dispose share one lock.
                if (_subscriberCount == 0 && !Completion.Task.IsCompleted && !_lifetimeDisposed)
                {
                    Lifetime.Cancel();
                }
            }
        }

        public void DisposeLifetime()
        {
            lock (_lifetimeGate)
            {
                if (_lifetimeDisposed)
                {
                    return;
                }

                _lifetimeDisposed = true;
                Lifetime.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends each progress update to every subscribed sink. The concurrent dictionary lets Report
    /// enumerate while new callers subscribe, and ids from Interlocked.Increment keep each key
    /// distinct.
    /// </summary>
    private sealed class ComparisonProgressHub : IProgress<ComparisonProgress>
    {
        private readonly ConcurrentDictionary<int, IProgress<ComparisonProgress>> _subscribers = new();
        private int _nextSubscriberId;

        public void Subscribe(IProgress<ComparisonProgress>? progress)
        {
            if (progress is null)
            {
                return;
            }

            _subscribers.TryAdd(Interlocked.Increment(ref _nextSubscriberId), progress);
        }

        public void Report(ComparisonProgress value)
        {
            foreach (var subscriber in _subscribers.Values)
            {
                subscriber.Report(value);
            }
        }
    }

    /// <summary>
    /// Hex SHA-256 of the default JSON serialization, so requests whose serialized forms match
    /// share one key.
    /// </summary>
    private static string RequestKey(ComparisonRequest request)
    {
        var json = JsonSerializer.Serialize(request);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }
}
