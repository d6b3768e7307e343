using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Licensing;
using FenneRia.Integration.Graph;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Common.Models;
using FenneRia.Common.Models.Remediation;
using FenneRia.Services.Services.Orchestration;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Services.Services.Cleanup;

public sealed class CleanupExecutionService : ICleanupExecutionService
{
    private const int Phase1Concurrency = 4;

    private readonly IGraphWriteService _writeService;
    private readonly IRecycleBinService _recycleBinService;
    private readonly IDriveIndexRepository _driveIndex;
    private readonly IJobService _jobService;
    private readonly ILicenseService _license;
    private readonly IRemediationOutcomeRepository _outcomes;
    private readonly ILogger<CleanupExecutionService> _logger;

    public CleanupExecutionService(
        IGraphWriteService writeService,
        IRecycleBinService recycleBinService,
        IDriveIndexRepository driveIndex,
        IJobService jobService,
        ILicenseService license,
        IRemediationOutcomeRepository outcomes,
        ILogger<CleanupExecutionService> logger)
    {
        _writeService = writeService;
        _recycleBinService = recycleBinService;
        _driveIndex = driveIndex;
        _jobService = jobService;
        _license = license;
        _outcomes = outcomes;
        _logger = logger;
    }

    /// <summary>
    /// <paramref name="outcomeKind"/>: when the caller is a remediation card (stale cleanup, duplicate prune)
    /// it stamps which kind this execution was. After the per-action + purge loops, sums the sizes of the
    /// deleted items and writes one <c>remediation_outcome</c> row capturing reclaimed bytes / item count /
    /// timestamp. Recording failure is logged-and-continued — losing audit data must never mask a successful
    /// cleanup. Callers that don't pass a kind skip writing.
    /// </summary>
    public async Task<CleanupResult> ExecuteActionsAsync(
        CleanupExecuteRequest request,
        Action<int, string>? onProgress,
        CancellationToken ct,
        RemediationOutcomeKind? outcomeKind = null)
    {
        _license.EnsureFeature("deep-cleanup");
        var completed = 0;
        var failed = 0;
        var errors = new List<string>();
        var deletedItemIds = new List<string>();

        var total = request.Actions.Count;
        var throttle = new SemaphoreSlim(Phase1Concurrency);

        // Process actions in parallel with throttle (purges handled separately in Phase 2)
        var phase1Actions = request.Actions.Where(a => a.Type != "purge_recycle").ToList();
        var purgeActions = request.Actions.Where(a => a.Type == "purge_recycle").ToList();

        var tasks = phase1Actions.Select(async action =>
        {
            // Waiting on the semaphore sits outside the try, so a cancellation here never reaches
            // the finally and never releases a slot it did not take.
            await throttle.WaitAsync(ct);
            try
            {
                // Only a delete action deletes. A fillMetadata action with no field or a null value,
                // a rename with no name, or an unrecognised type is skipped and counted as failed.
                if (action.Type == "fillMetadata" && !string.IsNullOrEmpty(action.Field) && action.Value != null)
                {
                    var fields = new Dictionary<string, string?> { [action.Field] = action.Value };
                    await _writeService.UpdateItemFieldsAsync(request.DriveId, action.ItemId, fields, ct);
                    // Progress counts are shared across up to four concurrent actions, so the
                    // count comes from the atomic increment and messages can arrive out of order.
                    var c = Interlocked.Increment(ref completed);
                    onProgress?.Invoke(c, $"Updated {c}/{total}");
                }
                else if (action.Type == "rename_file" && !string.IsNullOrEmpty(action.Value))
                {
                    await _writeService.RenameItemAsync(request.DriveId, action.ItemId, action.Value, ct);
                    // Keep the drive index consistent with the rename.
                    _driveIndex.UpdateItemName(request.DriveId, action.ItemId, action.Value);
                    var c = Interlocked.Increment(ref completed);
                    onProgress?.Invoke(c, $"Renamed {c}/{total}");
                }
                else if (action.Type != "delete")
                {
                    throw new NotSupportedException($"Skipped: \"{action.Type}\" is not a complete action this cleanup can apply.");
                }
                else
                {
                    await _writeService.DeleteItemAsync(request.DriveId, action.ItemId, ct);
                    var c = Interlocked.Increment(ref completed);
                    // Only items whose delete call returned are recorded, so reclaimed bytes and
                    // index pruning cover successful deletes alone.
                    lock (deletedItemIds) deletedItemIds.Add(action.ItemId);
                    onProgress?.Invoke(c, $"Deleted {c}/{total}");
                }
            }
            catch (Exception ex)
            {
                // A failed action is counted and collected instead of thrown, so one bad item does
                // not stop the rest of the batch.
                Interlocked.Increment(ref failed);
                lock (errors) errors.Add($"{action.ItemId}: {ex.Message}");
                _logger.LogWarning(ex, "Failed to execute cleanup action {Type}", action.Type);
            }
            finally
            {
                throttle.Release();
            }
        });

        // Cancellation surfaces here as an exception, and the purge, index and outcome steps after
        // it are then skipped.
        await Task.WhenAll(tasks);

        // Process purges sequentially (SharePoint write API, limited concurrency)
        // Guard: skip purges if SiteId is missing.
        if (purgeActions.Count > 0 && string.IsNullOrEmpty(request.SiteId))
        {
            foreach (var action in purgeActions)
            {
                Interlocked.Increment(ref failed);
                lock (errors) errors.Add($"{action.ItemId}: purge_recycle requires SiteId");
            }
            _logger.LogWarning(
                "Skipped {Count} purge actions — SiteId is missing",
                purgeActions.Count);
        }

        foreach (var action in purgeActions.Where(_ => !string.IsNullOrEmpty(request.SiteId)))
        {
            try
            {
                // Each item is purged in its own call so a failure is tied to one item ID.
                var response = await _recycleBinService.PurgeItemsAsync(
                    request.SiteId, [action.ItemId], ct);
                // Zero purged items counts as a failure even when no exception was thrown.
                if (response.ItemsPurged > 0)
                {
                    var c = Interlocked.Increment(ref completed);
                    onProgress?.Invoke(c, $"Purged {c}/{total}");
                }
                else
                {
                    Interlocked.Increment(ref failed);
                    lock (errors) errors.Add($"{action.ItemId}: {response.ErrorMessage ?? "Purge failed"}");
                }
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref failed);
                lock (errors) errors.Add($"{action.ItemId}: {ex.Message}");
                _logger.LogWarning(ex, "Failed to purge recycle bin item");
            }
        }

        // Sum the affected sizes BEFORE pruning them from the index — once RemoveItems runs, the rows are
        // gone and SumSizesByIds returns 0.
        long reclaimedBytes = deletedItemIds.Count > 0
            ? _driveIndex.SumSizesByIds(request.DriveId, deletedItemIds)
            : 0L;

        // Remove successfully deleted items from drive_index so rescans match UI
        if (deletedItemIds.Count > 0)
            _driveIndex.RemoveItems(request.DriveId, deletedItemIds);

        // No outcome row is written when nothing was reclaimed, including deletes whose items were
        // absent from the index.
        if (outcomeKind.HasValue && reclaimedBytes > 0)
        {
            try
            {
                _outcomes.Insert(new RemediationOutcome
                {
                    OccurredAtUtc = DateTime.UtcNow,
                    DriveId = request.DriveId,
                    SiteId = request.SiteId,
                    Kind = outcomeKind.Value,
                    ReclaimedBytes = reclaimedBytes,
                    ItemCount = deletedItemIds.Count,
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to record remediation outcome (cleanup itself succeeded)");
            }
        }

        // Purged items add to completed but not to reclaimed bytes, which come only from drive
        // deletions.
        return new CleanupResult(completed, failed, errors, reclaimedBytes);
    }
}
