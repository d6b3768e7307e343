namespace FenneRia.Services.Feedback;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using FenneRia.Feedback.Common;

/// <summary>
/// Outcome modes supported by the product feedback submission service.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackSubmitOutcome
{
    /// <summary>
    /// Submitted the report to the managed remote endpoint.
    /// </summary>
    SentManaged,

    /// <summary>
    /// Submitted the report to the caller-provided custom endpoint.
    /// </summary>
    SentCustom,

    /// <summary>
    /// Preserved the report locally for later off-device review or submission.
    /// </summary>
    SavedLocally,

    /// <summary>
    /// Preserved the report locally and attempted remote delivery without
    /// deleting the local copy.
    /// </summary>
    SavedLocallyAndSent,

    /// <summary>
    /// Retained the report in the durable local queue for a later retry.
    /// </summary>
    Queued,

    /// <summary>
    /// The service policy refused the requested delivery mode.
    /// </summary>
    Refused,

    /// <summary>
    /// The caller or environment was not authorized to use the requested mode.
    /// </summary>
    Unauthorized,

    /// <summary>
    /// The backend accepted the report, but at least one attachment could not be uploaded.
    /// </summary>
    AcceptedWithAttachmentErrors,

    /// <summary>
    /// The backend accepted the report and every attachment; the name the feedback views use.
    /// </summary>
    Accepted = SentManaged,

    /// <summary>The name the crash prompt uses for <see cref="Accepted"/>.</summary>
    Sent = SentManaged,

    /// <summary>The name the crash prompt uses for <see cref="AcceptedWithAttachmentErrors"/>.</summary>
    PartiallySent = AcceptedWithAttachmentErrors
}

/// <summary>
/// Machine-readable reasons for a feedback submission refusal.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackRefusalReason
{
    /// <summary>
    /// Managed endpoint submission is disabled because no default endpoint is
    /// configured.
    /// </summary>
    ManagedEndpointDisabled,

    /// <summary>
    /// Custom endpoint submission is disabled by policy.
    /// </summary>
    CustomEndpointDisabled,

    /// <summary>
    /// Durable queued delivery is disabled by policy.
    /// </summary>
    QueueDisabled,

    /// <summary>
    /// Local save is disabled by policy.
    /// </summary>
    LocalSaveDisabled,

    /// <summary>
    /// Diagnostics inclusion is disabled by policy.
    /// </summary>
    DiagnosticsDisabled,

    /// <summary>
    /// Attachment upload requested for custom endpoint but disabled by policy.
    /// </summary>
    CustomAttachmentsDisabled,

    /// <summary>
    /// Attachment upload is not supported by the configured endpoint.
    /// </summary>
    AttachmentsNotSupported,

    /// <summary>
    /// The caller is not eligible to submit to the managed endpoint.
    /// </summary>
    UnauthorizedManagedCaller,

    /// <summary>
    /// The caller is not eligible to submit diagnostics for this report.
    /// </summary>
    UnauthorizedDiagnosticsSubmission,

    /// <summary>
    /// The caller supplied an invalid endpoint override.
    /// </summary>
    InvalidEndpointOverride,

    /// <summary>
    /// The supplied adapter only supports remote submission.
    /// </summary>
    RemoteOnlyAdapter,

    /// <summary>
    /// The supplied adapter only supports local submission.
    /// </summary>
    LocalOnlyAdapter,

    /// <summary>
    /// Secure storage was required but unavailable.
    /// </summary>
    SecureStorageRequired,

    /// <summary>
    /// Sanitization was required but could not be performed.
    /// </summary>
    SanitizationRequired,

    /// <summary>
    /// Policy denied the specific operation.
    /// </summary>
    PolicyDenied,

    /// <summary>
    /// High-assurance mode keeps reports off the network.
    /// </summary>
    HighAssuranceEnforced,

    /// <summary>
    /// Feedback is turned off in the options.
    /// </summary>
    ModuleDisabled,

    /// <summary>
    /// The user has not confirmed the review of the payload.
    /// </summary>
    ReviewNotConfirmed,

    /// <summary>
    /// The name the feedback views use for <see cref="ManagedEndpointDisabled"/>.
    /// </summary>
    NoDestinationConfigured = ManagedEndpointDisabled
}

/// <summary>
/// Logical classes of product feedback handled by the canonical pipeline.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackKind
{
    /// <summary>
    /// A defect report or other problem observation.
    /// </summary>
    Defect,

    /// <summary>
    /// A request for a new capability or a product improvement.
    /// </summary>
    Suggestion,

    /// <summary>
    /// A general comment that falls outside the defect and suggestion classes.
    /// </summary>
    Comment
}

/// <summary>
/// A caller-selected boundary that the product feedback sanitizer should
/// enforce while producing the transmitted report text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SanitizationStrictness
{
    /// <summary>
    /// The balanced default policy for routine product feedback.
    /// </summary>
    Standard,

    /// <summary>
    /// A more conservative policy for cases where disclosure risk must be
    /// minimized before transmission.
    /// </summary>
    Strict
}

/// <summary>
/// A structured report captured by the application when the person chooses to
/// send feedback.
/// </summary>
public sealed record FeedbackDraft
{
    /// <summary>
    /// Gets the product-reported issue or idea that motivated the feedback.
    /// </summary>
    public required string Description { get; init; }

    /// <summary>
    /// Gets the classification that the feedback workflow should use when
    /// routing, recording, or sanitizing the report.
    /// </summary>
    public required FeedbackKind Kind { get; init; }

    /// <summary>
    /// Gets the optional application surface, dialog, or command context in
    /// which the feedback request originated.
    /// </summary>
    public string? FeatureContext { get; init; }

    /// <summary>
    /// Gets the optional approximate time at which the observed problem or
    /// idea-triggering interaction occurred.
    /// </summary>
    public DateTimeOffset? ObservedAt { get; init; }

    /// <summary>
    /// Gets the operation, command, or interaction that was being performed when the issue or idea occurred.
    /// </summary>
    public string? ActionDescription { get; init; }

    /// <summary>
    /// Gets the behavior the person expected before the problem occurred, or the behavior they would expect from the suggested change.
    /// </summary>
    public string? ExpectedResult { get; init; }

    /// <summary>
    /// Gets the behavior or state the person observed, or a description of what the current product lacks.
    /// </summary>
    public string? ActualResult { get; init; }

    /// <summary>
    /// Gets the repetition status, frequency, or trigger conditions that help interpret the feedback.
    /// </summary>
    public string? FrequencyDetails { get; init; }

    /// <summary>
    /// Gets the product state relevant to the feedback, **potentially** including document, tenant, account, connector, or workflow context.
    /// </summary>
    /// <remarks>
    /// State may directly, or indirectly with auxilliary data, identify tenant data that is never included automatically.
    /// </remarks>
    public string? AffectedResourceDescription { get; init; }

    /// <summary>
    /// Gets the exact visible message shown to the person, when one is present.
    /// </summary>
    public string? VisibleErrorMessage { get; init; }

    /// <summary>
    /// Gets additional context that, by either necessity or caller choice, one should supply for issue diagnosis and triage.
    /// </summary>
    /// <remarks>
    /// This data potentially includes screenshots, logs, and other highly sensitive data, and must be handled by the storing product appropriately.
    /// </remarks>
    public string? AdditionalContext { get; init; }

    /// <summary>
    /// Gets the local identifier that names the saved bundle and the backend's client report id.
    /// </summary>
    public required string LocalReportId { get; init; }

    /// <summary>
    /// Gets the product facts captured when the draft was created.
    /// </summary>
    public required ProductFeedbackContext Product { get; init; }

    public required FeedbackReportType Type { get; init; }
    public required FeedbackSeverity Severity { get; init; }
    public required string Title { get; init; }
    public string? FeatureArea { get; init; }
    public string? UserProvidedReproSteps { get; init; }
    public string? ExpectedBehavior { get; init; }
    public string? ActualBehavior { get; init; }
    public string? ContactEmail { get; init; }
    public FeedbackConsent Consent { get; init; } = new();
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<FeedbackAttachmentDraft> Attachments { get; init; } = [];
}

/// <summary>
/// A file associated with a feedback report, such as a screenshot or recent system log.
/// </summary>
/// <param name="FileName">The base name of the file (without path).</param>
/// <param name="ContentType">The MIME type of the file (e.g., "image/png", "text/plain").</param>
/// <param name="Data">The raw binary content of the file.</param>
public sealed record FeedbackAttachment(
    string FileName,
    string ContentType,
    byte[] Data);

/// <summary>
/// Product metadata required to classify, persist, and present feedback
/// consistently across applications.
/// </summary>
public sealed record ProductFeedbackContext
{
    /// <summary>
    /// Gets the stable key used by local storage, reporting endpoints, and
    /// downstream product routing.
    /// </summary>
    public required string ProductKey { get; init; }

    /// <summary>
    /// Gets the human-readable product name displayed to the person.
    /// </summary>
    public required string ProductName { get; init; }

    /// <summary>
    /// Gets the product version or build identifier.
    /// </summary>
    public required string ProductVersion { get; init; }

    /// <summary>
    /// Gets the release channel or build flavor, such as stable or preview.
    /// </summary>
    public required string BuildChannel { get; init; }

    /// <summary>
    /// Gets the human-readable operating system description.
    /// </summary>
    public required string OsDescription { get; init; }

    /// <summary>
    /// Gets the human-readable runtime description.
    /// </summary>
    public required string RuntimeDescription { get; init; }

    /// <summary>
    /// Gets a stable random installation identifier.
    /// </summary>
    /// <remarks>
    /// A random identifier, not a hardware identifier, is suitable for
    /// correlating local reports without introducing a new device identity
    /// surface.
    /// </remarks>
    public required string InstallationId { get; init; }

    /// <summary>
    /// Gets the current application session identifier.
    /// </summary>
    public string? SessionId { get; init; }

    /// <summary>
    /// Gets a caller-supplied correlation identifier for support triage.
    /// </summary>
    public string? CorrelationId { get; init; }

    /// <summary>
    /// Gets the optional active route or navigation location.
    /// </summary>
    public string? CurrentRoute { get; init; }

    /// <summary>
    /// Gets the optional application feature area associated with the report.
    /// </summary>
    public string? FeatureArea { get; init; }
}

/// <summary>
/// Controls whether diagnostics accompany a report when later transmission is
/// available.
/// </summary>
public sealed record FeedbackSubmitOptions
{
}

/// <summary>
/// Synchronous preflight request for product feedback authorization and policy.
/// </summary>
public sealed record FeedbackAuthorizationRequest
{
    /// <summary>
    /// Gets the intended classification of the feedback report.
    /// </summary>
    public required FeedbackKind Kind { get; init; }

    /// <summary>
    /// Gets whether diagnostics will be requested.
    /// </summary>
    public required bool IncludeDiagnostics { get; init; }

    /// <summary>
    /// Gets whether attachments will be uploaded.
    /// </summary>
    public required bool UploadAttachments { get; init; }

    /// <summary>
    /// Gets the caller-supplied correlation identifier, if one is available.
    /// </summary>
    public string? CorrelationId { get; init; }
}

/// <summary>
/// Indicates whether a feedback report should be uploaded to the Managed or Custom endpoint.
/// </summary>
public sealed record SubmissionRoute
{
    /// <summary>
    /// Indicates whether the report should be submitted to the managed service.
    /// </summary>
    public required bool ShouldSubmitToManaged { get; init; }

    /// <summary>
    /// Indicates whether the report should be submitted to a custom endpoint.
    /// </summary>
    public required bool ShouldSubmitToCustom { get; init; }
}

/// <summary>
/// Delivery mode for queued feedback reports.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SubmissionMode
{
    /// <summary>
    /// Saves locally only, without remote submission.
    /// </summary>
    LocalOnly,

    /// <summary>
    /// Saves locally and queues for later remote submission.
    /// </summary>
    LocalThenRemote
}

/// <summary>
/// A feedback report queued for later transmission.
/// </summary>
public sealed record PendingFeedbackReport
{
    /// <summary>
    /// Gets the local report identifier.
    /// </summary>
    public required string LocalReportId { get; init; }

    /// <summary>
    /// Gets the draft feedback report.
    /// </summary>
    public required FeedbackDraft Draft { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the report was queued.
    /// </summary>
    public required DateTimeOffset QueuedAtUtc { get; init; }

    /// <summary>
    /// Gets the number of transmission attempts made.
    /// </summary>
    public int AttemptCount { get; init; }

    /// <summary>
    /// Gets the UTC timestamp of the last transmission attempt, if any.
    /// </summary>
    public DateTimeOffset? LastAttemptUtc { get; init; }

    /// <summary>
    /// Gets the remote report identifier if successfully submitted.
    /// </summary>
    public string? RemoteReportId { get; init; }
}

/// <summary>
/// Result of a feedback submission attempt.
/// </summary>
public sealed record FeedbackSubmitResult
{
    /// <summary>
    /// Gets the outcome of the submission attempt.
    /// </summary>
    public required FeedbackSubmitOutcome Outcome { get; init; }

    /// <summary>
    /// Gets the local report identifier.
    /// </summary>
    public required string LocalReportId { get; init; }

    /// <summary>
    /// Gets the remote report identifier if submitted to an endpoint.
    /// </summary>
    public string? RemoteReportId { get; init; }

    /// <summary>
    /// Gets the file path where the report was saved locally, if applicable.
    /// </summary>
    public string? SavedFilePath { get; init; }

    /// <summary>
    /// Gets the reason for refusal, if the outcome is Refused or Unauthorized.
    /// </summary>
    public FeedbackRefusalReason? RefusalReason { get; init; }

    /// <summary>
    /// Gets the user-facing message describing the result.
    /// </summary>
    /// <remarks>
    /// This is plain text. UI shells may apply Markdown rendering.
    /// </remarks>
    public string? Message { get; init; }
}

/// <summary>
/// Configures sanitization of product feedback before transmission.
/// </summary>
public sealed record SanitizationPolicy
{
    /// <summary>
    /// Gets whether email addresses should be redacted.
    /// </summary>
    public bool RedactEmails { get; init; } = true;

    /// <summary>
    /// Gets whether URLs should be redacted.
    /// </summary>
    public bool RedactUrls { get; init; } = true;

    /// <summary>
    /// Gets whether file paths should be redacted.
    /// </summary>
    public bool RedactFilePaths { get; init; } = true;

    /// <summary>
    /// Gets whether tenant or organization names should be redacted.
    /// </summary>
    public bool RedactTenantNames { get; init; } = true;

    /// <summary>
    /// Gets whether access tokens or API keys should be redacted.
    /// </summary>
    public bool RedactTokens { get; init; } = true;

    /// <summary>
    /// Gets whether GUIDs should be redacted.
    /// </summary>
    public bool RedactGuids { get; init; }

    /// <summary>
    /// Gets whether stable identifiers should be hashed instead of removed.
    /// </summary>
    public bool HashStableIdentifiers { get; init; } = true;

    /// <summary>
    /// Gets the sanitization strictness level.
    /// </summary>
    public SanitizationStrictness Strictness { get; init; } = SanitizationStrictness.Standard;
}

/// <summary>
/// Result of sanitizing feedback content.
/// </summary>
public sealed record SanitizationResult
{
    /// <summary>
    /// Gets the sanitized text.
    /// </summary>
    public required string SanitizedText { get; init; }

    /// <summary>
    /// Gets a dictionary of redaction counts by category for auditing.
    /// </summary>
    /// <remarks>
    /// Example: `{"Email": 3, "Url": 2, "FilePath": 1}`
    /// </remarks>
    public IReadOnlyDictionary<string, int> RedactionCountsByCategory { get; init; } =
        new Dictionary<string, int>();
}
