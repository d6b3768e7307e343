namespace FenneRia.Common.Models.Scan;

/// <summary>
/// A human-readable sentence for each <see cref="ScanTargetErrorCategory"/>, for a UI
/// that doesn't have its own localization layer wired in yet.
/// Deliberately kept in this module rather than next to the UI: which category
/// means which English text is a property of this taxonomy, not of any
/// particular UI that happens to surface it, and keeping it here means a second
/// UI sees the same, already-decided wording rather than re-deriving it.
/// </summary>
/// <remarks>
/// Any category without a wording of its own — including
/// <see cref="ScanTargetErrorCategory.Unknown"/> — degrades to a deliberately generic
/// "Scan failed" rather than raw exception text: the whole point of this vocabulary is
/// that a UI never has to fall back to showing a stack trace or a vendor's
/// reference-ID disclaimer.
/// </remarks>
public static class ScanTargetErrorMessages
{
    /// <summary>Returns the human-readable sentence for the given category — null treated as <see cref="ScanTargetErrorCategory.Unknown"/>.</summary>
    public static string Explain(ScanTargetErrorCategory? category)
    {
        // The discard arm also keeps the compiler quiet about unhandled enum values, so a category
        // added later without an arm here shows "Scan failed" with no warning. A null category
        // matches none of the constant arms, so Explain(null) returns "Scan failed" too.
        return category switch
        {
            ScanTargetErrorCategory.PermissionDenied => "You may not have access to this site",
            ScanTargetErrorCategory.Throttled => "Temporarily rate-limited — try again later",
            ScanTargetErrorCategory.SiteUnavailable => "Couldn't reach this site",
            ScanTargetErrorCategory.Timeout => "The scan timed out",
            ScanTargetErrorCategory.NotFound => "This site/library was not found",
            ScanTargetErrorCategory.TokenExpired => "Sign-in expired — reconnect",
            ScanTargetErrorCategory.NetworkUnavailable => "Network connection lost — resume when back online",

            // The deliberate "don't surface raw text" fallback for Unknown, a null
            // category, and anything else without a wording of its own.
            _ => "Scan failed"
        };
    }
}
