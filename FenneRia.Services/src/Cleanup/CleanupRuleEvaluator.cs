/*
 * Picks the cleanup action for one drive item by testing it against a set of rules, where the
 * first match wins. Evaluate and EvaluateOrNull keep only the enabled rules, sort them by
 * SortOrder and then Id, and call Matches on each in turn. Matches sends each rule kind to a
 * predicate that reads the rule's ParamsJson into its own parameter type. Bad JSON, bad regex
 * arguments and regex timeouts all count as no match instead of throwing. The only shared state is
 * the static regex timeout.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FenneRia.Models;

namespace FenneRia.Services.Services.Cleanup;

/// <summary>
/// Pure rule evaluation, no I/O. Caller supplies a
/// <see cref="DriveItemInfo"/>; evaluator returns matched
/// <see cref="CleanupRuleAction"/>.
///
/// Evaluation order, first-match-wins:
///   1. Filter to enabled rules
///   2. Order by <c>SortOrder</c> ascending, ties broken by rule <c>Id</c>
///   3. For each rule, evaluate predicate → first true returns
///   4. No matches → returns <see cref="CleanupRuleAction.None"/>
///
/// Regex matches are bounded by a 250ms timeout to mitigate
/// catastrophic backtracking on hostile patterns. MediaTypeEquals
/// is intentionally deferred; its rule kind evaluates to
/// <c>false</c> for every item.
/// </summary>
public sealed class CleanupRuleEvaluator
{
    /// <summary>
    /// Used by both glob and name-regex matching; when a match runs past it,
    /// RegexMatchTimeoutException is raised and Matches turns it into false.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

    public CleanupRuleAction Evaluate(DriveItemInfo item, IEnumerable<CleanupRule> rules)
    {
        var outcome = CleanupRuleAction.None;
        // ThenBy on Id settles ties independent of input order; with two rules at SortOrder 5 and
        // Ids 2 and 9, rule 2 is tested first.
        foreach (var rule in rules.Where(r => r.Enabled).OrderBy(r => r.SortOrder).ThenBy(r => r.Id))
        {
            if (Matches(item, rule)) return rule.Action;
        }
        return outcome;
    }

    /// <summary>
    /// Returns null rather than None when nothing matches, so a caller can tell "no rule applied"
    /// from a matched rule whose action is None.
    /// </summary>
    public CleanupRuleAction? EvaluateOrNull(DriveItemInfo item, IEnumerable<CleanupRule> rules)
    {
        CleanupRuleAction? outcome = null;
        foreach (var rule in rules.Where(r => r.Enabled).OrderBy(r => r.SortOrder).ThenBy(r => r.Id))
            if (Matches(item, rule)) return rule.Action;
        return outcome;
    }

    /// <summary>
    /// Evaluates a single rule against a metadata snapshot. Bad JSON
    /// or invalid regex returns false.
    /// </summary>
    public bool Matches(DriveItemInfo item, CleanupRule rule)
    {
        try
        {
            // Kinds not listed here, MediaTypeEquals among them, fall to the default arm and never
            // match.
            return rule.Kind switch
            {
                CleanupRuleKind.ExtensionMatches => MatchesExtension(item, rule.ParamsJson),
                CleanupRuleKind.SizeBelowThreshold => MatchesSizeBelow(item, rule.ParamsJson),
                CleanupRuleKind.SizeAboveThreshold => MatchesSizeAbove(item, rule.ParamsJson),
                CleanupRuleKind.PathMatchesGlob => MatchesPathGlob(item, rule.ParamsJson),
                CleanupRuleKind.NotModifiedSince => MatchesNotModified(item, rule.ParamsJson),
                CleanupRuleKind.NameRegexMatch => MatchesNameRegex(item, rule.ParamsJson),
                CleanupRuleKind.OwnerEquals => MatchesOwner(item, rule.ParamsJson),
                CleanupRuleKind.EmptyFolder => MatchesEmptyFolder(item),
                // MediaTypeEquals is deferred.
                _ => false,
            };
        }
        catch (Exception e) when (e is JsonException or ArgumentException or RegexMatchTimeoutException)
        {
            return false;
        }
    }

    private static bool MatchesExtension(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.ExtensionMatchesParams>(paramsJson);
        // A missing or empty extension list matches nothing, not everything.
        if (p?.Extensions is null || p.Extensions.Length == 0) return false;
        var ext = Path.GetExtension(item.Name);
        if (string.IsNullOrEmpty(ext)) return false;
        return p.Extensions.Any(e =>
            string.Equals(NormalizeExt(e), NormalizeExt(ext), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds a leading dot so that "pdf" and ".PDF" both equal ".pdf" from report.pdf under the
    /// case-insensitive comparison.
    /// </summary>
    private static string NormalizeExt(string ext) => string.IsNullOrEmpty(ext) ? "" : ext.StartsWith('.') ? ext : "." + ext;

    private static bool MatchesSizeBelow(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.SizeBelowThresholdParams>(paramsJson);
        // Folders never match size rules, and the comparison is strict, so Bytes 1024 does not
        // match a 1024-byte file.
        return p is not null && !item.IsFolder && item.Size < p.Bytes;
    }

    private static bool MatchesSizeAbove(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.SizeAboveThresholdParams>(paramsJson);
        return p is not null && !item.IsFolder && item.Size > p.Bytes;
    }

    private static bool MatchesPathGlob(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.PathMatchesGlobParams>(paramsJson);
        if (string.IsNullOrEmpty(p?.Glob)) return false;
        // An item with an empty ParentPath is matched on its bare name; otherwise the parent and
        // name are joined with "/".
        var fullPath = string.IsNullOrEmpty(item.ParentPath)
            ? item.Name
            : item.ParentPath + "/" + item.Name;
        return GlobMatches(p.Glob, fullPath);
    }

    private static bool GlobMatches(string glob, string text)
    {
        var pattern = "^" + Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase, RegexTimeout);
    }

    private static bool MatchesNotModified(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.NotModifiedSinceParams>(paramsJson);
        // Items with no modification time never match.
        if (p is null || item.LastModified is null) return false;
        // Both sides are moved to UTC before the strict comparison, so an item modified exactly at
        // the cutoff does not match.
        return item.LastModified.Value.ToUniversalTime() < p.CutoffUtc.ToUniversalTime();
    }

    private static bool MatchesNameRegex(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.NameRegexMatchParams>(paramsJson);
        if (string.IsNullOrEmpty(p?.Pattern)) return false;
        // The pattern is not anchored, so it can match anywhere in the name; an invalid pattern
        // throws ArgumentException, which Matches turns into false.
        return Regex.IsMatch(item.Name, p.Pattern, RegexOptions.IgnoreCase, RegexTimeout);
    }

    private static bool MatchesOwner(DriveItemInfo item, string paramsJson)
    {
        var p = JsonSerializer.Deserialize<CleanupRuleParams.OwnerEqualsParams>(paramsJson);
        if (string.IsNullOrEmpty(p?.OwnerEmail)) return false;
        // Compares against LastModifiedBy, ignoring case.
        return string.Equals(item.LastModifiedBy, p.OwnerEmail, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesEmptyFolder(DriveItemInfo item)
        => item.IsFolder && item.ChildCount == 0;
}
