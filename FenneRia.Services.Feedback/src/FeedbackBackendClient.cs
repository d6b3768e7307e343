using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

/// <summary>
/// HTTP client for the feedback backend at <see cref="FeedbackOptions.ApiBaseUri"/>. Every API call
/// carries the <see cref="FeedbackApiHeaders"/> (product key, client version, installation id,
/// request id) and, when set, the functions key; bodies use <see cref="FeedbackWireJson"/>.
/// Attachment bytes go straight to the upload URI the backend hands out, without those headers.
/// An error answer throws <see cref="FeedbackBackendException"/> with the answer's error code.
/// </summary>
public sealed class FeedbackBackendClient : IFeedbackBackendClient
{
    private readonly HttpClient _http;
    private readonly FeedbackOptions _options;
    private readonly IProductFeedbackContextProvider _product;

    public FeedbackBackendClient(
        HttpClient http,
        IOptions<FeedbackOptions> options,
        IProductFeedbackContextProvider product)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _product = product ?? throw new ArgumentNullException(nameof(product));
    }

    public ValueTask<CreateFeedbackReportResponse> CreateReportAsync(
        CreateFeedbackReportRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<CreateFeedbackReportResponse>("reports", request, request.ClientReportId, cancellationToken);

    public ValueTask<CreateAttachmentResponse> CreateAttachmentAsync(
        string reportId,
        CreateAttachmentRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<CreateAttachmentResponse>(
            $"reports/{Uri.EscapeDataString(reportId)}/attachments", request, request.LocalAttachmentId, cancellationToken);

    /// <summary>
    /// A blob upload: one PUT of the whole stream, bounded by
    /// <see cref="FeedbackOptions.AttachmentUploadTimeout"/>.
    /// </summary>
    public async ValueTask UploadAttachmentAsync(
        Uri uploadUri,
        Stream content,
        string contentType,
        CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_options.AttachmentUploadTimeout);

        using var request = new HttpRequestMessage(HttpMethod.Put, uploadUri) { Content = new StreamContent(content) };
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        request.Headers.Add("x-ms-blob-type", "BlockBlob");

        using HttpResponseMessage response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);
        await ThrowIfErrorAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask<CompleteAttachmentResponse> CompleteAttachmentAsync(
        string reportId,
        string attachmentId,
        CompleteAttachmentRequest request,
        CancellationToken cancellationToken) =>
        PostAsync<CompleteAttachmentResponse>(
            $"reports/{Uri.EscapeDataString(reportId)}/attachments/{Uri.EscapeDataString(attachmentId)}/complete",
            request,
            attachmentId,
            cancellationToken);

    private async ValueTask<T> PostAsync<T>(string path, object body, string requestId, CancellationToken cancellationToken)
    {
        Uri baseUri = _options.ApiBaseUri ?? throw new FeedbackBackendNotConfiguredException();
        ProductFeedbackContext product = await _product.GetContextAsync(cancellationToken).ConfigureAwait(false);

        using var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUri.AbsoluteUri.TrimEnd('/')}/api/feedback/{path}")
        {
            Content = JsonContent.Create(body, body.GetType(), options: FeedbackWireJson.Options),
        };

        // A blank key is left out, so the backend answers UnauthorizedProductKey instead of
        // seeing an empty header.
        if (!string.IsNullOrEmpty(_options.ProductApiKey))
        {
            request.Headers.Add(FeedbackApiHeaders.ProductKey, _options.ProductApiKey);
        }

        if (!string.IsNullOrEmpty(_options.FunctionKey))
        {
            request.Headers.Add("x-functions-key", _options.FunctionKey);
        }

        request.Headers.Add(FeedbackApiHeaders.ClientVersion, _options.ProductVersion);
        request.Headers.Add(FeedbackApiHeaders.InstallationId, product.InstallationId);
        // The id is derived from the report or attachment, so a retried call repeats it.
        request.Headers.Add(FeedbackApiHeaders.RequestId, requestId);

        using HttpResponseMessage response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await ThrowIfErrorAsync(response, cancellationToken).ConfigureAwait(false);

        return await response.Content.ReadFromJsonAsync<T>(FeedbackWireJson.Options, cancellationToken).ConfigureAwait(false)
            ?? throw new FeedbackBackendException(response.StatusCode, null, "The feedback backend returned an empty answer.", null);
    }

    private static async ValueTask ThrowIfErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        FeedbackError? error = null;
        try
        {
            error = (await response.Content.ReadFromJsonAsync<FeedbackErrorResponse>(FeedbackWireJson.Options, cancellationToken)
                .ConfigureAwait(false))?.Error;
        }
        catch (JsonException)
        {
            // A body that is no error envelope (a proxy page, for example) leaves the code null.
        }

        throw new FeedbackBackendException(
            response.StatusCode,
            error?.Code,
            error?.Message ?? $"The feedback backend answered {(int)response.StatusCode}.",
            error?.CorrelationId);
    }
}
