/*
 * Declares a single search operation that takes a SearchRequest and returns a SearchResponse.
 */
using FenneRia.Connect.Common.Search;
namespace FenneRia.Connect.Common;
public interface ISearchCapability
{
    Task<CapabilityResult<SearchResponse>> SearchAsync(SearchRequest request, CapabilityContext context, CancellationToken cancellationToken);
}
