/*
 * Holds recent search results in memory by search id, capped at eight entries. Every read and
 * write takes one lock, and a newest-first list of ids picks which entry to evict.
 */
using System.Collections.Concurrent;
using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

public sealed class SearchResultsStore : ISearchResultsStore
{
    private const int MaxEntries = 8;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, SearchResultSet> _byId = new();
    private readonly LinkedList<Guid> _writeOrder = new();

    public void Set(Guid searchId, SearchResultSet result)
    {
        lock (_gate)
        {
            // Rewriting an id moves it to the front rather than listing it twice, so the list and
            // dictionary stay the same size.
            if (_byId.ContainsKey(searchId))
                _writeOrder.Remove(searchId);

            _byId[searchId] = result;
            _writeOrder.AddFirst(searchId);

            // A ninth distinct id evicts the earliest-written one, since reads never reorder the
            // list.
            while (_writeOrder.Count > MaxEntries)
            {
                var evicted = _writeOrder.Last!.Value;
                _writeOrder.RemoveLast();
                _byId.Remove(evicted);
            }
        }
    }

    public bool TryGet(Guid searchId, out SearchResultSet result)
    {
        lock (_gate)
        {
            return _byId.TryGetValue(searchId, out result!);
        }
    }
}
