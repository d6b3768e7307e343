/*
 * Immutable records describing a search request with its filters and paging, the rows a search
 * returns, and per-drive records for unindexed targets and index coverage warnings.
 */
namespace FenneRia.Connect.Common.Search;

/// <summary>
/// Every property has a default, so an object initializer sets only the filters it needs; a null
/// bound or empty list means that value was not given.
/// </summary>
public sealed record SearchRequest
{
    public string Query { get; init; } = string.Empty;
    public SearchScope Scope { get; init; } = SearchScope.AllIndexed;
    public IReadOnlyList<string> SiteIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> DriveIds { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> FileTypes { get; init; } = Array.Empty<string>();
    public long? MinSizeBytes { get; init; }
    public long? MaxSizeBytes { get; init; }
    public DateTimeOffset? ModifiedAfter { get; init; }
    public DateTimeOffset? ModifiedBefore { get; init; }
    public DateTimeOffset? CreatedAfter { get; init; }
    public DateTimeOffset? CreatedBefore { get; init; }
    public string? Owner { get; init; }
    public string? PathContains { get; init; }
    /// <summary>
    /// Both flags start true, so files and folders are both requested unless one is turned off.
    /// </summary>
    public bool IncludeFiles { get; init; } = true;
    public bool IncludeFolders { get; init; } = true;
    /// <summary>
    /// Each request that does not set a page gets its own PageRequest, constructed with 50.
    /// </summary>
    public PageRequest Page { get; init; } = new(50);
    public bool RefreshUnindexed { get; init; }
}

public sealed record SearchRow(
    string Id,
    string Name,
    string? SiteName,
    string? LibraryName,
    string Path,
    long? SizeBytes,
    DateTimeOffset? ModifiedAt,
    string? ModifiedBy,
    bool IsFolder,
    string? WebUrl);

public sealed record UnindexedTarget(
    string DriveId,
    string? SiteName,
    string? LibraryName);

/// <summary>
/// LastSuccessfulScanAt is nullable, so a warning can be raised for a drive with no recorded
/// successful scan.
/// </summary>
public sealed record IndexCoverageWarning(
    string DriveId,
    string Category,
    DateTimeOffset? LastSuccessfulScanAt);
