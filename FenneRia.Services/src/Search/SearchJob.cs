/*
 * Runs a broad search as a queued background job. ExecuteAsync calls the search service with a
 * progress reporter that forwards each per-site report to the job context under a lock, then
 * stores the finished results under the search id given at construction. ToRequestJson describes
 * the request by scope and surface, adding the selected site count only for tenant scope.
 */
using System.Text.Json;
using FenneRia.Common.Models.Search;
using FenneRia.Models;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Search;

public sealed class SearchJob : IJob
{
    private readonly IFileManagerSearchService _searchService;
    private readonly SearchCriteria _criteria;
    private readonly SearchContext _context;
    private readonly ISearchResultsStore _store;
    private readonly Guid _searchId;
    private readonly object _progressGate = new();

    public SearchJob(
        IFileManagerSearchService searchService,
        SearchCriteria criteria,
        SearchContext context,
        ISearchResultsStore store,
        Guid searchId)
    {
        _searchService = searchService;
        _criteria = criteria;
        _context = context;
        _store = store;
        _searchId = searchId;
    }

    public JobType Type => JobType.BroadSearch;
    public string DriveId => string.Empty;
    public bool Silent => false;
    public JobProgressKind ProgressType => JobProgressKind.Bar;

    /// <summary>
    /// A tenant search with three selected sites serializes siteCount as 3; any other scope sets it
    /// to null.
    /// </summary>
    public string ToRequestJson() => JsonSerializer.Serialize(new
    {
        scope = _criteria.Scope.ToString(),
        surface = _criteria.Surface.ToString(),
        siteCount = _criteria.Scope == SearchScope.Tenant ? (int?)_criteria.SelectedSiteIds.Count : null
    });

    public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
    {
        var progress = new SearchProgressReporter(p =>
        {
            // Progress may be reported from several sites at once, so reports to the job context
            // are serialized.
            lock (_progressGate)
            {
                // Each report advances the bar by one site and refreshes the estimated total from
                // the report, so with five sites the third report reads "3 of 5 complete".
                ctx.Report(new JobProgress(
                    Increment: 1,
                    Unit: "sites",
                    EstimatedTotal: p.Total,
                    Message: $"Searching selected sites · {p.Completed} of {p.Total} complete"));
            }
        });

        // Results reach the store only after every site finishes; a cancelled or failing search
        // stores nothing for this id.
        var results = await _searchService.SearchAsync(_criteria, _context, ct, progress).ConfigureAwait(false);
        _store.Set(_searchId, results);
    }

    /// <summary>
    /// Calls the handler directly on whichever thread reports, which is why the handler takes the
    /// lock itself.
    /// </summary>
    private sealed class SearchProgressReporter : IProgress<SearchProgress>
    {
        private readonly Action<SearchProgress> _handler;

        public SearchProgressReporter(Action<SearchProgress> handler) => _handler = handler;

        public void Report(SearchProgress value) => _handler(value);
    }
}
