/*
 * Runs a search inline or queues it as a background job. Tenant or custom-selection scopes that
 * resolve to two or more targets get a fresh search id and a queued SearchJob that holds the
 * results store. All other searches run at once, and their results come back directly.
 */
using FenneRia.Common.Models.Search;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Search;

public sealed class SearchDispatcher : ISearchDispatcher
{
    private const int MinTargetCountForBackgroundJob = 2;

    private readonly IFileManagerSearchService _searchService;
    private readonly IJobService _jobService;
    private readonly ISearchResultsStore _store;

    public SearchDispatcher(
        IFileManagerSearchService searchService,
        IJobService jobService,
        ISearchResultsStore store)
    {
        _searchService = searchService;
        _jobService = jobService;
        _store = store;
    }

    public async Task<SearchDispatchResult> DispatchAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken)
    {
        var isMultiTarget = criteria.Scope is SearchScope.Tenant or SearchScope.CustomSelection;
        // The target count is resolved only for multi-target scopes. For example, a custom
        // selection that resolves to one target still runs inline.
        if (isMultiTarget && _searchService.ResolveTargetCount(criteria, context) >= MinTargetCountForBackgroundJob)
        {
            var searchId = Guid.NewGuid();
            var job = new SearchJob(_searchService, criteria, context, _store, searchId);
            var jobIds = await _jobService.QueueJobsAsync([job]).ConfigureAwait(false);
            // The caller gets the search id before any results exist, and the queued job was built
            // with that same id and store.
            return new SearchDispatchResult(IsBroadJob: true, SearchId: searchId, JobId: jobIds.FirstOrDefault(), Result: null);
        }

        var results = await _searchService.SearchAsync(criteria, context, cancellationToken).ConfigureAwait(false);
        return new SearchDispatchResult(IsBroadJob: false, SearchId: results.SearchId, JobId: null, Result: results);
    }
}
