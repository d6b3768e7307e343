/*
 * Schedules a restart on a background task: after the delay it starts a new process from the
 * current executable path, then exits this one with code 0.
 */
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Lifecycle;

public sealed class AppRestartService : IAppRestartService
{
    private readonly ILogger<AppRestartService> _logger;

    public AppRestartService(ILogger<AppRestartService> logger)
    {
        _logger = logger;
    }

    public void ScheduleRestart(TimeSpan delay)
    {
        _logger.LogInformation("Application restart scheduled in {Delay}ms", delay.TotalMilliseconds);

        Task.Run(async () =>
        {
            await Task.Delay(delay);

            var exePath = Environment.ProcessPath;
            // If the process path is unknown, no new process starts, but the exit below still
            // runs.
            if (!string.IsNullOrEmpty(exePath))
            {
                System.Diagnostics.Process.Start(exePath);
            }

            Environment.Exit(0);
        });
    }
}
