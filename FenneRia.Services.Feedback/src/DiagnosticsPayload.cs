using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Everything a caller supplies to the diagnostics sanitizer as raw
/// config/log text.
/// </summary>
internal sealed record DiagnosticsPayload
{
    /// <summary>Controls how aggressively emails/tokens/etc. are redacted.</summary>
    public required SanitizationStrictness SanitizationStrictness { get; init; }

    /// <summary>
    /// Non-secret key/value diagnostics (version, platform, channel) that
    /// are safe to include verbatim but still run through the redactor.
    /// </summary>
    public IReadOnlyDictionary<string, string> Summary { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Opaque, caller-named blobs of text to sanitize (recent logs, crash
    /// details, etc.). Section names pass through unchanged; only the
    /// <b>content</b> is redacted.
    /// </summary>
    public IReadOnlyDictionary<string, string> TextSections { get; init; } = new Dictionary<string, string>();
}
