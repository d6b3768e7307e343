namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Native application updates and release notes.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// Delegates to the IUpdateClient values of the same names.
    /// </summary>
    string CurrentVersion { get; }
    bool IsInstalled { get; }

    /// <summary>
    /// Whether downloaded updates are applied automatically.
    /// </summary>
    bool AutoUpdateEnabled { get; set; }

    /// <summary>
    /// Current phase for the Updates row's status line.
    /// </summary>
    UpdateSnapshot CurrentState { get; }

    /// <summary>
    /// Raised on every phase change with the new snapshot, so subscribers need not poll
    /// CurrentState.
    /// </summary>
    event Action<UpdateSnapshot>? StateChanged;

    /// <summary>
    /// Checks without downloading; the result feeds DownloadUpdateAsync or ApplyUpdate.
    /// </summary>
    Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken ct = default);

    /// <summary>
    /// Download without applying.
    /// </summary>
    Task<bool> DownloadUpdateAsync(AvailableUpdate update, CancellationToken ct = default);

    /// <summary>
    /// Applies the update and restarts. See
    /// <see cref="IUpdateClient.ApplyUpdatesAndRestart"/>.
    /// </summary>
    void ApplyUpdate(AvailableUpdate update);

    /// <summary>
    /// Boot gate: awaits one background check, bounded by
    /// <paramref name="timeout"/>.
    /// </summary>
    Task WaitForResolutionAsync(TimeSpan timeout, CancellationToken ct);

    /// <summary>
    /// One poll cycle; <paramref name="forceApply"/> applies a found update.
    /// </summary>
    Task RunCheckCycleAsync(bool forceApply, CancellationToken ct);

    /// <summary>
    /// Release history for the releases view.
    /// </summary>
    Task<IReadOnlyList<ReleaseHistoryEntry>> GetReleaseHistoryAsync(CancellationToken ct);
}
