using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Sync;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Starts enabled sync definitions that are due.
///
/// Jobs still come from the service job queue via <see cref="SyncService"/> — this only decides
/// *when* a definition's turn comes up. Overlap and restart recovery are the queue's own, which
/// keeps "Sync now", scheduled runs and rehydration on one rule instead of three.
/// </summary>
public sealed class SyncScheduler : IHostedService, IAsyncDisposable
{
    // Dispatch cadence. Interval minutes on a definition are the effective floor, so polling once a
    // minute is what a 1-minute interval means in practice.
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    // Give first-run setup a moment before anything syncs.
    private static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(2);

    private readonly ISyncService _sync;
    private readonly ILogger<SyncScheduler> _logger;

    private Task? _loop;
    private readonly CancellationTokenSource _shutdown = new();

    public SyncScheduler(ISyncService sync, ILogger<SyncScheduler> logger)
    {
        _sync = sync;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The loop runs on its own token rather than the start token, so only StopAsync or
        // DisposeAsync ends it.
        _loop = Task.Run(() => RunAsync(_shutdown.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _shutdown.Cancel();
        if (_loop == null) return;

        // Waiting is bounded by the host's stop token; when that runs out the loop is logged as
        // slow and left behind rather than blocking shutdown.
        try { await _loop.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            _logger.LogWarning("Sync scheduler did not stop within the shutdown budget");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation during the startup delay lands in the catch below, so stopping early
            // never starts a sync.
            await Task.Delay(StartupDelay, ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(TickInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // Only an exception thrown outside the per-definition catch ends the loop for
                // good, after which no scheduled sync runs until restart.
                TickOnce();
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sync scheduler stopped unexpectedly");
        }
    }

    private void TickOnce()
    {
        foreach (var definition in _sync.GetDefinitions(enabledOnly: true))
        {
            if (!IsDue(definition)) continue;
            try
            {
                // A failure for one definition is logged and the rest of the tick carries on.
                _sync.StartSync(definition.SyncId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not start sync {SyncId}", definition.SyncId);
            }
        }
    }

    /// <summary>
    /// A definition is due when its interval has elapsed since its last sync. Interval 0 or less is
    /// manual-only, so it is never auto-started. A definition that has never synced is due at once.
    /// </summary>
    internal static bool IsDue(SyncDefinitionRecord definition, DateTimeOffset? now = null)
    {
        if (definition.IntervalMinutes <= 0) return false;
        if (definition.LastSyncUtc is not { } last) return true;
        // Example: an interval of 30 with a last sync at 10:00 is due from 10:30, picked up by the
        // first tick at or after that time.
        return (now ?? DateTimeOffset.UtcNow) - last >= TimeSpan.FromMinutes(definition.IntervalMinutes);
    }

    public async ValueTask DisposeAsync()
    {
        _shutdown.Cancel();
        if (_loop != null)
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _shutdown.Dispose();
    }
}
