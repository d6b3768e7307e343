namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Phase of the native application update flow.
/// </summary>
public enum UpdatePhase
{
    /// <summary>
    /// Idle is the resting phase before any check has run.
    /// </summary>
    Idle,
    /// <summary>
    /// NotApplicable covers runs where updates cannot apply, such as a non-installed build.
    /// </summary>
    NotApplicable,
    Checking,
    UpdateAvailable,
    Downloading,
    DownloadedPendingRestart,
    Applying,
    Failed,
    /// <summary>
    /// An update is ready, but the restart waits until no job is running.
    /// </summary>
    BlockedByApp,
    /// <summary>A downloaded update waits to be applied (the footer's name for it).</summary>
    Ready = DownloadedPendingRestart
}
