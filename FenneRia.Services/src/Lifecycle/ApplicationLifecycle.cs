using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FenneRia.Services.Services.Lifecycle;

/// <summary>
/// The desktop app's lifecycle signals, beside the Photino host lifetime: Loaded once the hosted
/// services have started, a heartbeat on a fixed interval while running, the shutdown states the
/// window-close path moves through (requested, then force-quit available when it runs long), a
/// force-quit request, and Stopping once the app stops or the process exits.
/// </summary>
public sealed class ApplicationLifecycle : IApplicationLifecycle, IHostedService, IDisposable
{
    private readonly ApplicationLifecycleOptions _options;
    private readonly ILogger<ApplicationLifecycle> _logger;
    private readonly TaskCompletionSource _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _stopping = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _heartbeatCts = new();
    private readonly object _stateGate = new();
    private Task? _heartbeatLoop;
    private ApplicationShutdownState _shutdownState = ApplicationShutdownState.Running;

    public ApplicationLifecycle(IOptions<ApplicationLifecycleOptions> options, ILogger<ApplicationLifecycle> logger)
    {
        _options = options.Value;
        _logger = logger;
        // The runtime's own exit (no window close) still reaches Stopping subscribers.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
    }

    public Task Loaded => _loaded.Task;
    public Task Stopping => _stopping.Task;
    public event Func<CancellationToken, Task>? Heartbeat;
    public event Action<ApplicationShutdownState>? ShutdownStateChanged;
    public event Action? ForceQuitRequested;

    public ApplicationShutdownState ShutdownState
    {
        get { lock (_stateGate) return _shutdownState; }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _heartbeatLoop = Task.Run(() => HeartbeatLoopAsync(_heartbeatCts.Token));
        _loaded.TrySetResult();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        SignalStopping();
        if (_heartbeatLoop is not null)
        {
            try { await _heartbeatLoop.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }

    public void SignalShutdownRequested() => MoveTo(ApplicationShutdownState.ShutdownRequested);

    public void SignalForceQuitAvailable() => MoveTo(ApplicationShutdownState.ForceQuitAvailable);

    public void RequestForceQuit() => ForceQuitRequested?.Invoke();

    public void SignalStopping()
    {
        _heartbeatCts.Cancel();
        _stopping.TrySetResult();
    }

    /// <summary>The states only move forward; a repeated or earlier state raises nothing.</summary>
    private void MoveTo(ApplicationShutdownState state)
    {
        lock (_stateGate)
        {
            if (state <= _shutdownState) return;
            _shutdownState = state;
        }
        ShutdownStateChanged?.Invoke(state);
    }

    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(_options.HeartbeatInterval);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (Heartbeat is not { } heartbeat) continue;
                // One failing subscriber is logged and the others still get the tick.
                foreach (var handler in heartbeat.GetInvocationList().Cast<Func<CancellationToken, Task>>())
                {
                    try { await handler(ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Heartbeat subscriber failed"); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void OnProcessExit(object? sender, EventArgs e) => SignalStopping();

    public void Dispose()
    {
        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
        _heartbeatCts.Dispose();
    }
}
