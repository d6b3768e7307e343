using System.Globalization;
using FenneRia.Services.Feedback;

namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Supplies the most recent log lines, passed through the privacy sanitizer, for diagnostic
/// reports.
/// </summary>
public sealed class LogExcerptDiagnosticProvider : IDiagnosticContextProvider
{
    public const string LogExcerptProviderId = "logs.recent";

    /// <summary>
    /// The most recent log lines folded into the excerpt.
    /// </summary>
    public const int RecentLineCount = 200;

    private readonly IPrivacySanitizer _sanitizer;
    private readonly IRecentLogSource _logs;

    public LogExcerptDiagnosticProvider(IPrivacySanitizer sanitizer, IRecentLogSource logs)
    {
        _sanitizer = sanitizer ?? throw new ArgumentNullException(nameof(sanitizer));
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    }

    public string ProviderId => LogExcerptProviderId;

    public ValueTask<DiagnosticContextContribution> CollectAsync(
        DiagnosticCollectionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // Up to 200 lines are asked for. lineCount records how many actually came back.
        var lines = _logs.GetRecentLines(RecentLineCount);
        // Only strictness comes from the context. Under Strict, GUIDs are redacted as well.
        var excerpt = _sanitizer.SanitizeText(
            string.Join(Environment.NewLine, lines),
            new SanitizationPolicy { Strictness = context.Strictness });

        // Redaction counts from the excerpt are dropped; only the sanitized text enters the
        // contribution.
        return ValueTask.FromResult(new DiagnosticContextContribution
        {
            ProviderId = ProviderId,
            Values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["lineCount"] = lines.Count.ToString(CultureInfo.InvariantCulture)
            },
            TextSections = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["excerpt"] = excerpt.SanitizedText
            }
        });
    }
}
