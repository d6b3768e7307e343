using System;

namespace FenneRia.Feedback.Common;

/// <summary>
/// Represents sanitized structured exception diagnostics captured during local execution.
/// </summary>
public sealed record FeedbackDiagnosticsException
{
    /// <summary>Gets or sets the exception type name.</summary>
    public required string ExceptionType { get; init; }

    /// <summary>Gets or sets the redacted exception message.</summary>
    public required string MessageSanitized { get; init; }

    /// <summary>Gets or sets the redacted stack trace excerpt.</summary>
    public required string StackTraceSanitized { get; init; }

    /// <summary>Gets or sets an optional safe feature area label.</summary>
    public string? FeatureArea { get; init; }

    /// <summary>Gets or sets an optional safe last route label.</summary>
    public string? LastRoute { get; init; }

    /// <summary>Gets or sets an optional safe last retained job type label.</summary>
    public string? LastJobType { get; init; }

    /// <summary>Gets or sets an optional safe last retained operation type label.</summary>
    public string? LastOperationType { get; init; }

    /// <summary>Gets or sets the UTC timestamp when the exception was captured.</summary>
    public DateTimeOffset OccurredAtUtc { get; init; }
}
