using System.Text.Json;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// A delta-query scan over a library, optionally scoped to a subfolder. The body —
/// pipeline + post-scan analysis — lives in <see cref="IScanExecutionService.ExecuteScanAsync"/>;
/// this class is just the identity wrapper that lets the orchestrator track it.
/// </summary>
public sealed class ScanJob : IJob
{
    /// <summary>
    /// Shared with the factory so that saved request JSON is read back with the same camelCase
    /// names it was written with.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ScanRequest? _request;
    private readonly string? _scopePath;
    private readonly IScanExecutionService _scanExec;

    public ScanJob(string driveId, ScanRequest? request, string? scopePath, bool silent, IScanExecutionService scanExec)
    {
        DriveId = driveId;
        _request = request;
        _scopePath = scopePath;
        Silent = silent;
        _scanExec = scanExec;
    }

    public JobType Type => JobType.Scan;
    public string DriveId { get; }
    public bool Silent { get; }

    // Index scan and metadata scan coexist for the same library. The dedup key separates them so
    // a metadata scan does not attach to a running index scan and skip its own collection.
    public static string DedupKeyFor(string driveId, ScanDepth depth) =>
        driveId + "|" + (depth == ScanDepth.MetadataOnly ? "meta" : "index");
    /// <summary>
    /// A null request counts as an index scan when the key is built.
    /// </summary>
    public string DedupKey => DedupKeyFor(DriveId, _request?.ScanDepth ?? ScanDepth.IndexOnly);
    public JobProgressKind ProgressType => JobProgressKind.Percent;

    /// <summary>
    /// A null result means no request was given; the factory turns empty JSON back into a null
    /// request.
    /// </summary>
    public string? ToRequestJson() =>
        _request != null ? JsonSerializer.Serialize(_request, CamelCase) : null;

    public Task ExecuteAsync(IJobContext ctx, CancellationToken ct) =>
        _scanExec.ExecuteScanAsync(ctx.JobId, DriveId, _request, _scopePath, ct);
}
