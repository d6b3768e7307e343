using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FenneRia.Hosting;

/// <summary>
/// Starts and stops the app's hosted services, which a Photino window has no generic host to run.
/// Services start one after another in the order given and stop in reverse order, all within one
/// stop deadline.
/// </summary>
public sealed class PhotinoHostedServiceRunner
{
    private readonly IReadOnlyList<IHostedService> _services;
    private readonly PhotinoHostApplicationLifetime? _lifetime;
    private readonly ILogger<PhotinoHostedServiceRunner> _logger;
    private readonly TimeSpan _stopDeadline;
    private readonly List<IHostedService> _started = [];
    private readonly object _gate = new();
    private Task? _shutdown;

    public PhotinoHostedServiceRunner(
        IReadOnlyList<IHostedService> services,
        PhotinoHostApplicationLifetime? lifetime,
        ILogger<PhotinoHostedServiceRunner> logger,
        TimeSpan stopDeadline)
    {
        _services = services;
        _lifetime = lifetime;
        _logger = logger;
        _stopDeadline = stopDeadline;
    }

    /// <summary>
    /// Starts each service in turn. A service that fails to start stops the start, as under the
    /// generic host; the ones already started are still stopped by <see cref="ShutdownAsync"/>.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var service in _services)
        {
            try
            {
                await service.StartAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Hosted service {Service} failed to start", service.GetType().Name);
                throw;
            }

            lock (_gate)
            {
                _started.Add(service);
            }
        }
    }

    /// <summary>
    /// Stops the started services in reverse order. The first call does the work and every later
    /// call waits for that same shutdown, so the close handler and the final cleanup can both ask.
    /// </summary>
    public Task ShutdownAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            return _shutdown ??= StopAllAsync(cancellationToken);
        }
    }

    private async Task StopAllAsync(CancellationToken cancellationToken)
    {
        _lifetime?.SignalStopping();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(_stopDeadline);

        IHostedService[] started;
        lock (_gate)
        {
            started = [.. _started];
        }

        for (var i = started.Length - 1; i >= 0; i--)
        {
            try
            {
                // A service that overruns the shared deadline is abandoned, so the others still
                // get their stop call.
                await started[i].StopAsync(deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                _logger.LogWarning("Hosted service {Service} did not stop within {Deadline}", started[i].GetType().Name, _stopDeadline);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Hosted service {Service} failed to stop", started[i].GetType().Name);
            }
        }

        _lifetime?.SignalStopped();
    }
}
