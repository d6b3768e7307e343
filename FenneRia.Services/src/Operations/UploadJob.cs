using System.Text.Json;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Background upload job: files picked one by one, or a local folder walked when the job runs.
/// The transfer itself is <see cref="IFileTransferService.RunUploadAsync"/>, which resumes from
/// the job's checkpoint and reports each file that could not be sent as a job detail row.
/// </summary>
public sealed class UploadJob : IJob
{
    /// <summary>CamelCase options for the persisted <see cref="UploadRequest"/>.</summary>
    internal static readonly JsonSerializerOptions CamelCase = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly string _driveId;
    private readonly UploadRequest _request;
    private readonly Action<int, int>? _onComplete;
    private readonly string _fileName;
    private readonly IFileTransferService _transfer;

    public UploadJob(
        string driveId,
        UploadRequest request,
        Action<int, int>? onComplete,
        string fileName,
        IFileTransferService transfer)
    {
        _driveId = driveId;
        _request = request;
        _onComplete = onComplete;
        _fileName = fileName;
        _transfer = transfer;
    }

    public JobType Type => JobType.Upload;
    public string DriveId => _driveId;

    /// <summary>Uploads show progress.</summary>
    public bool Silent => false;

    /// <summary>Progress is counted in finished files.</summary>
    public JobProgressKind ProgressType => JobProgressKind.ItemCount;

    /// <summary>Name of the file or folder being uploaded, or the file count.</summary>
    public string FileName => _fileName;

    public string ToRequestJson() => JsonSerializer.Serialize(_request, CamelCase);

    public Task ExecuteAsync(IJobContext ctx, CancellationToken ct) =>
        _transfer.RunUploadAsync(ctx.JobId, _driveId, _request, ctx.ResumeCheckpointJson, _onComplete, ct,
            f => ctx.ReportItemFailure(
                f.Skipped ? JobDetailItemStatus.Skipped : JobDetailItemStatus.Failed,
                f.ItemKey,
                f.ItemName,
                f.Error));
}
