using System;
using System.Collections.Generic;
using System.Linq;
using FenneRia.Models;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// The exposure counts of a drive, a site or the tenant that <see cref="ProtectionScorer"/> weighs.
/// </summary>
public sealed class ProtectionSignals(long totalItems, long exposedItems, long anyoneLinks, long orgLinks, long staleShares)
{
    public long TotalItems { get; } = totalItems;
    public long ExposedItems { get; } = exposedItems;
    public long AnyoneLinks { get; } = anyoneLinks;
    public long OrgLinks { get; } = orgLinks;
    public long StaleShares { get; } = staleShares;
}

/// <summary>A Protection Score, its band, and the penalties it lost points to, worst first.</summary>
public sealed record ProtectionScoreResult(int Score, ProtectionBand Band, IReadOnlyList<TopIssueData> Penalties);

/// <summary>
/// The 0–100 Protection Score: 100 less a weighted penalty per signal, each in proportion to the
/// share of items it touches. Pure computation, no I/O.
/// </summary>
public static class ProtectionScorer
{
    private static readonly (string Category, string Unit, int Weight, Func<ProtectionSignals, long> Count)[] Signals =
    {
        ("Exposed items", "items", 40, s => s.ExposedItems),
        ("Anyone links", "links", 30, s => s.AnyoneLinks),
        ("Org-wide links", "links", 15, s => s.OrgLinks),
        ("Stale shares", "shares", 15, s => s.StaleShares),
    };

    /// <summary>Scores the signals; no items means nothing is exposed and the score is 100.</summary>
    public static ProtectionScoreResult Score(ProtectionSignals signals)
    {
        ArgumentNullException.ThrowIfNull(signals);

        var penalties = new List<TopIssueData>();
        foreach (var (category, unit, weight, count) in Signals)
        {
            var affected = Math.Max(0, count(signals));
            var share = signals.TotalItems > 0 ? Math.Min(1.0, (double)affected / signals.TotalItems) : 0;
            var points = (int)Math.Round(weight * share);
            if (points == 0) continue;
            var subScore = (int)Math.Round(100 * (1 - share));
            penalties.Add(new TopIssueData
            {
                Category = category,
                Score = subScore,
                Unit = unit,
                PotentialPointGain = points,
                AffectedFileCount = affected,
                Severity = (subScore < 40 ? IssueSeverity.Critical : subScore < 60 ? IssueSeverity.Warning : IssueSeverity.Info).ToString().ToLowerInvariant(),
            });
        }

        var score = Math.Clamp(100 - penalties.Sum(p => p.PotentialPointGain), 0, 100);
        return new ProtectionScoreResult(score, BandFor(score), penalties.OrderByDescending(p => p.PotentialPointGain).ToList());
    }

    /// <summary>80 and above is Excellent, 60 Good, 40 Fair, anything lower Poor.</summary>
    public static ProtectionBand BandFor(int score) => score switch
    {
        >= 80 => ProtectionBand.Excellent,
        >= 60 => ProtectionBand.Good,
        >= 40 => ProtectionBand.Fair,
        _ => ProtectionBand.Poor,
    };
}

/// <summary>The Protection Score at one stored snapshot instant.</summary>
public sealed record ProtectionScorePoint(DateTimeOffset At, int Score);

/// <summary>A site ranked by its Protection Score on the overview (lower is worse).</summary>
public sealed record RiskySiteRow(
    string SiteId,
    string SiteName,
    int Score,
    ProtectionBand Band,
    int ExposedItems,
    int AnyoneLinks,
    int ActiveFindings,
    string? TopIssue);

/// <summary>
/// The Protect overview: counts from the live findings, Snapshot* values from the latest stored
/// exposure aggregates, and the Protection Score derived from those.
/// </summary>
public sealed class ProtectOverviewDto
{
    public int ActiveFindings { get; init; }
    public int TotalFindings { get; init; }
    public int ExposedItemCount { get; init; }
    public int AnyoneLinkCount { get; init; }
    public int OrgLinkCount { get; init; }
    public double AvgExposureScore { get; init; }
    public int CriticalCount { get; init; }
    public int HighCount { get; init; }
    public int MediumCount { get; init; }
    public int LowCount { get; init; }
    public int InformationalCount { get; init; }
    public DateTimeOffset? LastObservedAt { get; init; }

    public long SnapshotExposedItemCount { get; init; }
    public double? SnapshotExposedItemDelta { get; init; }
    public long SnapshotAnyoneLinkCount { get; init; }
    public long SnapshotOrgLinkCount { get; init; }
    public double? SnapshotStaleShareDelta { get; init; }
    public double? SnapshotAnyoneLinkDelta { get; init; }

    public int ProtectionScore { get; init; }
    public ProtectionBand ProtectionBand { get; init; }
    public IReadOnlyList<TopIssueData> TopIssues { get; init; } = Array.Empty<TopIssueData>();
    public IReadOnlyList<ProtectionScorePoint> ScoreOverTime { get; init; } = Array.Empty<ProtectionScorePoint>();
    public int StaleShareCount { get; init; }

    public IReadOnlyList<RiskySiteRow> TopRiskySites { get; init; } = Array.Empty<RiskySiteRow>();
    public int SitesScanned { get; init; }
    public int SitesTotal { get; init; }
}
