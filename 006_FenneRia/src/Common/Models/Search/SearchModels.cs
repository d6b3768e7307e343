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
    Failed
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
    AllLoadedSites
}

public enum SearchSurface
{
    Files,
    RecycleBin,
    Storage
}

public enum SearchTelemetryFeature
{
    ContextSearch,
    AdvancedSearch
}
