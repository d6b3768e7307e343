using System.Text.RegularExpressions;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Pattern-based <see cref="IPrivacySanitizer"/>. Each match is replaced with a [REDACTED_*]
/// marker and counted under its category (Token, Email, Tenant, Url, Path, Guid). Patterns time
/// out after one second with <see cref="RegexMatchTimeoutException"/>; nothing is passed through
/// unsanitized in that case.
/// </summary>
public sealed class PrivacySanitizer : IPrivacySanitizer
{
    /// <summary>
    /// Applies decides from the policy whether the rule runs at all.
    /// </summary>
    private sealed record Rule(string Category, Regex Pattern, string Replacement, Func<SanitizationPolicy, bool> Applies);

    // Order matters: secrets go first, e-mail addresses before tenant hosts, tenant hosts before
    // URLs (so they go even when URLs are kept), and paths before GUIDs.
    private static readonly Rule[] Rules =
    [
        new("Token", Pattern(@"\bBearer\s+[A-Za-z0-9\-._~+/]+=*", RegexOptions.IgnoreCase), "Bearer [REDACTED_TOKEN]", p => p.RedactTokens),
        new("Token", Pattern(@"\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]*"), "[REDACTED_TOKEN]", p => p.RedactTokens),
        new("Token", Pattern(@"\b(?<key>password|pwd|secret|client_secret|api[_-]?key|access_token|refresh_token|accountkey|sig|x-functions-key)(?<sep>\s*[=:]\s*)(?!\[REDACTED_)[^\s;&,""']+", RegexOptions.IgnoreCase), "${key}${sep}[REDACTED_TOKEN]", p => p.RedactTokens),
        new("Email", Pattern(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}"), "[REDACTED_EMAIL]", p => p.RedactEmails),
        new("Tenant", Pattern(@"\b[A-Za-z0-9-]+\.(?:sharepoint\.com|onmicrosoft\.com)\b", RegexOptions.IgnoreCase), "[REDACTED_TENANT]", p => p.RedactTenantNames),
        new("Url", Pattern(@"\b(?:https?|ftp)://[^\s""'<>]+", RegexOptions.IgnoreCase), "[REDACTED_URL]", p => p.RedactUrls),
        new("Path", Pattern(@"\b[A-Za-z]:\\[^\s""'<>|]*|\\\\[^\s""'<>|]+|(?<![\w:/.\]-])~?/(?:[^\s/""'<>]+/)+[^\s/""'<>]*"), "[REDACTED_PATH]", p => p.RedactFilePaths),
        new("Guid", Pattern(@"\b[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\b"), "[REDACTED_GUID]",
            p => p.RedactGuids || p.Strictness == SanitizationStrictness.Strict),
    ];

    /// <summary>
    /// Every pattern is compiled and culture-invariant, with a one-second match timeout. On timeout
    /// the exception escapes SanitizeText and no partial text is returned.
    /// </summary>
    private static Regex Pattern(string pattern, RegexOptions options = RegexOptions.None) =>
        new(pattern, options | RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public SanitizationResult SanitizeText(string text, SanitizationPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        // Null text sanitizes to an empty string with no counts.
        string result = text ?? string.Empty;

        // Each rule runs on the previous rule's output. That lookahead keeps the key=value rule
        // from re-redacting an existing marker, for example "pwd=[REDACTED_TOKEN]".
        foreach (Rule rule in Rules)
        {
            if (!rule.Applies(policy))
            {
                continue;
            }

            result = rule.Pattern.Replace(result, match =>
            {
                // Counts add up per category across rules: two Bearer tokens and one JWT give
                // Token=3.
                counts[rule.Category] = counts.TryGetValue(rule.Category, out int n) ? n + 1 : 1;
                // Result expands ${key}${sep}, so "pwd=abc" becomes "pwd=[REDACTED_TOKEN]" and
                // keeps its key.
                return match.Result(rule.Replacement);
            });
        }

        return new SanitizationResult { SanitizedText = result, RedactionCountsByCategory = counts };
    }

    public ValueTask<SanitizedDiagnosticBundle> SanitizeBundleAsync(
        DiagnosticBundle bundle,
        SanitizationPolicy policy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);

        // Null or empty values are returned untouched and not counted. Counts from every field add
        // into one bundle total.
        string? Clean(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            SanitizationResult result = SanitizeText(value, policy);
            foreach ((string category, int count) in result.RedactionCountsByCategory)
            {
                counts[category] = counts.TryGetValue(category, out int n) ? n + count : count;
            }

            return result.SanitizedText;
        }

        // Keys (provider ids, value names, section names) are the code's own and pass unchanged.
        var contributions = new List<DiagnosticContextContribution>(bundle.Contributions.Count);
        foreach (DiagnosticContextContribution contribution in bundle.Contributions)
        {
            // Cancellation is checked only between contributions; the crash and log excerpt steps
            // are not interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            contributions.Add(contribution with
            {
                Values = contribution.Values.ToDictionary(p => p.Key, p => Clean(p.Value)!, StringComparer.Ordinal),
                TextSections = contribution.TextSections.ToDictionary(p => p.Key, p => Clean(p.Value)!, StringComparer.Ordinal),
            });
        }

        // Message and stack trace are passed through the rules again here, whatever their names
        // say.
        CrashSummary? crash = bundle.Crash is null ? null : bundle.Crash with
        {
            MessageSanitized = Clean(bundle.Crash.MessageSanitized)!,
            StackTraceSanitized = Clean(bundle.Crash.StackTraceSanitized),
        };

        return ValueTask.FromResult(new SanitizedDiagnosticBundle
        {
            LocalReportId = bundle.LocalReportId,
            Mode = bundle.Mode,
            Product = bundle.Product,
            Contributions = contributions,
            Crash = crash,
            SanitizedRecentLogExcerpt = Clean(bundle.RawRecentLogExcerpt),
            RedactionCountsByCategory = counts,
        });
    }
}
