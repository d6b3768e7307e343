using FenneRia.Common.Models.Scan;

namespace FenneRia.Common.Models.Search;

/// <summary>
/// Everything a file search asks for. Null bounds and empty lists mean "no filter"; the Selected*
/// lists apply to the selected-sites scope only.
/// </summary>
public sealed record SearchCriteria
{
    public string QueryText { get; set; } = "";
    public SearchSurface Surface { get; set; }
    public SearchScope Scope { get; set; }
    public List<string> SelectedSiteIds { get; set; } = new();
    /// <summary>Drive ids; empty means every library of the selected sites.</summary>
    public List<string> SelectedLibraryIds { get; set; } = new();
    /// <summary>Extensions without the dot; empty means every type.</summary>
    public List<string> FileTypes { get; set; } = new();
    public bool IncludeFiles { get; set; } = true;
    public bool IncludeFolders { get; set; } = true;
    public long? MinSizeBytes { get; set; }
    public long? MaxSizeBytes { get; set; }
    public DateTimeOffset? ModifiedAfter { get; set; }
    public DateTimeOffset? ModifiedBefore { get; set; }
    public DateTimeOffset? CreatedAfter { get; set; }
    public DateTimeOffset? CreatedBefore { get; set; }
    public string? PathContains { get; set; }
    public string? OwnerOrModifiedBy { get; set; }
    public bool LargeFilesOnly { get; set; }
    public bool StaleFilesOnly { get; set; }
    public bool EmptyFoldersOnly { get; set; }
    public bool PossibleDuplicatesOnly { get; set; }
}

/// <summary>Where the user is when a search starts; the scopes that mean "here" resolve against it.</summary>
public sealed class SearchContext
{
    public string? CurrentSiteId { get; set; }
    public string? CurrentDriveId { get; set; }
    public string? CurrentLibraryId { get; set; }
    public string? CurrentScopePath { get; set; }
}

/// <summary>One hit, from a drive's index or from a site's recycle bin (IsDeleted).</summary>
public sealed record SearchResultItem
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Display path: site, library and parent folder.</summary>
    public string? Location { get; set; }
    public string? SiteId { get; set; }
    public string? SiteName { get; set; }
    public string? LibraryId { get; set; }
    public string? LibraryName { get; set; }
    public string? DriveId { get; set; }
    public string? DriveItemId { get; set; }
    public string? WebUrl { get; set; }
    public string? ParentPath { get; set; }
    public string? Extension { get; set; }
    /// <summary>Null for folders, whose size the index does not know.</summary>
    public long? SizeBytes { get; set; }
    public DateTimeOffset? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public DateTimeOffset? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public bool IsFolder { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsDuplicateCandidate { get; set; }
    public int? DuplicateCandidateGroupId { get; set; }
}

/// <summary>
/// The hits of one search. IsPartial is set when some targets failed (PartialReason says which),
/// and CoverageWarnings lists targets whose index could not be used.
/// </summary>
public sealed class SearchResultSet
{
    public Guid SearchId { get; set; }
    public SearchCriteria Criteria { get; set; } = new();
    public IReadOnlyList<SearchResultItem> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public bool IsPartial { get; set; }
    public string? PartialReason { get; set; }
    public bool ResultCapReached { get; set; }
    public IReadOnlyList<ScanTargetError> CoverageWarnings { get; set; } = [];
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset CompletedAt { get; set; }
}

/// <summary>Targets searched so far out of all targets of a multi-target search.</summary>
public sealed record SearchProgress(int Completed, int Total);

/// <summary>A search the user ran before, kept per surface.</summary>
public sealed class RecentSearch
{
    public string Label { get; set; } = "";
    public SearchCriteria Criteria { get; set; } = new();
    public DateTimeOffset LastUsedAt { get; set; }
}

/// <summary>A suggested query. Suggestions are not offered yet; the type only fixes the contract.</summary>
public sealed class SearchSuggestion
{
}

/// <summary>What a suggestion request is asked for. See <see cref="SearchSuggestion"/>.</summary>
public sealed class SearchSuggestionContext
{
}
