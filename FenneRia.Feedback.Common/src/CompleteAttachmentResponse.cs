/*
 * Result of completing an attachment upload: the attachment id and a status string.
 */
namespace FenneRia.Feedback.Common;
public sealed record CompleteAttachmentResponse
{
    public required string AttachmentId { get; init; }
    public required string Status { get; init; }
}
