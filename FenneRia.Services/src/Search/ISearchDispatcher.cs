using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

/// <summary>
/// Runs a search off the caller's path.
/// </summary>
public interface ISearchDispatcher
{
    /// <summary>
    /// Background dispatch of a search.
    /// </summary>
    Task<SearchDispatchResult> DispatchAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken);
}
