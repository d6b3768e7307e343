/*
 * Holds the site report payload, a site entry with a lazily loaded library list, and the stale
 * content result. SiteWithAccess keeps the loader and the current Lazy wrapper side by side.
 * AttachLibraryLoader installs both, Libraries runs the loader once on first read, and
 * InvalidateLibraries swaps in a fresh wrapper so the next read loads again.
 */
namespace FenneRia.Models;

public class SiteReportResult
{
    public long TotalSize { get; set; }
    public int FileCount { get; set; }
    public int FolderCount { get; set; }
    public long RecycleBinSize { get; set; }
    public int RecycleBinCount { get; set; }
    public long AvgFileSize { get; set; }

    public object TreemapData { get; set; }
    public object ByExtension { get; set; } = new List<object>();
    public object LargestFolders { get; set; } = new List<object>();
    public object StaleContent { get; set; }
    public object NamingIssues { get; set; }
    public object MetadataQuality { get; set; }
}

public class SiteWithAccess
{
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    /// <summary>
    /// Before any loader is attached the field is null and an empty list comes back; Volatile.Read
    /// pairs with the Volatile.Write calls below so a reader sees a fully built wrapper.
    /// </summary>
    public IReadOnlyList<LibraryRef> Libraries => Volatile.Read(ref _libraries)?.Value ?? [];
    public bool HasAccess { get; set; }

    private Func<IReadOnlyList<LibraryRef>> _libraryLoader;
    private Lazy<IReadOnlyList<LibraryRef>> _libraries;

    public void AttachLibraryLoader(Func<IReadOnlyList<LibraryRef>> loader)
    {
        _libraryLoader = loader;
        // ExecutionAndPublication lets only one thread run the loader; an exception it throws is
        // cached and rethrown on each read until the wrapper is replaced.
        Volatile.Write(ref _libraries, new Lazy<IReadOnlyList<LibraryRef>>(loader, LazyThreadSafetyMode.ExecutionAndPublication));
    }

    public void InvalidateLibraries()
    {
        if (_libraryLoader is null) return;
        Volatile.Write(ref _libraries, new Lazy<IReadOnlyList<LibraryRef>>(_libraryLoader, LazyThreadSafetyMode.ExecutionAndPublication));
    }
}

public class StaleContentResult
{
    public int StaleFileCount { get; set; }
    public long StaleFileSize { get; set; }
    public int AgingFileCount { get; set; }
    public long AgingFileSize { get; set; }
    public List<AgeBucket> AgeBuckets { get; set; } = new();
    public List<StaleFile> StalestFiles { get; set; } = new();
}
