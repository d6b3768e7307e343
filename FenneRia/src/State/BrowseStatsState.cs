namespace FenneRia.State;

/// <summary>
/// Holds the current folder's loaded-item counts so the StatusBar can render the
/// "N item(s) loaded / N file(s) / N folder(s) / total size" footer. Null until
/// the browser finishes loading; cleared on folder change.
/// </summary>
public sealed class BrowseStatsState
{
    public int? ItemCount { get; private set; }
    public int? FolderCount { get; private set; }
    public int? FileCount { get; private set; }
    public long? TotalSize { get; private set; }

    public event Action? OnChange;

    /// <summary>
    /// Sets all four counts together and always notifies, so the footer never mixes old and new
    /// numbers.
    /// </summary>
    public void Set(int items, int folders, int files, long totalSize)
    {
        ItemCount = items;
        FolderCount = folders;
        FileCount = files;
        TotalSize = totalSize;
        Notify();
    }

    /// <summary>
    /// Every count becomes null, the same as before the first load. This notifies even when the
    /// counts are already clear.
    /// </summary>
    public void Clear()
    {
        ItemCount = null;
        FolderCount = null;
        FileCount = null;
        TotalSize = null;
        Notify();
    }

    private void Notify() => OnChange?.Invoke();
}
