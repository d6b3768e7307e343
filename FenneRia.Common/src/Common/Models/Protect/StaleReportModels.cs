namespace FenneRia.Common.Models.Protect;

/// <summary>
/// One row of the "Top Sites with Stale Files" chart: a scope and its series of cell values.
/// </summary>
public sealed record StaleScopeRow(string Scope, IReadOnlyList<long> Cells);

/// <summary>
/// One bucket of the donut: its item count and average risk.
/// </summary>
public sealed record StaleAgeBucket(string Bucket, int Count, double AvgRisk);

/// <summary>
/// One rail batch card. <paramref name="Impact"/> states the impact of remediating the batch.
/// </summary>
public sealed record StaleBatch(
    string Title,
    string Subtitle,
    int ShareCount,
    int SiteCount,
    string Impact);
