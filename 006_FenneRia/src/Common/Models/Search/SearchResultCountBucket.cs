namespace FenneRia.Common.Models.Search;

/// <summary>
/// Predefined buckets for result counts to ensure extreme anonymization.
/// </summary>
public enum SearchResultCountBucket
{
    /// <summary>
    /// Members take implicit integers, so inserting or reordering them changes stored values.
    /// </summary>
    Zero,
    OneToTen,
    ElevenToFifty,
    FiftyOneToTwoHundred,
    MoreThanTwoHundred
}
