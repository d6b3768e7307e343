using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace FenneRia.Services.Feedback;

/// <summary>
/// The bundle builder's contract; the class body stands in DiagnosticBundleBuilder.Build.cs.
/// </summary>
public sealed partial class DiagnosticBundleBuilder : IDiagnosticBundleBuilder;

/// <summary>
/// Which diagnostics a bundle carries. Minimal holds only the report text and product facts;
/// every other mode adds provider output, the log excerpt and the job summary.
/// </summary>
public enum DiagnosticBundleMode
{
    Minimal,
    Standard,

    /// <summary>Built only to list what a bundle would hold, for the review step.</summary>
    ListingOnly,
}

public sealed record BuiltDiagnosticBundle
{
    public required string LocalReportId { get; init; }
    public required string ProductKey { get; init; }
    public required DiagnosticBundleMode Mode { get; init; }
    public required IReadOnlyList<DiagnosticBundleFile> Files { get; init; }
    public required bool HasDiagnostics { get; init; }
    /// <summary>
    /// Empty map when not set, so it is not null by default.
    /// </summary>
    public IReadOnlyDictionary<string, int> RedactionCountsByCategory { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// Both values go in unchanged, so ProductKey "a" and LocalReportId "7" give
    /// "mimetix-feedback-a-7.zip".
    /// </summary>
    public string ZipFileName => $"mimetix-feedback-{ProductKey}-{LocalReportId}.zip";

    /// <summary>
    /// The review step's itemized list: one entry per file, sized as UTF-8 text, then the user's
    /// attachments; the redaction counts are the bundle's.
    /// </summary>
    public FeedbackPreview ToPreview(IEnumerable<FeedbackAttachmentDraft> attachments)
    {
        List<FeedbackPreviewEntry> entries =
        [
            .. Files.Select(f => new FeedbackPreviewEntry
            {
                Name = f.Name,
                ContentKind = f.Name switch
                {
                    "feedback-report.json" => FeedbackPreviewContentKind.Text,
                    "sanitized-recent-log.txt" => FeedbackPreviewContentKind.LogExcerpt,
                    "product-context.json" or "README.txt" => FeedbackPreviewContentKind.Metadata,
                    _ => FeedbackPreviewContentKind.Diagnostics,
                },
                SizeBytes = Encoding.UTF8.GetByteCount(f.Content),
            }),
            .. attachments.Select(a => new FeedbackPreviewEntry
            {
                Name = a.FileName,
                ContentKind = FeedbackPreviewContentKind.Attachment,
                SizeBytes = a.SizeBytes,
            }),
        ];
        return new FeedbackPreview
        {
            Entries = entries,
            TotalSizeBytes = entries.Sum(e => e.SizeBytes),
            RedactionCountsByCategory = RedactionCountsByCategory,
        };
    }
}

public sealed record DiagnosticBundleFile
{
    public required string Name { get; init; }
    public required string Content { get; init; }
}
