/*
 * Keeps browsed drive item lists as snapshots keyed by tab, drive, path and item id, with every
 * read and write done under one lock. Callers store a listing, read it back with TryGet, and drop
 * one tab's entries with RemoveTab or all of them with Clear.
 */
using FenneRia.Models;

namespace FenneRia.State;

public sealed class WorkspaceBrowseSnapshotCache
{
    private readonly object _gate = new();
    private readonly Dictionary<SnapshotKey, IReadOnlyList<DriveItemInfo>> _snapshots = new();

    public void Store(SnapshotKey key, IReadOnlyList<DriveItemInfo> items)
    {
        // The list is copied with ToArray, so later changes to the caller's list do not change the
        // stored snapshot; storing under an existing key replaces it.
        lock (_gate)
            _snapshots[key] = items.ToArray();
    }

    public bool TryGet(SnapshotKey key, out IReadOnlyList<DriveItemInfo> items)
    {
        lock (_gate)
            if (_snapshots.TryGetValue(key, out var found))
            {
                items = found;
                return true;
            }

        // On a miss the out value is an empty array rather than null.
        items = Array.Empty<DriveItemInfo>();
        return false;
    }

    public void RemoveTab(Guid tabId)
    {
        lock (_gate)
            foreach (var key in _snapshots.Keys.Where(key => key.TabId == tabId).ToArray())
                _snapshots.Remove(key);
    }

    public void Clear()
    {
        lock (_gate)
            _snapshots.Clear();
    }

    public readonly record struct SnapshotKey(Guid TabId, string DriveId, string Path, string? ItemId);
}
