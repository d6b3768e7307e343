/*
 * Keeps sync definitions in the repository, checks licence features before adding bidirectional or
 * extra folders, and turns a stored definition into a queued SyncJob. StartSync and StartSyncAsync
 * both build the job through CreateSyncJob and pass it to the job queue. Each returns the queue's
 * first result for that job, or null when no definition has that id. Conflict resolution and item
 * queries go straight to the execution service and the repository.
 */
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Sync;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>Public entry point for sync: manages definitions and enqueues runs through the job queue.</summary>
public sealed class SyncService : ISyncService
{
    private readonly ISyncRepository _repository;
    private readonly ISyncExecutionService _execution;
    private readonly IJobService _jobs;
    private readonly ILicenseService _license;
    private readonly ILogger<SyncService> _logger;

    public SyncService(ISyncRepository repository, ISyncExecutionService execution, IJobService jobs,
        ILicenseService license, ILogger<SyncService> logger)
    {
        _repository = repository;
        _execution = execution;
        _jobs = jobs;
        _license = license;
        _logger = logger;
    }

    public SyncDefinitionRecord CreateDefinition(string driveId, string scopeFolderId, string scopePath,
        string localPath, SyncDirection direction, int intervalMinutes, string siteId = "")
    {
        // Adding a bidirectional definition, or any folder beyond the first, needs the matching licence feature.
        if (direction == SyncDirection.Bidirectional)
            _license.EnsureFeature("sync-bidirectional");
        // Passing false counts disabled definitions too, so if any definition is already stored
        // the new one is an extra folder and needs the multiple-folders feature. Both licence
        // checks run before anything is saved.
        if (_repository.GetDefinitions(false).Count > 0)
            _license.EnsureFeature("sync-multiple-folders");

        // The id is a Guid in "N" format, 32 hex digits with no hyphens. A blank scope folder id
        // is stored as null and a null scope path as empty. A new definition always starts
        // enabled. The interval is stored as given, with no clamping.
        var definition = new SyncDefinitionRecord
        {
            SyncId = Guid.NewGuid().ToString("N"),
            SiteId = siteId,
            DriveId = driveId,
            ScopeFolderId = string.IsNullOrWhiteSpace(scopeFolderId) ? null : scopeFolderId,
            ScopePath = scopePath ?? string.Empty,
            LocalPath = localPath,
            Direction = direction,
            Enabled = true,
            IntervalMinutes = intervalMinutes,
            CreatedUtc = DateTimeOffset.UtcNow
        };
        _repository.SaveDefinition(definition);
        _logger.LogInformation("Sync definition {SyncId} created for {DriveId}", definition.SyncId, driveId);
        return definition;
    }

    public IReadOnlyList<SyncDefinitionRecord> GetDefinitions(bool enabledOnly = false)
        => _repository.GetDefinitions(enabledOnly);

    public SyncDefinitionRecord? GetDefinition(string syncId)
        => _repository.GetDefinition(syncId);

    public void DeleteDefinition(string syncId) => _repository.DeleteDefinition(syncId);

    public void SetEnabled(string syncId, bool enabled)
    {
        var definition = _repository.GetDefinition(syncId);
        // An unknown id is ignored and nothing is saved.
        if (definition == null) return;
        _repository.SaveDefinition(definition with { Enabled = enabled });
    }

    public SyncDefinitionRecord? UpdateDefinition(string syncId, bool? enabled, int? intervalMinutes,
        SyncDirection? direction)
    {
        var definition = _repository.GetDefinition(syncId);
        if (definition == null) return null;

        // Only switching to bidirectional is gated; toggling enabled/interval on an existing
        // bidirectional folder is not, so the gate keys off the *transition*, not the value.
        if (direction == SyncDirection.Bidirectional && definition.Direction != SyncDirection.Bidirectional)
            _license.EnsureFeature("sync-bidirectional");

        // Each null argument keeps the stored value. A negative interval is clamped, so -5 becomes
        // 0, which the scheduler treats as manual-only.
        var updated = definition with
        {
            Enabled = enabled ?? definition.Enabled,
            IntervalMinutes = intervalMinutes is { } i ? Math.Max(0, i) : definition.IntervalMinutes,
            Direction = direction ?? definition.Direction
        };
        _repository.SaveDefinition(updated);
        return updated;
    }

    public bool ResolveConflict(string syncId, string itemId, SyncConflictSide side)
        => _execution.ResolveConflict(syncId, itemId, side);

    public string? StartSync(string syncId)
    {
        var job = CreateSyncJob(syncId);
        // The queue gets a one-element array, so index 0 is the result for this job.
        return job == null ? null : _jobs.QueueJobs(new IJob[] { job })[0];
    }

    public Task<string?> StartSyncAsync(string syncId)
        => Task.Run(async () =>
        {
            var job = CreateSyncJob(syncId);
            return job == null ? null : (await _jobs.QueueJobsAsync(new IJob[] { job }).ConfigureAwait(false))[0];
        });

    private SyncJob? CreateSyncJob(string syncId)
    {
        var definition = _repository.GetDefinition(syncId);
        if (definition == null) return null;
        // The job label is the scope path, or the drive id when the scope path is empty.
        var label = string.IsNullOrEmpty(definition.ScopePath) ? definition.DriveId : definition.ScopePath;
        // The job holds the execution service, so the queue can run the sync without going back
        // through this class.
        return new SyncJob(new SyncJobRequest(definition.SyncId, definition.DriveId, label), _execution);
    }

    public IReadOnlyList<SyncItemRecord> GetItems(string syncId, SyncItemState? state = null)
        => _repository.GetItems(syncId, state);

    public IReadOnlyDictionary<SyncItemState, int> CountByState(string syncId)
        => _repository.CountByState(syncId);
}
