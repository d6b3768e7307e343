/*
 * Flags a permission grant that is a sharing link whose scope maps to anonymous. It supplies the
 * rule id, title and limitation text that the engine copies into each finding it raises.
 */
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Common.Models.Protect;

/// <summary>"Anyone with the link" sharing link — spec §6.8 Sensitive Information Exposure rule 1.</summary>
public sealed class AnyoneLinkRule : IExposureRule
{
    public const string RuleIdValue = "PROTECT-LINK-ANYONE";
    public string RuleId => RuleIdValue;
    public string Title => "Anyone-with-the-link sharing link";

    public bool Applies(PermissionGrant g) =>
        g.IsSharingLink && ExposureSignalMapper.MapScope(g.LinkScope) == LinkScope.Anonymous;

    public string? Limitation =>
        "Link redemption and search behavior is not verified; FenneRia did not confirm whether this item is currently indexed or used by Copilot.";
}
