using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Services.Feedback;

/// <summary>
/// The caller's contribution to a diagnostic bundle run. Opt-in pieces are
/// optional and may be left unset.
/// </summary>
public sealed record DiagnosticBundleRequest
{
    /// <summary>The feedback draft to anchor the bundle envelope to.</summary>
    public required FeedbackDraft Draft { get; init; }

    /// <summary>Controls which optional diagnostics are included.</summary>
    public required DiagnosticBundleMode Mode { get; init; }

    /// <summary>The sanitizer's redaction strictness. Defaults to
    /// <see cref="SanitizationStrictness.Standard" />.</summary>
    public SanitizationStrictness Strictness { get; init; } = SanitizationStrictness.Standard;

    /// <summary>An already-captured crash summary, if any.</summary>
    public CrashSummary? Crash { get; init; }

    /// <summary>Raw recent-log text the caller captured explicitly (for
    /// example, from an in-memory log ring).</summary>
    public string? RawRecentLogExcerpt { get; init; }

    /// <summary>
    /// Id of the provider whose app-specific job or generation summary should
    /// be folded into the bundle.
    /// </summary>
    public string? JobSummaryProviderId { get; init; }
}
