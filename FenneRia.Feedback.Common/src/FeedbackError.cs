namespace FenneRia.Feedback.Common;

/// <summary>
/// Represents a feedback API error payload.
/// </summary>
public sealed record FeedbackError
{
    /// <summary>Gets or sets the stable machine-readable error code.</summary>
    public required string Code { get; init; }

    /// <summary>Gets or sets the human-readable error message.</summary>
    public required string Message { get; init; }

    /// <summary>Gets or sets an optional trace identifier for support correlation.</summary>
    public string? CorrelationId { get; init; }
}
