namespace FenneRia.Services.Services.Orchestration;

/// <summary>
/// One progress report from a running job (<see cref="IJobContext.Report"/>): how many units
/// were done since the last report, of an estimated total (negative when unknown), with an
/// optional message, checkpoint and byte counts. Durable reports are also written to the job row.
/// </summary>
public sealed record JobProgress(
    int Increment,
    string Unit,
    int EstimatedTotal,
    string? Message,
    bool Durable = false,
    string? Checkpoint = null,
    long? BytesTransferred = null,
    long? TotalBytes = null,
    bool IsPreflight = false);

/// <summary>The scope an umbrella job covers, shown in its site-name slot.</summary>
public static class TaskScopeLabels
{
    public const string Tenant = "Tenant";
    public const string Site = "Site";
}
