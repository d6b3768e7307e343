/*
 * Answers a search request from the locally indexed library data by validating it, checking
 * policy, translating it into search-service criteria and paging the results in memory.
 * SearchAsync runs the steps in a fixed order: authorization, cursor and argument checks, the
 * refusal of unfiltered queries, criteria building, per-site and per-drive authorization, and only
 * then the query. Before the query it works out which in-scope drives have no root index. Those
 * drives are reported back with the page and, if the caller asks, queued for refresh through a
 * refresh service that the capability creates for itself.
 */
using FenneRia.Connect.Common;
using FenneRia.Connect.Common.Indexing;
using FenneRia.Connect.Common.Search;
using FenneRia.Connect.Core.Policy;
using FenneRia.Models;
using FenneRia.Common.Models.Search;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Search;
using Microsoft.Extensions.Logging;
using SearchScope = FenneRia.Connect.Common.Search.SearchScope;
using FileManagerSearchScope = FenneRia.Common.Models.Search.SearchScope;
using SearchResponse = FenneRia.Connect.Common.Search.SearchResponse;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>Search contract over the indexed DB only; never a live Graph scan.</summary>
public sealed class SearchCapability : ISearchCapability
{
    private readonly IFileManagerSearchService _search;
    private readonly ISiteRepository _sites;
    private readonly IDriveIndexRepository _index;
    private readonly ICapabilityPolicy _policy;
    private readonly IndexRefreshService _refresh;
    private readonly ILogger<SearchCapability> _logger;

    public SearchCapability(IFileManagerSearchService search, ISiteRepository sites,
        IDriveIndexRepository index, ICapabilityPolicy policy, ISiteScanService scans,
        ILogger<SearchCapability> logger)
    {
        _search = search;
        _sites = sites;
        _index = index;
        _policy = policy;
        // The refresh service is created here rather than injected, and it shares the site
        // repository and logger given to this capability.
        _refresh = new IndexRefreshService(scans, sites, logger);
        _logger = logger;
    }

    public async Task<CapabilityResult<SearchResponse>> SearchAsync(SearchRequest request,
        CapabilityContext context, CancellationToken cancellationToken)
    {
        // Authorization runs before any input is inspected, so a denied caller gets the policy
        // error even when the request is also malformed.
        var denied = _policy.Authorize(RiskClass.ReadOnly, context);
        if (denied != null) return CapabilityResult<SearchResponse>.Fail(denied);
        // The decoded offset is kept until Project, where it picks the first row of the page.
        if (!PageCursor.TryDecode(request.Page.Cursor, out var offset))
            return CapabilityResult<SearchResponse>.Fail(CapabilityErrorCode.ValidationFailed,
                "cursor is not a continuation token returned by a previous search.");

        if (!request.IncludeFiles && !request.IncludeFolders)
            return CapabilityResult<SearchResponse>.Fail(CapabilityErrorCode.ValidationFailed,
                "includeFiles and includeFolders cannot both be false.");

        var argumentError = ValidateArguments(request);
        if (argumentError != null) return CapabilityResult<SearchResponse>.Fail(argumentError);

        // This runs after ValidateArguments, so an oversized but otherwise empty request gets the
        // length or count error rather than this one.
        if (IsUnfiltered(request))
            return CapabilityResult<SearchResponse>.Fail(CapabilityErrorCode.ValidationFailed,
                "A search across every indexed library needs at least one filter.",
                remediationHint: "Supply a query, or narrow with scope, fileTypes, a size or date range, owner, or pathContains.");

        // A null criteria always comes with a non-null error, which is why the null-forgiving use
        // below is reached only with a built criteria.
        var criteria = BuildCriteria(request, out var scopeError);
        if (scopeError != null) return CapabilityResult<SearchResponse>.Fail(scopeError);

        // In libraries scope these site ids come from the requested drives, so each drive's parent
        // site is authorized as well as the drive itself; the first denial ends the request.
        foreach (var siteId in criteria!.SelectedSiteIds)
        {
            var siteDenied = _policy.AuthorizeSite(siteId, context);
            if (siteDenied != null) return CapabilityResult<SearchResponse>.Fail(siteDenied);
        }
        foreach (var driveId in criteria.SelectedLibraryIds)
        {
            var driveDenied = _policy.AuthorizeDrive(driveId, context);
            if (driveDenied != null) return CapabilityResult<SearchResponse>.Fail(driveDenied);
        }

        // Drives are resolved before the query, so unindexed drives are still reported even if the
        // search returns nothing from them.
        var inScope = ResolveDrives(criteria);
        var indexed = IndexHealthMapper.RootIndexesByDrive(_index);
        var unindexed = inScope.Where(driveId => !indexed.ContainsKey(driveId)).ToList();

        SearchResultSet resultSet;
        try
        {
            resultSet = await _search
                .SearchAsync(criteria, new SearchContext(), cancellationToken, null)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Connect search failed {CorrelationId}", context.CorrelationId);
            return CapabilityResult<SearchResponse>.Fail(CapabilityErrorCode.Unavailable,
                "The local index could not be queried.", retryable: true,
                remediationHint: "Check FenneRia is signed in and the library has been indexed.");
        }

        IReadOnlyList<IndexJobRef> indexJobs = Array.Empty<IndexJobRef>();
        // Refresh is opt-in, and at most the first 25 unindexed drives are queued per call; the
        // second value of the returned tuple is discarded.
        if (request.RefreshUnindexed && unindexed.Count > 0)
            (indexJobs, _) = await _refresh
                .QueueAsync(unindexed.Take(25).ToList(), cancellationToken).ConfigureAwait(false);

        // Each page reruns the full search and slices its items, so the cursor only carries an
        // offset into that result list.
        return CapabilityResult<SearchResponse>.Ok(Project(resultSet, offset, request.Page.Limit, inScope, unindexed, indexJobs));
    }

    /// <summary>A query that keeps everything <c>Default</c> already keeps — all
    /// scope, all types, every other filter cleared — against every indexed
    /// library is a full-tenant result set, the one shape the limits do not
    /// bound. Refuse it rather than paging through it.</summary>
    private static bool IsUnfiltered(SearchRequest request)
        => request.Scope == SearchScope.Default
           && string.IsNullOrWhiteSpace(request.Query) && request.FileTypes.Count == 0
           && request.MinSizeBytes is null && request.MaxSizeBytes is null
           && request.ModifiedAfter is null && request.ModifiedBefore is null
           && request.CreatedAfter is null && request.CreatedBefore is null
           && string.IsNullOrWhiteSpace(request.Owner) && string.IsNullOrWhiteSpace(request.PathContains);

    /// <summary>
    /// Returns the first limit broken: any of the three strings longer than 512 characters, then
    /// any of the three lists with more than 64 entries. Null strings pass.
    /// </summary>
    private static CapabilityError? ValidateArguments(SearchRequest request)
    {
        foreach (var (name, value) in new[]
        {
            ("query", request.Query), ("owner", request.Owner), ("pathContains", request.PathContains),
        })
            if (value is not null && value.Length > 512)
                return new CapabilityError(CapabilityErrorCode.ValidationFailed,
                    $"{name} may be at most {512} characters.");

        foreach (var (name, values) in new[]
        {
            ("siteIds", request.SiteIds), ("driveIds", request.DriveIds), ("fileTypes", request.FileTypes),
        })
            if (values.Count > 64)
                return new CapabilityError(CapabilityErrorCode.ValidationFailed,
                    $"{name} may contain at most {64} entries.");

        return null;
    }

    /// <summary>
    /// Maps the request's scope onto selected site and drive ids; sites scope requires siteIds,
    /// libraries scope requires driveIds, and default selects neither.
    /// </summary>
    private SearchCriteria? BuildCriteria(SearchRequest request, out CapabilityError? error)
    {
        error = null;
        IEnumerable<string> siteIds = Array.Empty<string>();
        IEnumerable<string> driveIds = Array.Empty<string>();

        switch (request.Scope)
        {
            case SearchScope.Sites:
                if (request.SiteIds.Count == 0)
                { error = new CapabilityError(CapabilityErrorCode.ValidationFailed, "siteIds is required when scope is 'sites'."); return null; }
                siteIds = request.SiteIds;
                break;
            case SearchScope.Libraries:
                if (request.DriveIds.Count == 0)
                { error = new CapabilityError(CapabilityErrorCode.ValidationFailed, "driveIds is required when scope is 'libraries'."); return null; }
                driveIds = request.DriveIds;
                // Drives the site repository cannot resolve add no site id here, but they stay in
                // the drive list, so they are still authorized and searched by drive id.
                siteIds = request.DriveIds
                    .Select(driveId => _sites.GetLibrary(driveId)?.SiteId)
                    .Where(siteId => !string.IsNullOrEmpty(siteId))
                    .Select(siteId => siteId!).Distinct(StringComparer.Ordinal);
                break;
            case SearchScope.Default:
                break;
            // Catches enum values outside the three named scopes, for example a number cast into
            // SearchScope.
            default:
                error = new CapabilityError(CapabilityErrorCode.ValidationFailed, "scope is not recognised.");
                return null;
        }

        return new SearchCriteria
        {
            Surface = SearchSurface.Search,
            Scope = request.Scope == SearchScope.Default ? FileManagerSearchScope.AllIndexed : FileManagerSearchScope.Selected,
            QueryText = request.Query,
            FileTypes = request.FileTypes.ToList(),
            MinSizeBytes = request.MinSizeBytes,
            MaxSizeBytes = request.MaxSizeBytes,
            ModifiedAfter = request.ModifiedAfter,
            ModifiedBefore = request.ModifiedBefore,
            CreatedAfter = request.CreatedAfter,
            CreatedBefore = request.CreatedBefore,
            OwnerOrModifiedBy = request.Owner,
            PathContains = request.PathContains,
            IncludeFiles = request.IncludeFiles,
            IncludeFolders = request.IncludeFolders,
            SelectedSiteIds = siteIds.ToList(),
            SelectedLibraryIds = driveIds.ToList(),
        };
    }

    /// <summary>Drives a criteria actually selects, in the same terms the search
    /// service applies them — a selected library, else every library in a selected
    /// site, else the whole index.</summary>
    private List<string> ResolveDrives(SearchCriteria criteria)
    {
        // Selected libraries take precedence, so in libraries scope the derived site ids never
        // widen the drive list.
        if (criteria.SelectedLibraryIds.Count > 0)
            return criteria.SelectedLibraryIds.ToList();
        IEnumerable<LibraryRef> libraries = criteria.SelectedSiteIds.Count > 0
            ? criteria.SelectedSiteIds.SelectMany(siteId => _sites.GetLibraries(siteId))
            : _sites.GetLibraries();
        return libraries.Select(library => library.DriveId).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Builds a label for an unindexed drive, taking the site name from the first element of the
    /// site metadata; both names are null when the drive is not in the site repository.
    /// </summary>
    private UnindexedTarget DescribeUnindexed(string driveId)
    {
        var library = _sites.GetLibrary(driveId);
        var site = library != null
            ? _sites.GetSiteMeta(library.SiteId)
            : null;
        return new UnindexedTarget(driveId, site?.Item1, library?.LibraryName);
    }

    private SearchResponse Project(SearchResultSet resultSet, int offset, int requestedLimit,
        IReadOnlyList<string> inScope, IReadOnlyList<string> unindexed, IReadOnlyList<IndexJobRef> indexJobs)
    {
        // Example: 120 items, offset 100 and a clamped limit of 50 give start 100 and count 20, so
        // next is 120, no cursor is returned and the page is the last one. An offset of 200 gives
        // start 120 and count 0, an empty page with no cursor.
        var limit = PageCursor.ClampLimit(requestedLimit);
        var total = resultSet.Items.Count;
        var start = Math.Min(offset, total);
        var count = Math.Min(limit, total - start);
        var rows = new List<SearchRow>(count);
        for (var i = start; i < start + count; i++)
        {
            var item = resultSet.Items[i];
            rows.Add(new SearchRow(
                new ItemRef(item.DriveId ?? string.Empty, item.DriveItemId ?? item.Id).Key,
                item.Name, item.SiteName, item.LibraryName, item.ParentPath,
                item.SizeBytes, item.ModifiedAt, item.ModifiedBy, item.IsFolder, item.WebUrl));
        }
        var next = start + count;
        return new SearchResponse
        {
            Rows = rows,
            Page = new PageInfo(rows.Count, resultSet.TotalCount, next < total ? PageCursor.Encode(next) : null),
            IsPartial = resultSet.IsPartial,
            PartialReason = resultSet.PartialReason,
            ResultCapReached = resultSet.ResultCapReached,
            CoverageWarnings = resultSet.CoverageWarnings.Select(warning =>
                new IndexCoverageWarning(warning.TargetId, warning.Category.ToString(),
                    IndexHealthMapper.ToOffset(
                        _index.GetDriveScanHealth(warning.TargetId)?.LastSuccessfulScanAt))).ToList(),
            UnindexedTargets = unindexed.Select(DescribeUnindexed).ToList(),
            TargetsInScope = inScope.Count,
            TargetsSearched = inScope.Count - unindexed.Count,
            IndexJobs = indexJobs,
        };
    }
}
