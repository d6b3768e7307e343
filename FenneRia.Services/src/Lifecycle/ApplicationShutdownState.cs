namespace FenneRia.Services.Services.Lifecycle;

public enum ApplicationShutdownState
{
    /// <summary>
    /// The states move forward from Running, to ShutdownRequested, to ForceQuitAvailable.
    /// </summary>
    Running,
    ShutdownRequested,
    ForceQuitAvailable,
    /// <summary>The name the shutdown overlay uses once shutdown is slow enough to offer force-quit.</summary>
    Slow = ForceQuitAvailable
}
