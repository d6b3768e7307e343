using FenneRia.Models;

namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// The service's outcome for one item: the gated value (null when nothing
/// may be written — <c>NeedsReview</c>/<c>Unresolved</c>, or the extractor
/// has no value) plus an honest reason when it is not
/// <see cref="MetadataFillOutcomeStatus.Filled"/>.
/// </summary>
public sealed record MetadataFillOutcome(
    string ItemId,
    string ColumnName,
    string? Value,
    double Confidence,
    MetadataFillOutcomeStatus Status,
    string? Reason);

/// <summary>The outcome of one bounded fill run.</summary>
public sealed record MetadataFillRunResult(
    IReadOnlyList<MetadataFillOutcome> Outcomes,
    bool Blocked,
    string? BlockedFeature,
    bool Cancelled = false)
{
    /// <summary>The nothing-selected result: no run, nothing failed or blocked.</summary>
    public static MetadataFillRunResult Empty { get; } =
        new(Array.Empty<MetadataFillOutcome>(), Blocked: false, BlockedFeature: null, Cancelled: false);

    public static MetadataFillRunResult BlockedBy(string feature) =>
        new(Array.Empty<MetadataFillOutcome>(), Blocked: true, BlockedFeature: feature, Cancelled: false);

    public int Filled => Outcomes.Count(o => o.Status == MetadataFillOutcomeStatus.Filled);
    public int SkippedLowConfidence =>
        Outcomes.Count(o => o.Status == MetadataFillOutcomeStatus.SkippedLowConfidence);
    public int Failed => Outcomes.Count(o => o.Status == MetadataFillOutcomeStatus.Failed);
}
