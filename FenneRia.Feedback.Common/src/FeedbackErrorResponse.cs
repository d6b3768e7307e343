namespace FenneRia.Feedback.Common;

/// <summary>
/// Transport envelope for feedback API error responses.
/// </summary>
public sealed record FeedbackErrorResponse
{
    /// <summary>Gets or sets the structured error payload.</summary>
    public required FeedbackError Error { get; init; }
}
