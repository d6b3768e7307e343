using System.Collections.Generic;
using System.Linq;
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// Deterministic exposure scoring: sums weighted signals into a 0–100 score
/// and maps it to a severity bucket. Pure computation, no I/O.
/// </summary>
public static class ExposureScorer
{
    /// <summary>
    /// Point weights for each signal; all are positive, so every contribution raises the score, and
    /// their largest possible sum (35+20+15+25+25+30+20+10+10 = 190) can exceed the 100 cap.
    /// </summary>
    private const int AnyoneLinkPoints = 35;
    private const int OrganizationLinkPoints = 20;
    private const int SpecificExternalUserPoints = 18;
    private const int WriteOrOwnerRolePoints = 20;
    private const int NoExpirationPoints = 15;
    /// <summary>
    /// The two age weights never add together: an age past 365 days earns only the 25-point weight,
    /// not both.
    /// </summary>
    private const int KnownAgeOver180Points = 15;
    private const int KnownAgeOver365Points = 25;
    private const int SensitivityLabelPoints = 25;
    private const int SitImportPoints = 30;
    private const int CreatorDisabledOrDepartedPoints = 20;
    private const int ItemStaleOver365Points = 10;
    private const int HighRiskSitePoints = 10;

    /// <summary>Computes the exposure score and severity for the given signals.</summary>
    public static ExposureScoreResult Score(ExposureSignals signals)
    {
        System.ArgumentNullException.ThrowIfNull(signals);

        List<ScoreContribution> contributions = new();

        // At most one link-scope contribution is added; ExistingAccess, Unknown and any other
        // scope add nothing.
        switch (signals.LinkScope)
        {
            case LinkScope.Anonymous:
                contributions.Add(new ScoreContribution("Anyone link", AnyoneLinkPoints));
                break;
            case LinkScope.Organization:
                contributions.Add(new ScoreContribution("Organization link", OrganizationLinkPoints));
                break;
            // A Users link aimed at a non-external principal matches no case and so adds no
            // points.
            case LinkScope.Users when signals.TargetsExternalPrincipal:
                contributions.Add(new ScoreContribution("Specific external user", SpecificExternalUserPoints));
                break;
        }

        // Only Write and Owner add points; Read and Unknown roles add nothing.
        if (signals.Role is PermissionRole.Write or PermissionRole.Owner)
        {
            contributions.Add(new ScoreContribution("Write/edit role", WriteOrOwnerRolePoints));
        }

        if (signals.HasNoExpiration)
        {
            contributions.Add(new ScoreContribution("No expiration", NoExpirationPoints));
        }

        // A null age adds nothing. Both checks are strict, so 365 days scores as over 180, and
        // exactly 180 days scores nothing.
        if (signals.KnownAgeDays is { } age)
        {
            if (age > 365)
            {
                contributions.Add(new ScoreContribution("Known age > 365 days", KnownAgeOver365Points));
            }
            else if (age > 180)
            {
                contributions.Add(new ScoreContribution("Known age > 180 days", KnownAgeOver180Points));
            }
        }

        if (signals.HasSensitivityLabel)
        {
            contributions.Add(new ScoreContribution("Sensitivity label present", SensitivityLabelPoints));
        }

        if (signals.HasSitImport)
        {
            contributions.Add(new ScoreContribution("SIT import present", SitImportPoints));
        }

        if (signals.CreatorDisabledOrDeparted)
        {
            contributions.Add(new ScoreContribution("Creator disabled/departed", CreatorDisabledOrDepartedPoints));
        }

        if (signals.ItemStaleOver365Days)
        {
            contributions.Add(new ScoreContribution("Item stale > 365 days", ItemStaleOver365Points));
        }

        if (signals.IsHighRiskSite)
        {
            contributions.Add(new ScoreContribution("Site is high-risk/priority", HighRiskSitePoints));
        }

        // The clamp keeps the score within 0–100. For example, an Anyone link (35) with a write
        // role (20) and no expiration (15) sums to 70, while every signal at once (190) becomes
        // 100; with no signals the score is 0.
        int score = System.Math.Clamp(contributions.Sum(static c => c.Points), 0, 100);
        // The result keeps the individual contributions in the order they were added, as a
        // breakdown of the score. For example, 70 maps to High through SeverityFor, and 0 maps to
        // Informational.
        return new ExposureScoreResult(score, SeverityFor(score), contributions);
    }

    /// <summary>Maps a numeric score to its severity bucket.</summary>
    public static FindingSeverity SeverityFor(int score) => score switch
    {
        >= 80 => FindingSeverity.Critical,
        >= 60 => FindingSeverity.High,
        >= 35 => FindingSeverity.Medium,
        >= 10 => FindingSeverity.Low,
        _ => FindingSeverity.Informational,
    };
}
