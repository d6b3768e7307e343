/*
 * Defines a report-only job that runs a drive walk through the scan execution service, and the
 * factory that rebuilds the job from a stored job record. The job serializes its request with
 * camel-case property names, and the factory deserializes with the same options so the stored
 * request round-trips. The factory takes the scope path from the record's own field rather than
 * from the request JSON.
 */
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using System.Text.Json;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Report-only scan: walks a drive (or scoped sub-drive) via Graph and caches
/// items locally without running any detection analyzers. Fast refresh of the
/// local fileindex cache.
/// </summary>
public sealed class SiteReportJob : IJob
{
    /// <summary>
    /// Shared with the factory so that serialization and deserialization use matching property
    /// names.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly SiteReportRequest _request;
    private readonly string? _scopePath;
    private readonly IScanExecutionService _scanExec;

    public SiteReportJob(SiteReportRequest request, string? scopePath, IScanExecutionService scanExec)
    {
        _request = request;
        _scopePath = scopePath;
        _scanExec = scanExec;
    }

    public JobType Type => JobType.SiteReport;
    public string DriveId => _request.DriveId;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Scan;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    /// <summary>
    /// All the work is delegated to the scan execution service, with the job id taken from the
    /// context.
    /// </summary>
    public Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
        => _scanExec.ExecuteSiteReportAsync(ctx.JobId, _request, _scopePath, ct);
}

public sealed class SiteReportJobFactory : IJobFactory
{
    private readonly IScanExecutionService _scanExec;

    public SiteReportJobFactory(IScanExecutionService scanExec)
    {
        _scanExec = scanExec;
    }

    public JobType Type => JobType.SiteReport;

    public IJob Rehydrate(JobRecord record)
    {
        // A missing RequestJson falls back to "{}", and a JSON null result falls back to a new
        // default request, so rehydration always has a request object.
        var request = JsonSerializer.Deserialize<SiteReportRequest>(record.RequestJson ?? "{}", SiteReportJob.CamelCase)
                      ?? new SiteReportRequest();

        // An empty scope path becomes null, the same value StartSiteReportAsync uses for a
        // whole-drive report.
        return new SiteReportJob(request, string.IsNullOrEmpty(record.ScopePath) ? null : record.ScopePath, _scanExec);
    }
}
