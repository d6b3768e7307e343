/*
 * Describes one attachment before its bytes are uploaded: product key, client-side id, kind, file
 * name, content type and size.
 */
namespace FenneRia.Feedback.Common;

public sealed record CreateAttachmentRequest
{
    public required string ProductKey { get; init; }
    public required string LocalAttachmentId { get; init; }
    public required FeedbackAttachmentKind Kind { get; init; }
    public required string FileName { get; init; }
    public required string ContentType { get; init; }
    /// <summary>
    /// Being a long, the size can exceed the int range.
    /// </summary>
    public required long SizeBytes { get; init; }
    // Base64 encoded SHA256. Clients may omit this for MVP.
    public string? Sha256 { get; init; }
}
