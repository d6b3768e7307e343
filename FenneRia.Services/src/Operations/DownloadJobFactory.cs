using System.Text.Json;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Operations;

public sealed class DownloadJobFactory : IJobFactory
{
    private readonly DownloadWorkListEnumerator _enumerator;
    private readonly IFileTransferService _transfer;
    private readonly IJobService _jobs;
    private readonly ILogger<DownloadJob> _logger;

    public DownloadJobFactory(
        DownloadWorkListEnumerator enumerator,
        IFileTransferService transfer,
        IJobService jobs,
        ILogger<DownloadJob> logger)
    {
        _enumerator = enumerator;
        _transfer = transfer;
        _jobs = jobs;
        _logger = logger;
    }

    public JobType Type => JobType.Download;

    /// <summary>
    /// Restores a persisted download job from its stored record. A null request JSON deserializes
    /// as an empty object, so a record without a request still yields a job with default options.
    /// </summary>
    public IJob Rehydrate(JobRecord record)
    {
        var request = JsonSerializer.Deserialize<DownloadRequest>(record.RequestJson ?? "{}", DownloadJob.CamelCase)
            ?? new DownloadRequest();
        // The completion callback of the session that queued the job is gone, so it stays null
        // here, and the record's FileName field carries the job's display name. An empty FileName
        // becomes null rather than an empty name.
        return new DownloadJob(
            driveId: record.DriveId,
            request: request,
            onComplete: null,
            fileName: string.IsNullOrEmpty(record.FileName) ? null : record.FileName,
            enumerator: _enumerator,
            transfer: _transfer,
            jobs: _jobs,
            logger: _logger);
    }
}
