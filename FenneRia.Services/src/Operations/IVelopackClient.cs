/*
 * Declares a self-update contract covering the current version, install state, a reason string, a
 * nullable update check, a download reporting integer progress, and apply-then-restart.
 */
namespace FenneRia.Services.Services.Operations;

/// <summary>Abstraction over Velopack self-update: check, download and apply-and-restart.</summary>
public interface IVelopackClient
{
    string CurrentVersion { get; }
    bool IsInstalled { get; }
    string UnavailableReason { get; }

    Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken ct);
    Task DownloadUpdatesAsync(AvailableUpdate update, Action<int> progress, CancellationToken ct);
    void ApplyUpdatesAndRestart(AvailableUpdate update);
}
