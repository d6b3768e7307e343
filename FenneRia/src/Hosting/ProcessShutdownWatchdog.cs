using Microsoft.Extensions.Logging;

namespace FenneRia.Hosting;

/// <summary>
/// Ends the process when a shutdown has not finished by its deadline, so a hung stop can never
/// keep the app alive with its window gone.
/// </summary>
public sealed class ProcessShutdownWatchdog
{
    private readonly TimeProvider _time;
    private readonly ILogger<ProcessShutdownWatchdog> _logger;
    private readonly Action _exit;

    public ProcessShutdownWatchdog(TimeProvider time, ILogger<ProcessShutdownWatchdog> logger, Action exit)
    {
        _time = time;
        _logger = logger;
        _exit = exit;
    }

    /// <summary>
    /// Waits <paramref name="deadline"/>, then calls the exit action unless
    /// <paramref name="completed"/> reports the shutdown done. Cancelling stands the watchdog down.
    /// </summary>
    public async Task RunAsync(TimeSpan deadline, Func<bool> completed, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(deadline, _time, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (completed())
        {
            return;
        }

        _logger.LogCritical("Shutdown did not finish within {Deadline}; ending the process", deadline);
        _exit();
    }
}
