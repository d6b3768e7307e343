using FenneRia.Models;

namespace FenneRia.State;

/// <summary>
/// Currently selected item(s) in the file list. Owned here so that HierarchyView /
/// TabValet (and the file-list pages) no longer hold their own AppState.OnChange
/// subscription just to mirror this value. Persisted across window reloads as
/// the lightweight <see cref="SelectedItemIds"/>.
/// </summary>
public sealed class SelectionState
{
    private IReadOnlyList<DriveItemInfo> _selectedItems = [];
    private IReadOnlyCollection<string> _selectedItemIds = [];

    public event Action? OnChange;

    /// <summary>
    /// This is null both when nothing is selected and when several items are; after RestoreIds it
    /// is null even though ids are selected.
    /// </summary>
    public DriveItemInfo? SelectedItem => _selectedItems.Count == 1 ? _selectedItems[0] : null;

    public IReadOnlyList<DriveItemInfo> SelectedItems => _selectedItems;

    public IReadOnlyCollection<string> SelectedItemIds => _selectedItemIds;

    public void Select(DriveItemInfo? item)
    {
        // Items and ids are replaced together so that the two lists always match in count and
        // order.
        _selectedItems = item is null ? [] : [item];
        _selectedItemIds = item is null ? [] : [item.Id];
        OnChange?.Invoke();
    }

    public void SelectMany(IEnumerable<DriveItemInfo> items)
    {
        // The first item for each Id is kept, in input order; null entries are dropped, and the
        // input is enumerated only once.
        var distinct = items
            .Where(item => item is not null)
            .DistinctBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        _selectedItems = distinct;
        _selectedItemIds = distinct.Select(item => item.Id).ToArray();
        OnChange?.Invoke();
    }

    // Restores persisted selection identity without materializing metadata during startup.
    // Columns request only missing metadata, on demand, when a selected item becomes visible.
    public void RestoreIds(IEnumerable<string> itemIds)
    {
        // Blank ids are dropped, and duplicates are removed ordinally, matching SelectMany.
        string[] ids = itemIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        // Items are left empty while ids are present, so SelectedItems and SelectedItemIds can
        // differ in count here.
        _selectedItems = [];
        _selectedItemIds = ids;
        OnChange?.Invoke();
    }

    public void Clear() => Select(null);
}
