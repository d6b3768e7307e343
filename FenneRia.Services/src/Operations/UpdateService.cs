using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The app's update flow over <see cref="IUpdateClient"/>: check, download, apply and restart,
/// published as <see cref="UpdateSnapshot"/>s. On a build that cannot update itself every check
/// ends NotApplicable with the client's reason.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly IUpdateClient _client;
    private readonly ISettingsService _settings;
    private readonly IJobService _jobs;
    private readonly UpdateOptions _options;
    private readonly ILogger<UpdateService> _logger;
    /// <summary>The release the last check found, for the release history.</summary>
    private AvailableUpdate? _available;

    public UpdateService(
        IUpdateClient client,
        IOptions<UpdateOptions> options,
        ISettingsService settings,
        IJobService jobs,
        ILogger<UpdateService> logger)
    {
        _client = client;
        _options = options.Value;
        _settings = settings;
        _jobs = jobs;
        _logger = logger;
        // The starting phase follows whether this build can update itself.
        CurrentState = client.IsInstalled
            ? new UpdateSnapshot(UpdatePhase.Idle, client.CurrentVersion)
            : new UpdateSnapshot(UpdatePhase.NotApplicable, client.CurrentVersion, Message: client.UnavailableReason);
    }

    public string CurrentVersion => _client.CurrentVersion;
    public bool IsInstalled => _client.IsInstalled;

    /// <summary>The "autoUpdate" setting; Updates:EnableAutomaticChecks until it is set.</summary>
    public bool AutoUpdateEnabled
    {
        // The options value only applies while the setting has never been written.
        get => _settings.GetBool("autoUpdate", _options.EnableAutomaticChecks);
        set => _settings.Set("autoUpdate", value ? "true" : "false");
    }

    public UpdateSnapshot CurrentState { get; private set; }

    public event Action<UpdateSnapshot>? StateChanged;

    public async Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        if (!_client.IsInstalled)
        {
            // No client call is made, but the check time is still stamped.
            Publish(CurrentState with { Phase = UpdatePhase.NotApplicable, LastCheckUtc = DateTime.UtcNow, Message = _client.UnavailableReason });
            return null;
        }
        // The message is cleared so an earlier failure's text is not shown during the new check.
        Publish(CurrentState with { Phase = UpdatePhase.Checking, Message = null });
        try
        {
            // Each check replaces the stored release; it is null when none is newer.
            _available = await _client.CheckForUpdatesAsync(ct).ConfigureAwait(false);
            Publish(CurrentState with
            {
                Phase = _available is null ? UpdatePhase.Idle : UpdatePhase.UpdateAvailable,
                LatestVersion = _available?.Version,
                LastCheckUtc = DateTime.UtcNow,
            });
            return _available;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The failure is published and then rethrown. Cancellation is not caught, so the phase
            // stays at Checking.
            Publish(CurrentState with { Phase = UpdatePhase.Failed, Message = ex.Message });
            throw;
        }
    }

    public async Task<bool> DownloadUpdateAsync(AvailableUpdate update, CancellationToken ct = default)
    {
        Publish(CurrentState with { Phase = UpdatePhase.Downloading });
        try
        {
            // Download progress is discarded.
            await _client.DownloadUpdatesAsync(update, _ => { }, ct).ConfigureAwait(false);
            Publish(CurrentState with { Phase = UpdatePhase.DownloadedPendingRestart });
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Downloading update {Version} failed", update.Version);
            // A download failure is reported as false rather than thrown. Cancellation propagates
            // and leaves the phase at Downloading.
            Publish(CurrentState with { Phase = UpdatePhase.Failed, Message = ex.Message });
            return false;
        }
    }

    public void ApplyUpdate(AvailableUpdate update)
    {
        Publish(CurrentState with { Phase = UpdatePhase.Applying });
        _client.ApplyUpdatesAndRestart(update);
    }

    public async Task WaitForResolutionAsync(TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            // The timeout only ends the wait; the check cycle keeps running and can still download
            // and apply later.
            await RunCheckCycleAsync(forceApply: false, ct).WaitAsync(timeout, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogInformation("Update check still running after {Timeout}; start continues", timeout);
        }
    }

    /// <summary>
    /// Check, download, then apply when <paramref name="forceApply"/> or auto-update is on. The
    /// restart waits until no job is running.
    /// </summary>
    public async Task RunCheckCycleAsync(bool forceApply, CancellationToken ct)
    {
        var update = await CheckForUpdatesAsync(ct).ConfigureAwait(false);
        // A failed check throws out of the cycle. A failed download, or auto-update being off
        // without forceApply, ends it quietly.
        if (update is null || !await DownloadUpdateAsync(update, ct).ConfigureAwait(false) || !(forceApply || AutoUpdateEnabled))
            return;
        // Active jobs are polled every 5 seconds. Cancelling the token ends the wait without
        // applying.
        while (_jobs.GetActiveJobs().Count > 0)
        {
            Publish(CurrentState with { Phase = UpdatePhase.BlockedByApp });
            await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
        }
        ApplyUpdate(update);
    }

    /// <summary>The release the last check found, with its notes; none before a check finds one.</summary>
    public Task<IReadOnlyList<ReleaseHistoryEntry>> GetReleaseHistoryAsync(CancellationToken ct)
    {
        // Notes are shown only when the client's inner result is Velopack's UpdateInfo.
        IReadOnlyList<ReleaseHistoryEntry> releases = _available?.Inner is UpdateInfo info
            ? [new ReleaseHistoryEntry(_available.Version, NotesMarkdown: info.TargetFullRelease.NotesMarkdown)]
            : [];
        return Task.FromResult(releases);
    }

    private void Publish(UpdateSnapshot state)
    {
        CurrentState = state;
        StateChanged?.Invoke(state);
    }
}
