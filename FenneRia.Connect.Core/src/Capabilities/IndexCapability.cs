/*
 * Reports per-drive index health and queues index refresh jobs for configured libraries. Both
 * methods first pass the capability policy, at Query risk for status and Operation risk for
 * refresh, and then check any named drive against the configured libraries before doing work.
 * Status projects each drive's scan health and root index through IndexHealthMapper, using the
 * settings TTL. Refresh builds a drive list, can drop drives that already have a root index,
 * applies the per-call cap, and passes the list to an IndexRefreshService that the constructor
 * builds from the scan service, site repository and logger.
 */
using Microsoft.Extensions.Logging;
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Catalog;
using FenneRia.Connect.Common.Indexing;
using FenneRia.Connect.Core.Policy;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Connect.Core.Capabilities
{
    /// <summary>
    /// Index — query index coverage and enqueue an index refresh. Refresh enqueues one bounded job covering the
    /// named libraries; it is refused, not corrected, when the request would exceed the cap.
    /// </summary>
    public sealed class IndexCapability : IIndexCapability
    {
        /// <summary>
        /// The cap is checked after the onlyMissing filter. If 30 drives are requested and 10
        /// already have a root index, 20 remain and the call passes. If 26 remain, the call fails
        /// with InvalidArgument and nothing is trimmed.
        /// </summary>
        private const int MaxDrivesPerRefresh = 25;

        private readonly IDriveIndexRepository _index;
        private readonly ISiteRepository _sites;
        private readonly ISettingsService _settings;
        private readonly ICapabilityPolicy _policy;
        private readonly IndexRefreshService _refresh;

        public IndexCapability(IDriveIndexRepository index, ISiteRepository sites, ISettingsService settings, ICapabilityPolicy policy, ISiteScanService scans, ILogger<IndexCapability> logger)
        {
            _index = index;
            _sites = sites;
            _settings = settings;
            _policy = policy;
            // The refresh service is built here rather than resolved from the container, so each
            // IndexCapability instance owns one. With the singleton registration, one container
            // has one refresh service.
            _refresh = new IndexRefreshService(scans, sites, logger);
        }

        /// <inheritdoc />
        public Task<CapabilityResult<IndexStatusResponse>> GetStatusAsync(IndexStatusRequest request, CapabilityContext context, CancellationToken cancellationToken)
        {
            var error = _policy.Authorize(RiskClass.Query, context);
            if (error is not null)
            {
                return Task.FromResult(CapabilityResult<IndexStatusResponse>.Fail(error));
            }

            // Validate an explicit single-drive target up front — otherwise get_index_status { driveId } on an unknown
            // drive is a wrong ok rather than a LocationNotConfigured error.
            if (!string.IsNullOrEmpty(request.DriveId) && _policy.AuthorizeDrive(request.DriveId, context) is { } driveError)
            {
                return Task.FromResult(CapabilityResult<IndexStatusResponse>.Fail(driveError));
            }

            // A named drive reaches this point only after AuthorizeDrive accepted it. Without one,
            // every configured library's drive is reported, and no libraries gives an ok with an
            // empty list.
            var driveIds = !string.IsNullOrEmpty(request.DriveId)
                ? new List<string> { request.DriveId }
                : _sites.GetLibraries().Select(library => library.DriveId).ToList();
            var ttlMinutes = _settings.DefaultTtlMinutes;
            // The root-index map is read once for the whole loop instead of once per drive.
            var roots = IndexHealthMapper.RootIndexesByDrive(_index);
            var results = new List<IndexStatus>(driveIds.Count);
            foreach (var driveId in driveIds)
            {
                cancellationToken.ThrowIfCancellationRequested();
                roots.TryGetValue(driveId, out var root);
                var (health, percentComplete, indexedAt, indexError) = IndexHealthMapper.Project(_index.GetDriveScanHealth(driveId), root, ttlMinutes);
                // IsComplete is true only when a root index exists and its IsComplete field equals
                // 1. A drive with no root index reports false.
                results.Add(new IndexStatus(driveId, health, percentComplete, indexedAt, indexError, IsComplete: root?.IsComplete == 1));
            }

            return Task.FromResult(CapabilityResult<IndexStatusResponse>.Ok(new IndexStatusResponse(results)));
        }

        /// <inheritdoc />
        public async Task<CapabilityResult<RefreshIndexResponse>> RefreshAsync(RefreshIndexRequest request, CapabilityContext context, CancellationToken cancellationToken)
        {
            var error = _policy.Authorize(RiskClass.Operation, context);
            if (error is not null)
            {
                return CapabilityResult<RefreshIndexResponse>.Fail(error);
            }

            // Every named drive is validated before anything is queued. The first blank or
            // unconfigured id fails the whole request, so the other drives are not enqueued
            // either. An empty DriveIds skips this loop.
            foreach (var requestedDrive in request.DriveIds)
            {
                var driveError = _policy.AuthorizeDrive(requestedDrive, context);
                if (driveError is not null)
                {
                    return CapabilityResult<RefreshIndexResponse>.Fail(driveError);
                }
            }

            // An empty DriveIds means all configured libraries. Named ids are kept as given,
            // duplicates included.
            var driveIds = request.DriveIds.Count > 0 ? request.DriveIds.ToList() : _sites.GetLibraries().Select(library => library.DriveId).ToList();
            // This check runs before the onlyMissing filter. If the filter later removes every
            // drive, the empty list still goes on to QueueAsync.
            if (driveIds.Count == 0)
            {
                return CapabilityResult<RefreshIndexResponse>.Fail(CapabilityErrorCode.LocationNotConfigured, "No libraries are configured in FenneRia for the current tenant.");
            }

            // OnlyMissing drops a library already indexed (a root index exists) from the enqueued batch, before the
            // batch is counted toward the cap.
            var skippedNotMissing = 0;
            if (request.OnlyMissing)
            {
                var indexed = IndexHealthMapper.RootIndexesByDrive(_index);
                var beforeFilter = driveIds.Count;
                driveIds = driveIds.Where(driveId => !indexed.ContainsKey(driveId)).ToList();
                // Example: 5 drives in the list and 2 already have a root index, so 3 remain and
                // skippedNotMissing is 2.
                skippedNotMissing = beforeFilter - driveIds.Count;
            }

            if (driveIds.Count > MaxDrivesPerRefresh)
            {
                return CapabilityResult<RefreshIndexResponse>.Fail(CapabilityErrorCode.InvalidArgument, $"A refresh may cover at most {MaxDrivesPerRefresh} libraries at once.", remediationHint: "Name the libraries in driveIds, or refresh in batches.");
            }

            // The queue is reached only after every refusal above, so a refused request enqueues
            // no job.
            var (jobs, skippedInFlight) = await _refresh.QueueAsync(driveIds, cancellationToken).ConfigureAwait(false);
            // SkippedCount = libraries left out, whether dropped by onlyMissing or already covered by an in-flight refresh.
            return CapabilityResult<RefreshIndexResponse>.Ok(new RefreshIndexResponse(jobs, skippedNotMissing + skippedInFlight));
        }
    }
}
