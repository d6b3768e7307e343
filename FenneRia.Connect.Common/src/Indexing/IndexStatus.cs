/*
 * Immutable records carry per-drive index health, item counts and errors, a list of those
 * statuses, and a reference to an index job that may already be running.
 */
using System.Text.Json.Serialization;
using FenneRia.Connect.Common.Catalog;

namespace FenneRia.Connect.Common.Indexing;

public sealed record IndexStatus(
    string DriveId,
    IndexHealth Health,
    int? ItemCount,
    DateTimeOffset? LastIndexedAt,
    string? LastErrorCategory,
    bool IsComplete);

public sealed record IndexStatusRequest(string? DriveId = null);

public sealed record IndexStatusResponse(IReadOnlyList<IndexStatus> Statuses);

public sealed record IndexJobRef(
    string JobId,
    string DriveId,
    string SiteName,
    string LibraryName,
    bool AlreadyRunning);
