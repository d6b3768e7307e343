/*
 * Stands in for a real feedback backend: each member is expression-bodied rather than async, so
 * the exception is thrown as soon as the method is called, before any ValueTask exists.
 */
using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Client used when no feedback backend is configured.
/// It always throws <see cref="FeedbackBackendNotConfiguredException"/>.
/// </summary>
public sealed class DisabledFeedbackBackendClient : IFeedbackBackendClient
{
    /// <summary>
    /// The request and token are ignored and nothing is sent.
    /// </summary>
    public ValueTask<CreateFeedbackReportResponse> CreateReportAsync(
        CreateFeedbackReportRequest request,
        CancellationToken cancellationToken) =>
        throw new FeedbackBackendNotConfiguredException();

    /// <summary>
    /// reportId is not checked, so any value, including null, reaches the same throw.
    /// </summary>
    public ValueTask<CreateAttachmentResponse> CreateAttachmentAsync(
        string reportId,
        CreateAttachmentRequest request,
        CancellationToken cancellationToken) =>
        throw new FeedbackBackendNotConfiguredException();

    /// <summary>
    /// The content stream is neither read nor disposed, so the caller keeps ownership of it.
    /// </summary>
    public ValueTask UploadAttachmentAsync(
        Uri uploadUri,
        Stream content,
        string contentType,
        CancellationToken cancellationToken) =>
        throw new FeedbackBackendNotConfiguredException();

    /// <summary>
    /// Arguments are ignored, as in the other members.
    /// </summary>
    public ValueTask<CompleteAttachmentResponse> CompleteAttachmentAsync(
        string reportId,
        string attachmentId,
        CompleteAttachmentRequest request,
        CancellationToken cancellationToken) =>
        throw new FeedbackBackendNotConfiguredException();
}
