using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
namespace FenneRia.Services.Services.Orchestration;
    /// <summary>
    /// Runs a background task and automatically restarts it after unexpected exceptions.
    /// Also records crash reports so unhandled backend failures are captured.
    /// Tasks run until the application shuts down -- intended for tasks that loop forever.
    /// </summary>
    public class BackgroundTaskMonitor
    {
        /// <summary>
        /// A fixed 60-second wait after each crash, so a task that fails at once restarts at most
        /// about once a minute.
        /// </summary>
        internal static readonly TimeSpan RestartDelay = TimeSpan.FromSeconds(60);
        private readonly FenneRia.Services.Services.Observability.CrashReportService _crashReportService;
        private readonly ILogger<BackgroundTaskMonitor> _logger;
        private readonly TimeProvider _timeProvider;
        /// <summary>
        /// Maps a task name to the Unix seconds of its last heartbeat. It is concurrent so readers
        /// can query while monitored loops write.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _heartbeats = new();
        public BackgroundTaskMonitor(
            FenneRia.Services.Services.Observability.CrashReportService crashReportService,
            ILogger<BackgroundTaskMonitor> logger,
            TimeProvider? timeProvider = null)
        {
            _crashReportService = crashReportService;
            _logger = logger;
            _timeProvider = timeProvider ?? TimeProvider.System;
        }
        /// <summary>
        /// Returns the Unix timestamp of the most recent heartbeat for a monitored background task,
        /// or null if no heartbeat has been recorded yet for that task name.
        /// </summary>
        public long? GetLastHeartbeatEpoch(string taskName)
        {
            return _heartbeats.TryGetValue(taskName, out long timestamp) ? timestamp : null;
        }
        /// <summary>
        /// Runs <paramref name="taskFactory"/> and automatically restarts it if it throws.
        /// If the task completes normally the monitor exits.
        /// </summary>
        public async Task RunMonitoredAsync(
            string taskName,
            Func<CancellationToken, Task> taskFactory,
            CancellationToken ct)
        {
            // Each pass records a heartbeat before starting, so the heartbeat marks the last start
            // or restart, not ongoing liveness.
            while (!ct.IsCancellationRequested)
            {
                RecordHeartbeat(taskName);
                try
                {
                    _logger.LogInformation("Starting monitored background task '{TaskName}'", taskName);
                    await taskFactory(ct);
                    _logger.LogInformation("Monitored background task '{TaskName}' completed", taskName);
                    // Normal completion ends monitoring; only exceptions lead to a restart.
                    break;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    _logger.LogInformation("Monitored background task '{TaskName}' cancelled", taskName);
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "Monitored background task '{TaskName}' failed — restarting in {RestartDelaySeconds}s",
                        taskName, RestartDelay.TotalSeconds);
                    // A failure to record the crash report is logged and swallowed so it cannot
                    // stop the restart loop.
                    try
                    {
                        _crashReportService.RecordBackendCrash(ex, "BackgroundTask:" + taskName);
                    }
                    catch (Exception reportEx)
                    {
                        _logger.LogWarning(reportEx, "Failed to record crash report for background task '{TaskName}'", taskName);
                    }
                    try
                    {
                        // Delay goes through the injected TimeProvider so tests can advance time
                        // instead of waiting.
                        await Task.Delay(RestartDelay, _timeProvider, ct);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("Restart delay for '{TaskName}' cancelled — shutting down", taskName);
                        break;
                    }
                }
            }
        }
        private void RecordHeartbeat(string taskName)
        {
            // Stored at whole-second resolution.
            long now = _timeProvider.GetUtcNow().ToUnixTimeSeconds();
            _heartbeats[taskName] = now;
        }
    }
