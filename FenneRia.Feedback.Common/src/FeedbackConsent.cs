using System;

namespace FenneRia.Feedback.Common;

/// <summary>
/// Captures the user choices that drove the feedback client's payload shape.
/// </summary>
public sealed record FeedbackConsent
{
    /// <summary>True when the user explicitly reviewed the included data before submitting.</summary>
    public bool UserReviewedPayload { get; init; }

    /// <summary>True when a current screenshot attachment was included with the submission.</summary>
    public bool IncludeScreenshot { get; init; }

    /// <summary>True when sanitized diagnostics were included with the submission.</summary>
    public bool IncludeDiagnostics { get; init; }

    /// <summary>True when crash metadata was included with the submission.</summary>
    public bool IncludeCrashDetails { get; init; }

    /// <summary>True when the user opted to include their contact email for follow-up.</summary>
    public bool IncludeContactEmail { get; init; }

    /// <summary>True when the submitter is willing to be contacted with follow-up questions.</summary>
    public bool AllowFollowUp { get; init; }

    /// <summary>UTC timestamp of when the consent was granted.</summary>
    public DateTimeOffset ConsentedAtUtc { get; init; }
}
