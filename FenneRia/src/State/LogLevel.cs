namespace FenneRia.State;

/// <summary>
/// Severity of a log line captured into <see cref="WorkspaceLog"/>.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// Ordered by rising severity, so numeric comparisons act as thresholds.
    /// </summary>
    Debug,
    Info,
    Warning,
    Error
}
