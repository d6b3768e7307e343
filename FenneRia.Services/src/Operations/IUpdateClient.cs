namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Thin wrapper around Velopack's UpdateManager — a testable seam.
/// </summary>
public interface IUpdateClient
{
    /// <summary>
    /// A non-null UnavailableReason explains why IsInstalled is false or why updates cannot run.
    /// </summary>
    string CurrentVersion { get; }
    bool IsInstalled { get; }
    string? UnavailableReason { get; }

    /// <summary>
    /// Returns null when no newer release is available.
    /// </summary>
    Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken ct);

    /// <summary>
    /// progress is given the download progress as an integer.
    /// </summary>
    Task DownloadUpdatesAsync(AvailableUpdate update, Action<int> progress, CancellationToken ct);

    /// <summary>
    /// Applies the downloaded update and restarts into the new build.
    /// </summary>
    void ApplyUpdatesAndRestart(AvailableUpdate update);
}
