namespace FenneRia.Hosting;

/// <summary>
/// How long each stage of a window-close shutdown may take. The process deadline covers both
/// stages with room to spare, so the watchdog only ends a shutdown that has really hung.
/// </summary>
public static class FileManagerShutdownBudget
{
    /// <summary>Draining the app's own work: background tasks, jobs and the workspace session.</summary>
    public static readonly TimeSpan CoordinationDeadline = TimeSpan.FromSeconds(15);

    /// <summary>Stopping the hosted services, all of them together.</summary>
    public static readonly TimeSpan HostedServiceStopDeadline = TimeSpan.FromSeconds(10);

    /// <summary>After this the watchdog ends the process, whatever is still running.</summary>
    public static readonly TimeSpan ProcessDeadline = CoordinationDeadline + HostedServiceStopDeadline + TimeSpan.FromSeconds(5);
}
