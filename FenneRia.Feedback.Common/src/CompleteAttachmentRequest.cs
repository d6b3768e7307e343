namespace FenneRia.Feedback.Common;
/// <summary>
/// Called after the app uploads bytes directly to blob storage.
/// </summary>
public sealed record CompleteAttachmentRequest
{
    public required string ProductKey { get; init; }
    // Base64 encoded SHA256 if the client computed it.
    public string? Sha256 { get; init; }
    /// <summary>
    /// Required, unlike Sha256, so every confirmation carries the uploaded size.
    /// </summary>
    public required long SizeBytes { get; init; }
}
