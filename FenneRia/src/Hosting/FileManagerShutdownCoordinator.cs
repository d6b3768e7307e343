using System.Diagnostics;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Orchestration;
using FenneRia.State;
using Microsoft.Extensions.Logging;

namespace FenneRia.Hosting;

/// <summary>
/// Winds down the file manager's own work when the window closes, before the hosted services
/// stop: the signed-in tenant's background tasks, the workspace's in-flight requests, then the
/// job pool (transfers run as jobs, so running ones are paused and resume on the next start),
/// and last the workspace session is written so the next start reopens the same tabs.
/// </summary>
public sealed class FileManagerShutdownCoordinator
{
    private readonly IPostLoginInitializer _postLogin;
    private readonly IJobService _jobs;
    private readonly WorkspaceStore _workspace;
    private readonly ILogger<FileManagerShutdownCoordinator> _logger;

    public FileManagerShutdownCoordinator(
        IPostLoginInitializer postLogin,
        IJobService jobs,
        WorkspaceStore workspace,
        ILogger<FileManagerShutdownCoordinator> logger)
    {
        _postLogin = postLogin;
        _jobs = jobs;
        _workspace = workspace;
        _logger = logger;
    }

    /// <summary>
    /// Runs each step within what is left of <paramref name="deadline"/>. A step that fails or
    /// runs out of time is logged and the next one still runs, so the session is written even when
    /// a job would not stop.
    /// </summary>
    public async Task ShutdownAsync(TimeSpan deadline, CancellationToken cancellationToken)
    {
        var clock = Stopwatch.StartNew();
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(deadline);

        await RunStepAsync("background tasks", () => _postLogin.CancelAndWaitAsync().WaitAsync(budget.Token)).ConfigureAwait(false);
        await RunStepAsync("workspace requests", () => _workspace.CancelRequestsAndWaitAsync(budget.Token)).ConfigureAwait(false);
        await RunStepAsync("jobs", () =>
        {
            var left = deadline - clock.Elapsed;
            return _jobs.ShutdownAsync(left > TimeSpan.Zero ? left : TimeSpan.Zero);
        }).ConfigureAwait(false);
        // The session is written even when the budget is spent, so closing never loses the tabs.
        await RunStepAsync("workspace session", () => _workspace.FlushAsync(CancellationToken.None)).ConfigureAwait(false);
    }

    private async Task RunStepAsync(string step, Func<Task> run)
    {
        try
        {
            await run().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Shutdown step '{Step}' ran out of time", step);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Shutdown step '{Step}' failed", step);
        }
    }
}
