using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Operations;

/// <summary>Rehydrates persisted upload jobs on restart.</summary>
public sealed class UploadJobFactory : IJobFactory
{
    private readonly IFileTransferService _transfer;

    public UploadJobFactory(IFileTransferService transfer)
    {
        _transfer = transfer;
    }

    public JobType Type => JobType.Upload;

    /// <summary>
    /// The request comes from the record and the job's display name from its FileName; the
    /// completion callback of the session that queued it is gone.
    /// </summary>
    public IJob Rehydrate(JobRecord record)
    {
        var request = JsonSerializer.Deserialize<UploadRequest>(record.RequestJson ?? "{}", UploadJob.CamelCase)
            ?? new UploadRequest();
        return new UploadJob(record.DriveId, request, null, record.FileName ?? "", _transfer);
    }
}
