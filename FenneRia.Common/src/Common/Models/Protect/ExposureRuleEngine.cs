/*
 * Turns permission grants into exposure findings. Each grant is scored once. Every configured rule
 * that applies to it then yields one finding with that score, one evidence record and the
 * context's scan, time and resource ids.
 */
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>
/// Pure evaluator: <see cref="PermissionGrant"/>s → <see cref="ExposureFinding"/>s.
/// Runs over raw (un-redacted) permission evidence — no resource reads, no I/O.
/// The host redacts findings afterward for external callers.
/// </summary>
public sealed class ExposureRuleEngine
{
    private const string GraphSource = "MicrosoftGraph";
    private const string PermissionsEndpoint = "driveItem.permissions";

    private readonly IReadOnlyList<IExposureRule> _rules;

    /// <summary>
    /// A null rules list falls back to DefaultRules; an empty list is kept, and Evaluate then
    /// returns no findings.
    /// </summary>
    public ExposureRuleEngine(IReadOnlyList<IExposureRule>? rules = null)
        => _rules = rules ?? DefaultRules;

    public IReadOnlyList<ExposureFinding> Evaluate(EvaluationContext ctx, IEnumerable<PermissionGrant> grants)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentNullException.ThrowIfNull(grants);

        var findings = new List<ExposureFinding>();

        foreach (var grant in grants)
        {
            // Scoring happens outside the rule loop, so a grant matched by two rules gets two
            // findings sharing one score and severity.
            var score = ExposureScorer.Score(ExposureSignalMapper.ToSignals(grant));

            foreach (var rule in _rules)
            {
                if (!rule.Applies(grant)) continue;

                // The evidence always names GraphSource, which satisfies Create's source-system
                // check. Site, drive and item ids come from ctx, and only PermissionId comes from
                // the grant.
                findings.Add(ExposureFinding.Create(
                    scanRunId: ctx.ScanRunId,
                    ruleId: rule.RuleId,
                    title: rule.Title,
                    score: score,
                    reliability: EvidenceReliability.Direct,          // Graph permission read: direct observation
                    remediationSupport: RemediationSupport.Supported,
                    evidence: new[] { Evidence(grant, ctx.ObservedAt) },
                    observedAt: ctx.ObservedAt,
                    limitationText: rule.Limitation,
                    siteId: ctx.SiteId,
                    driveId: ctx.DriveId,
                    itemId: ctx.ItemId,
                    permissionId: grant.PermissionId));
            }
        }

        return findings;
    }

    /// <summary>
    /// A missing link scope or type appears as "?", and roles are joined with slashes, e.g.
    /// "read/write".
    /// </summary>
    private static ApiEvidenceRef Evidence(PermissionGrant g, DateTimeOffset observedAt) =>
        new(GraphSource, PermissionsEndpoint, observedAt, EvidenceReliability.Direct,
            $"scope={g.LinkScope ?? "?"}; type={g.LinkType ?? "?"}; roles={string.Join("/", g.Roles)}");

    public static IReadOnlyList<IExposureRule> DefaultRules { get; } =
        [new AnyoneLinkRule(), new OrgLinkRule()];
}
