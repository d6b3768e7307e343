/*
 * Stores result sets and reads them back by their search Guid.
 */
using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

public interface ISearchResultsStore
{
    void Set(Guid searchId, SearchResultSet result);
    bool TryGet(Guid searchId, out SearchResultSet result);
}
