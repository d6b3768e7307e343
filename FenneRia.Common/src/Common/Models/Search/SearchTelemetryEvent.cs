namespace FenneRia.Common.Models.Search;

/// <summary>
/// Privacy-safe search telemetry event.
/// Designed for low-cardinality buckets and explicit booleans.
/// </summary>
public sealed record SearchTelemetryEvent
{
    /// <summary>
    /// Result counts above this threshold are reported as MoreThanTwoHundred.
    /// </summary>
    public const int TooManyResultsThreshold = 200;

    public required SearchTelemetryFeature Feature { get; init; }

    public required SearchScope ScopeType { get; init; }

    public required SearchResultCountBucket ResultCountBucket { get; init; }

    public required SearchDurationBucket DurationBucket { get; init; }

    public required SearchErrorCategory ErrorCategory { get; init; }

    public required bool AdvancedSearchOpened { get; init; }

    public required bool ActionTaken { get; init; }

    /// <summary>
    /// Buckets a raw result count into anonymous, stable categories.
    /// </summary>
    public static SearchResultCountBucket BucketResultCount(int count)
    {
        // Zero and negative counts both map to Zero, so an invalid count never gets a bucket of
        // its own.
        if (count <= 0) return SearchResultCountBucket.Zero;
        if (count <= 10) return SearchResultCountBucket.OneToTen;
        if (count <= 50) return SearchResultCountBucket.ElevenToFifty;
        // The threshold is inclusive: 200 reports FiftyOneToTwoHundred, and 201 reports
        // MoreThanTwoHundred.
        if (count <= TooManyResultsThreshold) return SearchResultCountBucket.FiftyOneToTwoHundred;
        return SearchResultCountBucket.MoreThanTwoHundred;
    }

    /// <summary>
    /// Buckets a raw duration into anonymous, stable categories.
    /// </summary>
    public static SearchDurationBucket BucketDuration(TimeSpan duration)
    {
        // The upper bounds are exclusive, so exactly 100 ms reports UnderOneSecond and exactly 5 s
        // reports FiveSecondsOrMore. Negative durations report UnderOneHundredMs.
        if (duration < TimeSpan.FromMilliseconds(100)) return SearchDurationBucket.UnderOneHundredMs;
        if (duration < TimeSpan.FromSeconds(1)) return SearchDurationBucket.UnderOneSecond;
        if (duration < TimeSpan.FromSeconds(5)) return SearchDurationBucket.UnderFiveSeconds;
        return SearchDurationBucket.FiveSecondsOrMore;
    }
}
