using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

/// <summary>
/// The feedback backend's API: create a report, then for each attachment request an upload slot,
/// upload the bytes to it and confirm the upload.
/// </summary>
public interface IFeedbackBackendClient
{
    ValueTask<CreateFeedbackReportResponse> CreateReportAsync(
        CreateFeedbackReportRequest request,
        CancellationToken cancellationToken);

    ValueTask<CreateAttachmentResponse> CreateAttachmentAsync(
        string reportId,
        CreateAttachmentRequest request,
        CancellationToken cancellationToken);

    ValueTask UploadAttachmentAsync(
        Uri uploadUri,
        Stream content,
        string contentType,
        CancellationToken cancellationToken);

    ValueTask<CompleteAttachmentResponse> CompleteAttachmentAsync(
        string reportId,
        string attachmentId,
        CompleteAttachmentRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// The backend answered with an error; <see cref="ErrorCode"/> holds its <see cref="FeedbackErrorCode"/>
/// text, or null when the answer carried none.
/// </summary>
public sealed class FeedbackBackendException : Exception
{
    public FeedbackBackendException(System.Net.HttpStatusCode statusCode, string? errorCode, string message, string? correlationId)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
        CorrelationId = correlationId;
    }

    public System.Net.HttpStatusCode StatusCode { get; }
    public string? ErrorCode { get; }
    public string? CorrelationId { get; }
}
