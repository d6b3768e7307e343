using System.Text.Json;
using System.Text.Json.Serialization;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>Everything a resume needs to rebuild a sync run, persisted as the job's request.</summary>
public sealed record SyncJobRequest(string SyncId, string DriveId, string Label);

/// <summary>
/// Runs one sync definition through <see cref="ISyncExecutionService"/> on the service job queue,
/// so a running sync survives tray exit and resumes instead of restarting.
/// </summary>
public sealed class SyncJob : IJob
{
    private readonly SyncJobRequest _request;
    private readonly ISyncExecutionService _sync;

    public SyncJob(SyncJobRequest request, ISyncExecutionService sync)
    {
        _request = request;
        _sync = sync;
    }

    public JobType Type => JobType.Sync;

    public string DriveId => _request.DriveId;

    // Sync is driven by the dedicated scheduler and "Sync now", so its lifecycle stays visible in
    // Logging rather than being dropped as a background scan.
    public bool Silent => false;

    public JobProgressKind ProgressType => JobProgressKind.Items;

    public string FileName => _request.Label;

    /// <summary>
    /// The key is built from the sync id alone, so two runs of the same definition share one key
    /// however they were started.
    /// </summary>
    public string DedupKey => $"sync:{_request.SyncId}";

    /// <summary>
    /// The same camel-case options are used to read the request back in Rehydrate, so the persisted
    /// shape and the resume shape stay in step.
    /// </summary>
    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    public Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
        => _sync.ExecuteSyncAsync(ctx.JobId, _request.SyncId, ct);

    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/// <summary>Rebuilds sync jobs after an app restart.</summary>
public sealed class SyncJobFactory : IJobFactory
{
    private readonly ISyncExecutionService _sync;

    public SyncJobFactory(ISyncExecutionService sync) => _sync = sync;

    public JobType Type => JobType.Sync;

    public IJob Rehydrate(JobRecord record)
    {
        // A missing request is read as an empty object, which fails the sync id check below rather
        // than throwing a parse error.
        var request = JsonSerializer.Deserialize<SyncJobRequest>(record.RequestJson ?? "{}", SyncJob.CamelCase);
        // Without a sync id there is nothing to run, so the job fails loudly instead of being
        // resumed against an unknown definition.
        return request == null || string.IsNullOrWhiteSpace(request.SyncId)
            ? throw new InvalidOperationException($"Job {record.JobId} carries no sync definition id, so it cannot be resumed.")
            : new SyncJob(request, _sync);
    }
}
