using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// <see cref="IUpdateClient"/> over Velopack's <see cref="UpdateManager"/> and the release feed
/// that <see cref="UpdateOptions.FeedUrl"/> names. A build with no feed, or one that Velopack did
/// not install, cannot update itself; <see cref="UnavailableReason"/> says why.
/// </summary>
public sealed class UpdateClient : IUpdateClient
{
    private readonly UpdateManager? _manager;

    public UpdateClient(IOptions<UpdateOptions> options, ILogger<UpdateClient> logger)
    {
        var feed = options.Value.FeedUrl;
        if (string.IsNullOrWhiteSpace(feed))
        {
            UnavailableReason = "This build was not installed by the updater: no update feed is configured.";
            return;
        }
        try
        {
            _manager = new UpdateManager(feed);
            if (!_manager.IsInstalled)
                UnavailableReason = "This build was not installed by Velopack, so it cannot update itself.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Velopack's start hook did not run in this process, or the feed is neither a URL nor a folder.
            logger.LogWarning("Updates are unavailable: {Reason}", ex.Message);
            UnavailableReason = ex.Message;
        }
    }

    public string CurrentVersion => _manager?.CurrentVersion?.ToString() ?? AppVersion.Current;
    public bool IsInstalled => _manager?.IsInstalled == true;
    public string? UnavailableReason { get; }

    public async Task<AvailableUpdate?> CheckForUpdatesAsync(CancellationToken ct)
    {
        var info = await Manager.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
        return info is null ? null : new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info);
    }

    public Task DownloadUpdatesAsync(AvailableUpdate update, Action<int> progress, CancellationToken ct)
        => Manager.DownloadUpdatesAsync((UpdateInfo)update.Inner, progress, ct);

    public void ApplyUpdatesAndRestart(AvailableUpdate update)
        => Manager.ApplyUpdatesAndRestart(((UpdateInfo)update.Inner).TargetFullRelease);

    private UpdateManager Manager => _manager ?? throw new InvalidOperationException(UnavailableReason);
}
