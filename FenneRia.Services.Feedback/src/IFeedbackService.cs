namespace FenneRia.Services.Feedback;

/// <summary>
/// Turns a user's report into a draft, then sends it to the feedback backend or saves it on this
/// device.
/// </summary>
public interface IFeedbackService
{
    /// <summary>Stamps the request with a local report id and the current product facts.</summary>
    ValueTask<FeedbackDraft> CreateDraftAsync(FeedbackDraftRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Sends the draft with its sanitized bundle. Refusals and send failures come back as a result,
    /// never as an exception, so the caller can offer to save locally.
    /// </summary>
    ValueTask<FeedbackSubmitResult> SubmitAsync(FeedbackDraft draft, CancellationToken cancellationToken);

    /// <summary>Writes the sanitized bundle into <paramref name="directoryPath"/>.</summary>
    ValueTask<FeedbackSaveResult> SaveLocallyAsync(FeedbackDraft draft, string? directoryPath, CancellationToken cancellationToken);
}
