using System.Collections.Concurrent;
using FenneRia.Connect.Common.Indexing;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// Queues index scans for libraries through <see cref="ISiteScanService"/>, one job per library. A
/// library whose scan is already running keeps that job, reported as already running; a library that
/// another call of this service is queuing right now is not queued again and is counted as skipped.
/// </summary>
internal sealed class IndexRefreshService
{
    private readonly ISiteScanService _scans;
    private readonly ISiteRepository _sites;
    private readonly ILogger _logger;

    /// <summary>Libraries a call of this service is queuing at the moment.</summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);

    public IndexRefreshService(ISiteScanService scans, ISiteRepository sites, ILogger logger)
    {
        _scans = scans;
        _sites = sites;
        _logger = logger;
    }

    /// <summary>
    /// Queues a refresh of each library and returns the jobs that cover them, with the number of
    /// libraries left out because a refresh of them was already being queued. A library whose scan
    /// could not be started is logged and has no job.
    /// </summary>
    public async Task<(IReadOnlyList<IndexJobRef> Jobs, int SkippedInFlight)> QueueAsync(IReadOnlyList<string> driveIds, CancellationToken ct)
    {
        var jobs = new List<IndexJobRef>(driveIds.Count);
        var skipped = 0;
        foreach (var driveId in driveIds.Distinct(StringComparer.Ordinal))
        {
            if (!_inFlight.TryAdd(driveId, 0))
            {
                skipped++;
                continue;
            }

            try
            {
                var (siteId, listId, siteName, libraryName) = _sites.GetSiteContext(driveId);
                // A refresh is asked for explicitly, so a still-fresh index is scanned again.
                var receipt = await _scans.EnsureIndexAsync(
                    new IndexScanRequest(driveId, ForceRefresh: true, SiteId: siteId, SiteName: siteName, ListId: listId, LibraryName: libraryName),
                    ct).ConfigureAwait(false);
                if (receipt.Outcome == ScanDispatchOutcome.Failed || string.IsNullOrEmpty(receipt.JobId))
                {
                    _logger.LogWarning("Connect could not queue an index refresh of drive {DriveId}: {Outcome}", driveId, receipt.Outcome);
                    continue;
                }

                jobs.Add(new IndexJobRef(receipt.JobId, driveId, siteName ?? string.Empty, libraryName ?? string.Empty,
                    AlreadyRunning: receipt.Disposition == JobDispatchDisposition.ReusedActive));
            }
            finally
            {
                _inFlight.TryRemove(driveId, out _);
            }
        }

        return (jobs, skipped);
    }
}
