using System;

namespace FenneRia.Connect.Common.Indexing;

/// <summary>
/// Detailed status for a family A indexing job, including terminal state and actionable failure text.
/// </summary>
public sealed record JobStatusDetail(
    string JobId,
    JobState State,
    bool IsTerminal,
    int PercentComplete,
    string? Message,
    string DriveId,
    string? SiteName,
    string? LibraryName,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    string? Error,
    int? ItemsIndexed);
