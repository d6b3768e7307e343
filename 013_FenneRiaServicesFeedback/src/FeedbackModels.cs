using System;
using System.Collections.Generic;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Required members must be set in the object initializer or the code does not compile. Record
/// equality compares Tags and AttachmentManifest by reference, so equal contents in separate
/// instances do not make two requests equal.
/// </summary>
public sealed record CreateFeedbackReportRequest
{
    public required string ClientReportId { get; init; }
    public required FeedbackReportType Type { get; init; }
    public required FeedbackSeverity Severity { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public string? ContactEmail { get; init; }
    public bool AllowFollowUp { get; init; }
    public string? FeatureArea { get; init; }
    public required ProductFeedbackContext Product { get; init; }
    public required FeedbackConsent Consent { get; init; }
    public SanitizedDiagnosticBundle? Diagnostics { get; init; }
    /// <summary>
    /// An omitted value yields an empty dictionary rather than null, but an explicit null still
    /// passes through.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<FeedbackAttachmentManifestEntry> AttachmentManifest { get; init; } = [];
}

public sealed record FeedbackAttachmentManifestEntry
{
    public required string LocalAttachmentId { get; init; }
    public required FeedbackAttachmentKind Kind { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    public required long SizeBytes { get; init; }
    public string? Sha256 { get; init; }
}

public sealed record CreateFeedbackReportResponse
{
    public required string ReportId { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Not required, so an unset value stays default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public string? Message { get; init; }
}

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
