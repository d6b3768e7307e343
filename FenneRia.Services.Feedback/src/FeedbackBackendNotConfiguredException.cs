namespace FenneRia.Services.Feedback;

/// <summary>
/// Thrown by <see cref="DisabledFeedbackBackendClient"/> because no feedback backend client is configured.
/// </summary>
internal sealed class FeedbackBackendNotConfiguredException : System.InvalidOperationException
{
    /// <summary>
    /// The type is internal, so callers outside this assembly can only catch it as
    /// InvalidOperationException.
    /// </summary>
    public FeedbackBackendNotConfiguredException()
        : base("No feedback backend client is configured; submission is unavailable and the report can be saved locally instead.")
    {
    }
}
