using System.Collections.Generic;

namespace FenneRia.Feedback.Common;

/// <summary>
/// Represents sanitized diagnostic data associated with feedback reports.
/// </summary>
public sealed record FeedbackDiagnostics
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FeedbackDiagnostics"/> class.
    /// </summary>
    public FeedbackDiagnostics()
    {
        // Defaults Summary to an empty map so a record built without it never holds null. An
        // initializer that sets Summary replaces this one, because initializers run after the
        // constructor.
        Summary = new Dictionary<string, string>();
    }

    /// <summary>Gets or sets the sanitization strictness applied before submission.</summary>
    public required string SanitizationStrictness { get; init; }

    /// <summary>Gets or sets the key-value summary of sanitized diagnostics.</summary>
    public IReadOnlyDictionary<string, string> Summary { get; init; }

    /// <summary>Gets or sets an excerpt of recent logs.</summary>
    public string? RecentLogExcerpt { get; init; }

    /// <summary>Gets or sets the structured exception details (if any).</summary>
    public FeedbackDiagnosticsException? Exception { get; init; }
}
