namespace FenneRia.Common.Models.Search;

/// <summary>
/// Predefined buckets for search duration to ensure extreme anonymization.
/// </summary>
public enum SearchDurationBucket
{
    /// <summary>
    /// Members take implicit integers, so inserting or reordering them changes stored values.
    /// </summary>
    UnderOneHundredMs,
    UnderOneSecond,
    UnderFiveSeconds,
    FiveSecondsOrMore
}
