/*
 * Declares the file-manager search contract: it runs a search for criteria within a context,
 * optionally reporting progress, and offers suggestions for a value still being typed, plus recent
 * searches read and saved per surface.
 */
using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

public interface IFileManagerSearchService
{
    ValueTask<SearchResultSet> SearchAsync(
        SearchCriteria criteria,
        SearchContext context,
        CancellationToken cancellationToken,
        IProgress<SearchProgress> progress = null);

    /// <summary>
    /// Synchronous, and takes the same criteria and context pair as SearchAsync.
    /// </summary>
    int ResolveTargetCount(SearchCriteria criteria, SearchContext context);

    /// <summary>
    /// Suggestions for an in-progress criteria value.
    /// </summary>
    ValueTask<IReadOnlyList<SearchSuggestion>> GetSuggestionsAsync(
        SearchSuggestionContext context,
        CancellationToken cancellationToken);

    /// <summary>
    /// Recent searches are read back per surface, but saved from the criteria alone.
    /// </summary>
    ValueTask<IReadOnlyList<RecentSearch>> GetRecentSearchesAsync(
        SearchSurface surface,
        CancellationToken cancellationToken = default);

    ValueTask SaveRecentSearchAsync(
        SearchCriteria criteria,
        CancellationToken cancellationToken = default);
}
