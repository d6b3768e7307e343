/*
 * Immutable record grouping a job's identifiers, progress, optional estimated total and optional
 * timestamps.
 */
using System;

namespace FenneRia.Services.Services.Orchestration;

/// <summary>
/// Instances compare equal when all nine fields match.
/// </summary>
public sealed record RecoveredJobInfo(
    string JobId,
    string JobType,
    string DriveId,
    string? SiteName,
    string? LibraryName,
    int Progress,
    int? EstimatedTotal,
    DateTime? StartedAt,
    DateTime? LastModifiedUtc);
