namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Result of dispatching a scan for one library.
/// </summary>
public enum ScanDispatchOutcome
{
    /// <summary>
    /// Scanned means the library went through the full execution core.
    /// </summary>
    Scanned,
    /// <summary>
    /// Skipped means no scan was run, which is not a failure.
    /// </summary>
    Skipped,
    Failed,
    /// <summary>A scan of the library was already running; no second one was started.</summary>
    AlreadyRunning,
    // Names the UI uses for the same outcomes.
    AlreadyInProgress = AlreadyRunning,
    UpToDate = Skipped,
    AlreadyComplete = Skipped
}
