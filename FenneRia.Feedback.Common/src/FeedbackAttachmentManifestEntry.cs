namespace FenneRia.Feedback.Common;

/// <summary>
/// Describes one prepared attachment within a submission manifest.
/// </summary>
public sealed record FeedbackAttachmentManifestEntry
{
    /// <summary>Stable attachment identifier within one submission manifest.</summary>
    public required string LocalAttachmentId { get; init; }

    /// <summary>Prepared attachment category.</summary>
    public required FeedbackAttachmentKind Kind { get; init; }

    /// <summary>Storage-safe filename.</summary>
    public required string FileName { get; init; }

    /// <summary>Canonical content type for the stored bytes.</summary>
    public required string ContentType { get; init; }

    /// <summary>Size in bytes.</summary>
    public required long SizeBytes { get; init; }

    /// <summary>Optional SHA-256 digest.</summary>
    public string? Sha256 { get; init; }
}
