/*
 * Supplies preset advanced search criteria: storage with the large and stale filters set,
 * recycle-bin scope, or null for no preset.
 */
using FenneRia.Common.Models.Search;

namespace FenneRia.Components.FileManager.Search;

public static class AdvancedSearchPrefills
{
    public static SearchCriteria? StorageLargeAndStale() => new()
    {
        Surface = SearchSurface.Storage,
        Scope = SearchScope.StorageOnly,
        LargeFilesOnly = true,
        StaleFilesOnly = true
    };

    public static SearchCriteria? RecycleBinDeletedItems() => new()
    {
        Surface = SearchSurface.RecycleBin,
        Scope = SearchScope.RecycleBinOnly
    };

    public static SearchCriteria? ToolbarNoPrefill() => null;
}
