namespace FenneRia.Services.Services.Lifecycle;

/// <summary>
/// Schedules a process restart after a delay.
/// </summary>
public interface IAppRestartService
{
    /// <summary>
    /// Schedules the app to be launched again after <paramref name="delay"/>.
    /// </summary>
    void ScheduleRestart(TimeSpan delay);
}
