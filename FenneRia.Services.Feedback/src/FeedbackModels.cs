using System;
using System.Collections.Generic;
using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

public sealed record DiagnosticBundle
{
    public required string LocalReportId { get; init; }
    public required DiagnosticBundleMode Mode { get; init; }
    public required ProductFeedbackContext Product { get; init; }
    public IReadOnlyList<DiagnosticContextContribution> Contributions { get; init; } = [];
    public CrashSummary? Crash { get; init; }
    public string? RawRecentLogExcerpt { get; init; }
}

public sealed record DiagnosticCollectionContext
{
    public required string LocalReportId { get; init; }
    public required DiagnosticBundleMode Mode { get; init; }
    /// <summary>
    /// Standard applies whenever the caller omits a strictness.
    /// </summary>
    public SanitizationStrictness Strictness { get; init; } = SanitizationStrictness.Standard;
    public string? FeatureArea { get; init; }
    public string? CorrelationId { get; init; }
}

/// <summary>
/// What the feedback drawer, the crash prompt and the job-failure prefill hand to
/// <see cref="IFeedbackService.CreateDraftAsync"/>.
/// </summary>
public sealed record FeedbackDraftRequest
{
    public required FeedbackReportType Type { get; init; }
    public FeedbackSeverity Severity { get; init; } = FeedbackSeverity.Medium;
    public required string Title { get; init; }
    public required string Description { get; init; }
    public string? FeatureArea { get; init; }
    public string? UserProvidedReproSteps { get; init; }
    public string? ExpectedBehavior { get; init; }
    public string? ActualBehavior { get; init; }

    /// <summary>Sent only when <see cref="FeedbackConsent.IncludeContactEmail"/> is set.</summary>
    public string? ContactEmail { get; init; }

    public FeedbackConsent Consent { get; init; } = new();
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<FeedbackAttachmentDraft> Attachments { get; init; } = [];
}

/// <summary>
/// A user-chosen file (such as a screenshot) to upload with a report. The stream may be opened
/// more than once.
/// </summary>
public sealed record FeedbackAttachmentDraft
{
    public required string LocalAttachmentId { get; init; }
    public required FeedbackAttachmentKind Kind { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required long SizeBytes { get; init; }
    public required Func<CancellationToken, ValueTask<Stream>> OpenReadAsync { get; init; }
}

/// <summary>
/// Outcome of <see cref="FeedbackSaveWriter.SaveAsync"/>: the written file on success, a message
/// otherwise.
/// </summary>
public sealed record FeedbackSaveResult
{
    public required bool Success { get; init; }
    public string? FilePath { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// A sanitized summary of a crash; the message and stack trace are sanitized again when a bundle
/// is built.
/// </summary>
public sealed record CrashSummary
{
    public required string ExceptionType { get; init; }
    public required string MessageSanitized { get; init; }
    public string? StackTraceSanitized { get; init; }
    public string? FeatureArea { get; init; }
    public DateTimeOffset OccurredAtUtc { get; init; }
}

/// <summary>
/// One provider's share of a diagnostics bundle: short values and longer text sections.
/// </summary>
public sealed record DiagnosticContextContribution
{
    public required string ProviderId { get; init; }
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> TextSections { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// A <see cref="DiagnosticBundle"/> after every free-text value went through the privacy sanitizer.
/// </summary>
public sealed record SanitizedDiagnosticBundle
{
    public required string LocalReportId { get; init; }
    public required DiagnosticBundleMode Mode { get; init; }
    public required ProductFeedbackContext Product { get; init; }
    public IReadOnlyList<DiagnosticContextContribution> Contributions { get; init; } = [];
    public CrashSummary? Crash { get; init; }
    public string? SanitizedRecentLogExcerpt { get; init; }
    public IReadOnlyDictionary<string, int> RedactionCountsByCategory { get; init; } = new Dictionary<string, int>();
}

/// <summary>
/// The itemized snapshot of what a report would send, shown in the review step.
/// </summary>
public sealed record FeedbackPreview
{
    public IReadOnlyList<FeedbackPreviewEntry> Entries { get; init; } = [];
    public long TotalSizeBytes { get; init; }
    public IReadOnlyDictionary<string, int> RedactionCountsByCategory { get; init; } = new Dictionary<string, int>();
}

public sealed record FeedbackPreviewEntry
{
    public required string Name { get; init; }
    public required FeedbackPreviewContentKind ContentKind { get; init; }
    public long SizeBytes { get; init; }
    public IReadOnlyDictionary<string, int> RedactionCountsByCategory { get; init; } = new Dictionary<string, int>();
}

public enum FeedbackPreviewContentKind
{
    Text,
    Diagnostics,
    LogExcerpt,
    Metadata,
    Attachment,
}
