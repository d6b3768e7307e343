using FenneRia.Messaging;

namespace FenneRia.State;

/// <summary>
/// Feeds the jobs published on the message bus into <see cref="JobsState"/>: progress ticks
/// become active jobs, completions move them to the Recent list. The messaging service finds and
/// configures this class itself, as it does every <see cref="IMessageSubscriber"/> in the app.
/// </summary>
public sealed class JobProgressSubscriber : IMessageSubscriber
{
    private readonly JobsState _jobs;

    public JobProgressSubscriber(JobsState jobs) => _jobs = jobs;

    public void Configure(IMessageRegistrar registrar)
    {
        registrar
            .On<JobProgressMessage>((m, _) => _jobs.UpdateProgress(new ActiveJob
            {
                JobId = m.JobId,
                JobType = m.JobType,
                DriveId = m.DriveId ?? "",
                SiteId = m.SiteId ?? "",
                SiteName = m.SiteName ?? "",
                LibraryName = m.LibraryName ?? "",
                Status = m.Status,
                Progress = m.Progress,
                EstimatedTotal = m.EstimatedTotal,
                Message = m.Message ?? "",
                Silent = m.Silent,
                BytesTransferred = m.BytesTransferred,
                TotalBytes = m.TotalBytes,
                IsMetadataScan = m.IsMetadataScan,
                Rate = m.Rate,
                EtaSeconds = m.EtaSeconds,
                Unit = m.Unit,
            }))
            .On<JobCompleteMessage>((m, _) => _jobs.Complete(new CompletedJob
            {
                JobId = m.JobId,
                JobType = m.JobType,
                DriveId = m.DriveId ?? "",
                SiteName = m.SiteName ?? "",
                LibraryName = m.LibraryName ?? "",
                Status = m.Status,
                FinalCount = m.FinalCount,
                Error = m.Error,
            }));
    }
}
