using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>"People in your organization with the link" sharing link — spec §6.8 Sensitive Information Exposure rule 1.</summary>
public sealed class OrgLinkRule : IExposureRule
{
    /// <summary>
    /// Stored with findings as RuleId, so changing it splits old and new findings for the same
    /// rule.
    /// </summary>
    public const string RuleIdValue = "PROTECT-LINK-ORG";
    public string RuleId => RuleIdValue;
    public string Title => "Organization-wide sharing link";

    /// <summary>
    /// Only sharing links count; direct grants to people never match, whatever their scope.
    /// </summary>
    public bool Applies(PermissionGrant g) =>
        g.IsSharingLink && ExposureSignalMapper.MapScope(g.LinkScope) == LinkScope.Organization;

    public string? Limitation =>
        "An organization-wide link does not mean every user has accessed or searched for this item; redemption is not verified.";
}
