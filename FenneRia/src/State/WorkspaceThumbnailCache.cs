/*
 * Caches thumbnail URL lookups by key. Each entry is a lazily started load task, so concurrent
 * callers for one key share a single load. One lock guards the dictionary and the LRU list
 * together. Each access moves the key to the recent end and evicts the oldest entries beyond 512.
 * Loads run under a semaphore allowing six at once.
 */
using System.Collections.Concurrent;

namespace FenneRia.State;

/// <summary>
/// Session-scoped retrieval and admission cache for Microsoft Drive thumbnails.
/// The cache is not persisted and is never shared across authenticated identities.
/// </summary>
public sealed class WorkspaceThumbnailCache
{
    private const int Capacity = 512;
    private const int MaxConcurrentLoads = 6;
    private readonly object _gate = new();
    private readonly Dictionary<ThumbnailCacheKey, Lazy<Task<ThumbnailUrls>>> _entries = new();
    private readonly LinkedList<ThumbnailCacheKey> _lru = new();
    private readonly SemaphoreSlim _loadSlots = new(MaxConcurrentLoads, MaxConcurrentLoads);

    public async Task<ThumbnailUrls> GetOrLoadAsync(
        ThumbnailCacheKey key,
        Func<CancellationToken, Task<ThumbnailUrls>> loader,
        CancellationToken cancellationToken)
    {
        Lazy<Task<ThumbnailUrls>> entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out entry!))
            {
                // The loader and token of the caller that creates the entry drive the shared load;
                // later callers for the key only await it.
                entry = new Lazy<Task<ThumbnailUrls>>(
                    () => LoadBoundedAsync(loader, cancellationToken),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                _entries[key] = entry;
            }
            Touch(key);
            // Touch runs first, so the current key is newest and survives; with 513 entries only
            // the oldest is evicted.
            Trim();
        }

        try
        {
            // Value is read outside the lock, so starting a load never holds _gate, and WaitAsync
            // lets each caller stop on its own token.
            return await entry.Value.WaitAsync(cancellationToken);
        }
        catch
        {
            lock (_gate)
            {
                // Only the entry this call awaited is removed, so a newer entry under the same key
                // is kept and a later call can retry.
                if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                {
                    _entries.Remove(key);
                    _lru.Remove(key);
                }
            }
            throw;
        }
    }

    private async Task<ThumbnailUrls> LoadBoundedAsync(
        Func<CancellationToken, Task<ThumbnailUrls>> loader,
        CancellationToken cancellationToken)
    {
        await _loadSlots.WaitAsync(cancellationToken);
        try
        {
            return await loader(cancellationToken);
        }
        finally
        {
            _loadSlots.Release();
        }
    }

    private void Touch(ThumbnailCacheKey key)
    {
        // Remove by value searches the list linearly.
        _lru.Remove(key);
        _lru.AddLast(key);
    }

    private void Trim()
    {
        while (_entries.Count > Capacity && _lru.First is { } oldest)
        {
            _lru.RemoveFirst();
            _entries.Remove(oldest.Value);
        }
    }

    public sealed record ThumbnailCacheKey(
        string TenantId,
        string DriveId,
        string ItemId,
        string ContentVersion);

    public sealed record ThumbnailUrls(string? Small, string? Medium, string? Large);
}
