namespace FenneRia.Messaging;

/// <summary>Periodic progress update published by a job executor.</summary>
public sealed record JobProgressMessage(
    string JobId,
    string JobType,
    string? DriveId,
    string? SiteId,
    string SiteName,
    string LibraryName,
    string Status,
    int Progress,
    int? EstimatedTotal,
    string? Message,
    bool Silent,
    // Optional byte-progress fields; left null by jobs that only count items.
    long? BytesTransferred = null,
    long? TotalBytes = null,
    // True when this progress tick belongs to a metadata / count sweep
    // rather than a byte transfer.
    bool IsMetadataScan = false,
    // Transfer rate in bytes per second, if known.
    double? Rate = null,
    // Estimated seconds remaining for the current run, if known.
    int? EtaSeconds = null,
    // Display unit for the count; null when the publisher does not set one.
    string? Unit = null) : IJobMessage, IMessage;

/// <summary>Terminal state update published by a job executor.</summary>
public sealed record JobCompleteMessage(
    string JobId,
    string JobType,
    string? DriveId,
    string? SiteName,
    string? LibraryName,
    string Status,
    int? FinalCount,
    string? Error) : IJobMessage, IMessage;
