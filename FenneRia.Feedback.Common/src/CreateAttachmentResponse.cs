/*
 * Returned when an attachment is created: its id, upload URI, blob name and expiry time.
 */
using System;

namespace FenneRia.Feedback.Common;
public sealed record CreateAttachmentResponse
{
    public required string AttachmentId { get; init; }
    public required Uri UploadUri { get; init; }
    public required string BlobName { get; init; }
    /// <summary>
    /// Not required, so it holds the default DateTimeOffset when left unset.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; init; }
}
