namespace FenneRia.Services.Services.Lifecycle;

public enum ApplicationShutdownState
{
    /// <summary>
    /// The states move forward from Running, to ShutdownRequested, to ForceQuitAvailable.
    /// </summary>
    Running,
    ShutdownRequested,
    ForceQuitAvailable
}
