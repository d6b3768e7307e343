using System.Text.Json;
using FenneRia.Common.Models;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>What a recycle-bin restore job puts back, and on which site.</summary>
public sealed record RecycleRestoreRequest(
    string SiteId,
    string SiteUrl,
    string SiteName,
    IReadOnlyList<RecycleRestoreTarget> Targets);

/// <summary>
/// Restores recycle-bin items of one site to the folders they were deleted from. A site job with no
/// drive, so it runs as an umbrella job. Items that cannot come back (for example because a file of
/// that name exists again) fail the job with a count after the others are restored.
/// </summary>
public sealed class RecycleRestoreJob : IJob
{
    private readonly RecycleRestoreRequest _request;
    private readonly IRecycleBinService _bin;
    private readonly IRecycleBinCacheService _cache;
    private readonly ILogger<RecycleRestoreJob> _logger;

    public RecycleRestoreJob(
        RecycleRestoreRequest request,
        IRecycleBinService bin,
        IRecycleBinCacheService cache,
        ILogger<RecycleRestoreJob> logger)
    {
        _request = request;
        _bin = bin;
        _cache = cache;
        _logger = logger;
    }

    public JobType Type => JobType.RecycleRestore;
    public string? DriveId => null;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.ProcessedOverTotal;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, JsonSerializerOptions.Web);

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        // Shallow paths first, folders before files: an item comes back only into a folder that
        // exists again.
        var ordered = _request.Targets.OrderBy(t => t.Depth).ThenByDescending(t => t.IsFolder).ToList();
        var restored = new List<string>();
        string? firstError = null;
        foreach (var target in ordered)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await _bin.RestoreItemAsync(_request.SiteUrl, target.Id, ct).ConfigureAwait(false);
                restored.Add(target.Id);
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning("Restoring recycle-bin item {ItemId} of {Site} failed: {Error}", target.Id, _request.SiteName, ex.Message);
                firstError ??= ex.Message;
            }
            ctx.Report(new JobProgress(1, "items", ordered.Count, $"Restored {restored.Count} of {ordered.Count}"));
        }

        _cache.Forget(_request.SiteId, restored);
        if (restored.Count < ordered.Count)
            throw new InvalidOperationException($"{ordered.Count - restored.Count} of {ordered.Count} item(s) could not be restored: {firstError}");
    }
}
