using FenneRia.Common.Models;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

/// <summary>Queues a site's recycle-bin restores as one background job.</summary>
public sealed class RecycleBinRestoreService : IRecycleBinRestoreService
{
    private readonly IJobService _jobs;
    private readonly IRecycleBinService _bin;
    private readonly IRecycleBinCacheService _cache;
    private readonly ILogger<RecycleRestoreJob> _logger;

    public RecycleBinRestoreService(
        IJobService jobs,
        IRecycleBinService bin,
        IRecycleBinCacheService cache,
        ILogger<RecycleRestoreJob> logger)
    {
        _jobs = jobs;
        _bin = bin;
        _cache = cache;
        _logger = logger;
    }

    public async Task<string> QueueRestoreAsync(
        string siteId,
        string siteUrl,
        string siteName,
        IReadOnlyList<RecycleRestoreTarget> targets)
    {
        // All targets go into a single job, which also receives the cache service.
        var job = new RecycleRestoreJob(new RecycleRestoreRequest(siteId, siteUrl, siteName, targets), _bin, _cache, _logger);
        // Queueing one job must yield exactly one id; Single throws otherwise.
        return (await _jobs.QueueJobsAsync([job]).ConfigureAwait(false)).Single();
    }
}
