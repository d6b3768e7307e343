using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services;

/// <summary>
/// Wraps fire-and-forget background work with structured exception logging.
/// Prevents <c>async void</c> event handlers
/// from swallowing exceptions silently.
/// </summary>
public static class SafeBackgroundTask
{
    /// <summary>
    /// Runs <paramref name="work"/> through the job runner, providing consistent
    /// logging (cancelled / failed) under the given
    /// <paramref name="jobId"/>. A failure marks the job as failed.
    /// </summary>
    public static void RunWithJob(
        Func<Task> work,
        ILogger logger,
        string operationName,
        IJobService jobService,
        string jobId)
    {
        // The wrapper is handed to the job runner, and every exception from work is caught inside
        // it, so nothing is left unobserved.
        jobService.EnqueueWork(jobId, async () =>
        {
            try
            {
                await work();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged only; the job is not marked failed.
                logger.LogInformation("Background task '{Operation}' (job {JobId}) was cancelled", operationName, jobId);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Background task '{Operation}' (job {JobId}) failed", operationName, jobId);
                // Marking the job failed can itself throw; that is caught so the original failure
                // remains the one reported.
                try { jobService.FailJob(jobId, ex.Message, JobFailureReason.Exception); }
                catch (Exception innerEx) { logger.LogError(innerEx, "Failed to mark job {JobId} as failed", jobId); }
            }
        });
    }
}
