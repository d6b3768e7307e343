/*
 * Groups immutable parameter records for cleanup rules, each a positional record compared by
 * value; EmptyFolderParams has no values.
 */
namespace FenneRia.Models;

public static class CleanupRuleParams
{
    public sealed record ExtensionMatchesParams(string[] Extensions);

    public sealed record SizeBelowThresholdParams(long Bytes);

    public sealed record SizeAboveThresholdParams(long Bytes);

    public sealed record PathMatchesGlobParams(string Glob);

    /// <summary>
    /// The record does not check DateTime.Kind, so the UTC meaning rests on callers.
    /// </summary>
    public sealed record NotModifiedSinceParams(DateTime CutoffUtc);
   
    public sealed record NameRegexMatchParams(string Pattern);

    public sealed record OwnerEqualsParams(string OwnerEmail);

    public sealed record EmptyFolderParams;
}
