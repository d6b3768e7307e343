/*
 * Report body sent by a consumer app: type, severity, title and description, optional contact and
 * diagnostics, product and consent details, tags and an attachment list.
 */
using System;
using System.Collections.Generic;

namespace FenneRia.Feedback.Common;
/// <summary>
/// Submitted by consumer apps. The API adds the trusted submitter and appVersion from the bearer token.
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
    public required FeedbackProductContext Product { get; init; }
    public required FeedbackConsent Consent { get; init; }
    public FeedbackDiagnostics? Diagnostics { get; init; }
    /// <summary>
    /// Defaults to an empty dictionary when not set, so an omitted value reads as empty rather than
    /// null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
    /// <summary>
    /// Defaults to an empty array when not set.
    /// </summary>
    public IReadOnlyList<FeedbackAttachmentManifestEntry> AttachmentManifest { get; init; } = Array.Empty<FeedbackAttachmentManifestEntry>();
}
