namespace FenneRia.Common.Models.Search;

/// <summary>
/// Buckets instead of raw values keep telemetry coarse; new buckets must go at the end because
/// there is no string converter.
/// </summary>
public enum SearchDurationBucket
{
    UnderOneHundredMs,
    UnderOneSecond,
    UnderFiveSeconds,
    FiveSecondsOrMore
}

public enum SearchErrorCategory
{
    None,
    Partial,
    Failed,
    // Longer names of the same categories.
    Failure = Failed,
    PartialResult = Partial,
    GraphThrottled = 3,
    SqlUnavailable = 4,
    Unknown = 5
}

/// <summary>
/// Ranges are inclusive and contiguous, so every count from zero upward falls in exactly one
/// bucket.
/// </summary>
public enum SearchResultCountBucket
{
    Zero,
    OneToTen,
    ElevenToFifty,
    FiftyOneToTwoHundred,
    MoreThanTwoHundred
}

public enum SearchScope
{
    CurrentFolder,
    CurrentLibrary,
    CurrentSite,
    SelectedSites,
    AllLoadedSites,
    // Names the search UI and services use for the same scopes.
    Folder = CurrentFolder,
    ThisFolder = CurrentFolder,
    Library = CurrentLibrary,
    Site = CurrentSite,
    Selected = SelectedSites,
    CustomSelection = SelectedSites,
    All = AllLoadedSites,
    AllSites = AllLoadedSites,
    AllIndexed = AllLoadedSites,
    Tenant = AllLoadedSites,
    RecycleBinOnly = 5,
    StorageOnly = 6
}

public enum SearchSurface
{
    Files,
    RecycleBin,
    Storage,
    // Names the search UI and Connect use for the same surfaces.
    Explore = Files,
    Explorer = Files,
    FileBrowser = Files,
    Search = Files,
    Deleted = RecycleBin,
    Analysis = Storage,
    CollectionBrowse = Storage
}

public enum SearchTelemetryFeature
{
    ContextSearch,
    AdvancedSearch,
    Bar,
    FileManagerResultsGrid
}
