using FenneRia.Common.Models;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Queues recycle-bin restores for a site.
/// </summary>
public interface IRecycleBinRestoreService
{
    /// <summary>Enqueues one restore job for <paramref name="targets"/> on
    /// <paramref name="siteId"/>. Returns the jobId.</summary>
    Task<string> QueueRestoreAsync(
        string siteId,
        string siteUrl,
        string siteName,
        IReadOnlyList<RecycleRestoreTarget> targets);
}
