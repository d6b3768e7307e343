namespace FenneRia.Services.Services.Lifecycle;

/// <summary>
/// Desktop application lifecycle: load, heartbeat and shutdown signals.
/// </summary>
public interface IApplicationLifecycle
{
    /// <summary>
    /// Completes once the desktop has loaded.
    /// </summary>
    Task Loaded { get; }

    /// <summary>
    /// Completes once shutdown begins.
    /// </summary>
    Task Stopping { get; }

    /// <summary>
    /// Raised on each heartbeat tick.
    /// </summary>
    event Func<CancellationToken, Task>? Heartbeat;

    /// <summary>
    /// Current shutdown state.
    /// </summary>
    ApplicationShutdownState ShutdownState { get; }

    /// <summary>
    /// Raised when <see cref="ShutdownState"/> changes.
    /// </summary>
    event Action<ApplicationShutdownState>? ShutdownStateChanged;

    /// <summary>
    /// Raised when a force-quit is requested.
    /// </summary>
    event Action? ForceQuitRequested;

    /// <summary>
    /// Signals that shutdown has been requested.
    /// </summary>
    void SignalShutdownRequested();

    /// <summary>
    /// Requests a force-quit.
    /// </summary>
    void RequestForceQuit();

    /// <summary>
    /// Signals that a force-quit is now available.
    /// </summary>
    void SignalForceQuitAvailable();

    /// <summary>
    /// Signals that the application is stopping.
    /// </summary>
    void SignalStopping();
}
