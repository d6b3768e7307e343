namespace FenneRia.Services.Services.Comparison;

/// <summary>
/// Wire shape for <see cref="IComparisonSessionService.GetAcquisitionInfoAsync"/>.
/// The footer block fetches this once per drive and once at construction
/// to render the per-drive index status line (live walk / live API /
/// pinned run) and the cumulative token-savings display (framework
/// § 11.8.10.5).
/// </summary>
/// <param name="Kind">Acquisition kind for this drive's plan.</param>
/// <param name="DriveId">Normalised drive id (framework § 15.9.5).</param>
/// <param name="ScopeFolderId">
/// Resolved scope folder id (vendor folder id) under which this drive's
/// plan was acquired. Null when the drive has no chosen scope.
/// </param>
/// <param name="ScopePath">
/// Path-form scope token the cached index row keyed off (OneDrive-personal
/// drive id, timestamped envelope id, or Local scope path). Null when no
/// cached index row is available.
/// </param>
/// <param name="IndexedAtUtc">
/// Cached index row's <c>indexed_at_utc</c> value when one was the source;
/// null otherwise.
/// </param>
/// <param name="IsComplete">
/// Mirrors <see cref="ComparisonPlan.IsComplete"/>: <see langword="true"/>
/// when the plan's underlying walk processed every entry it tried,
/// <see langword="false"/> when the walk stopped early.
/// </param>
/// <param name="JobId">
/// Pinned envelope job id when <see cref="Kind"/> is
/// <see cref="ComparisonAcquisitionKind.Timestamped"/>; null otherwise.
/// </param>
public sealed record ComparisonAcquisitionInfo(
    ComparisonAcquisitionKind Kind,
    string? DriveId,
    string? ScopeFolderId,
    string? ScopePath,
    DateTimeOffset? IndexedAtUtc,
    bool IsComplete,
    string? JobId = null);
