using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// The facts about one grant that <see cref="ExposureScorer"/> weighs. Unknown facts keep their
/// defaults, which add no points.
/// </summary>
public sealed class ExposureSignals
{
    public LinkScope LinkScope { get; init; }
    public PermissionRole Role { get; init; }
    public bool HasNoExpiration { get; init; }
    public bool TargetsExternalPrincipal { get; init; }
    /// <summary>Age of the grant in days; null when unknown.</summary>
    public int? KnownAgeDays { get; init; }
    public bool HasSensitivityLabel { get; init; }
    public bool HasSitImport { get; init; }
    public bool CreatorDisabledOrDeparted { get; init; }
    public bool ItemStaleOver365Days { get; init; }
    public bool IsHighRiskSite { get; init; }
}

/// <summary>One signal's share of an exposure score.</summary>
public sealed record ScoreContribution(string Label, int Points);

/// <summary>An exposure score, its severity, and the contributions it was summed from.</summary>
public sealed record ExposureScoreResult(int Score, FindingSeverity Severity, IReadOnlyList<ScoreContribution> Contributions)
{
    /// <summary>The contributions as one line, for example "Anyone link (+35); No expiration (+15)".</summary>
    public string Explanation => string.Join("; ", Contributions.Select(c => $"{c.Label} (+{c.Points})"));
}

/// <summary>One entry of a finding's audit trail (FindingAuditEvents table).</summary>
public sealed record FindingAuditEvent(
    long Id,
    Guid FindingId,
    FindingAuditEventType EventType,
    FindingStatus? FromStatus,
    FindingStatus? ToStatus,
    string? Owner,
    string? Note,
    string? Actor,
    DateTimeOffset OccurredAtUtc);
