/*
 * Turns a failed job's type token, error text, optional item count and scope label into a feedback
 * draft for an in-app issue. The job-type token is mapped twice: once to a readable noun for the
 * title and body, and once to a feature-area string. Unknown or null tokens fall back to "Job" and
 * "General". The title and a multi-line description are each passed through the caller's sanitizer
 * with one shared policy. Every request built here is an issue of medium severity.
 */
using FenneRia.Feedback.Common;

namespace FenneRia.Services;

/// <summary>
/// Turns job failures into prefill payloads for an in-app feedback issue.
/// </summary>
public static class JobFailureReportFactory
{
    /// <summary>
    /// One default-constructed policy is reused for every title and description sanitized here.
    /// </summary>
    private static readonly Feedback.SanitizationPolicy PrefillPolicy = new();

    /// <summary>Map the server or local job-type token to plain English suitable for Feedback.</summary>
    private static string FriendlyJobNoun(string jobType) => jobType switch
    {
        "Copy" => "Copy",
        "Compare" => "Comparison",
        "Reconcile" => "Reconciliation",
        "Upload" => "Upload",
        "Download" => "Download",
        "Export" => "Export",
        "Scan" or "MetadataScan" or "IndexBackground" => "Scan",
        "TenantQuickScan" or "MultiSiteScan" => "Scan",
        "Analysis" or "AnalysisRecovery" => "Analysis",
        "CostAnalysis" => "Cost analysis",
        "Cleanup" or "CleanupNoise" or "CleanupMetadata" or "CleanupNaming" or "CleanupFreshness" or "CleanupDuplicates" => "Cleanup",
        "RecycleRestore" => "Recycle restore",
        "Search" => "Search",
        "KnowledgebasePublish" => "Knowledgebase publish",
        _ => "Job"
    };

    /// <summary>Low-cardinality feature area surfaced in prefills.</summary>
    private static string FeatureAreaFor(string jobType) => jobType switch
    {
        "Copy" => "FileOperations.Copy",
        "Compare" => "FileManager.Compare",
        "Reconcile" => "FileManager.Reconcile",
        "Upload" => "FileOperations.Upload",
        "Download" => "FileOperations.Download",
        "Export" => "FileOperations.Export",
        "Scan" or "IndexBackground" => "Scan.Library",
        "MetadataScan" => "Scan.Metadata",
        "TenantQuickScan" or "MultiSiteScan" => "Scan.Tenant",
        "Analysis" or "AnalysisRecovery" => "Analysis.Readiness",
        "CostAnalysis" => "Analysis.Cost",
        "Cleanup" or "CleanupMetadata" or "CleanupNoise" or "CleanupNaming" or "CleanupFreshness" or "CleanupDuplicates" => "Remediate.Cleanup",
        "RecycleRestore" => "Recycle.Restore",
        "Search" => "Search",
        "KnowledgebasePublish" => "Knowledgebase.Publish",
        _ => "General"
    };

    /// <summary>
    /// Only the sanitized text is taken from the sanitizer's result; the rest of it is dropped.
    /// </summary>
    private static string Sanitize(Feedback.IPrivacySanitizer sanitizer, string text)
        => sanitizer.SanitizeText(text, PrefillPolicy).SanitizedText;

    /// <summary>Multi-line scaffold users refine in the Description field.</summary>
    private static string BuildDescriptionScaffold(string jobNoun, string error, int? finalCount, string contextLabel)
    {
        // This opening line is always present, so with no scope, count or error the body still
        // reads, for example, "The cost analysis job failed."
        var lines = new List<string>
        {
            $"The {jobNoun.ToLowerInvariant()} job failed."
        };

        if (!string.IsNullOrWhiteSpace(contextLabel))
            lines.Add($"Scope: {contextLabel}");
        // A count of 0 is still shown; N0 adds group separators for the current culture, so 12345
        // becomes "12,345" under en-US.
        if (finalCount.HasValue)
            lines.Add($"Items processed before failure: {finalCount.Value:N0}");
        if (!string.IsNullOrWhiteSpace(error))
            lines.Add($"Error: {error}");

        // The blank line separates the filled-in facts from the question the user is meant to
        // answer.
        lines.Add(string.Empty);
        lines.Add("What were you doing when this happened?");

        // Uses the platform newline, which is CRLF on Windows and LF elsewhere.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Build a <c>FeedbackDraftRequest</c>:
    /// in-app issue with the friendly job-noun in the title and a
    /// multi-line scaffold in the body. Title and description are sanitized.
    /// </summary>
    public static Feedback.FeedbackDraftRequest BuildIssuePrefill(Feedback.IPrivacySanitizer sanitizer, string jobType, string error, int? finalCount, string contextLabel)
    {
        // Only the sanitizer is checked here; null or blank error and scope values are simply
        // skipped in the scaffold.
        ArgumentNullException.ThrowIfNull(sanitizer);

        var noun = FriendlyJobNoun(jobType);
        var rawTitle = $"{noun} job failed";
        // The title comes from fixed words plus the mapped noun, yet it still goes through the
        // same policy as the body.
        var title = Sanitize(sanitizer, rawTitle);
        var descriptionRaw = BuildDescriptionScaffold(noun, error, finalCount, contextLabel);
        var description = Sanitize(sanitizer, descriptionRaw);

        return new()
        {
            Type = FeedbackReportType.Issue,
            Severity = FeedbackSeverity.Medium,
            Title = title,
            Description = description,
            FeatureArea = FeatureAreaFor(jobType),
            Consent = new(),
        };
    }
}
