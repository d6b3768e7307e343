/*
 * Turns a list of exposure findings into CSV, Markdown or JSON text, replacing URLs in free-text
 * fields with a marker. CSV and Markdown share the Columns table, which is handed to
 * TabularExporter. JSON builds its own objects but applies the same redaction to the owner, title,
 * explanation, limitation and evidence detail.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FenneRia.Common.Models.Protect;
using FenneRia.Services.Services.Export;
namespace FenneRia.Services.Services.Protect;
public static class ProtectFindingExporter
{
    private const string RedactedMarker = "[link removed]";

    /// <summary>
    /// Matches from the scheme up to the next whitespace, so trailing punctuation attached to a
    /// URL, such as a comma or closing parenthesis, is replaced together with it.
    /// </summary>
    private static readonly Regex UrlPattern =
        new Regex(@"https?://\S+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Shared flat columns for the tabular formats; the same redaction follows through to JSON.
    private static readonly TabularColumn<ExposureFinding>[] Columns =
    [
        new("RuleId", f => f.RuleId),
        new("Severity", f => f.Severity.ToString()),
        new("Status", f => f.Status.ToString()),
        new("Owner", f => Redact(f.Owner)),
        new("Score", f => f.Score.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        new("Title", f => Redact(f.Title)),
        new("SiteId", f => f.SiteId ?? ""),
        new("DriveId", f => f.DriveId ?? ""),
        new("ItemId", f => f.ItemId ?? ""),
        new("FirstObservedAt", f => f.FirstObservedAt.ToString("o")),
        new("LastObservedAt", f => f.LastObservedAt.ToString("o")),
        new("Reliability", f => f.Reliability.ToString()),
        new("RemediationSupport", f => f.RemediationSupport.ToString()),
        new("Explanation", f => Redact(f.Explanation)),
        new("Limitation", f => Redact(f.LimitationText)),
        new("Evidence", EvidenceSummary),
    ];

    /// <summary>
    /// Any format value other than the three handled throws ArgumentOutOfRangeException.
    /// </summary>
    public static string Export(IReadOnlyList<ExposureFinding> findings, ProtectExportFormat format) => format switch
    {
        ProtectExportFormat.Csv => TabularExporter.ToCsv(Columns, findings),
        ProtectExportFormat.Json => ToJson(findings),
        ProtectExportFormat.Markdown => TabularExporter.ToMarkdown(Columns, findings),
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Unknown export format."),
    };

    /// <summary>
    /// A null input becomes an empty string, so null text fields export as "" rather than null.
    /// </summary>
    private static string Redact(string? s) => s is null ? "" : UrlPattern.Replace(s, RedactedMarker);

    /// <summary>
    /// Each evidence ref renders as source:endpoint@timestamp (reliability), followed by the
    /// redacted raw detail when it is not blank; refs are joined with " | ", and no refs gives "".
    /// </summary>
    private static string EvidenceSummary(ExposureFinding f) => string.Join(" | ", f.EvidenceRefs.Select(e =>
        $"{e.SourceSystem}:{e.EndpointClass}@{e.ObservedAt:o} ({e.Reliability})" +
        (string.IsNullOrWhiteSpace(e.RawDetail) ? "" : " " + Redact(e.RawDetail))));

    /// <summary>
    /// Unlike the tabular columns, Score and the timestamps stay native JSON values and the site,
    /// drive and item ids stay null when absent; RawDetail is always emitted, as "" when null.
    /// </summary>
    private static string ToJson(IReadOnlyList<ExposureFinding> findings) =>
        JsonSerializer.Serialize(findings.Select(f => new
        {
            f.RuleId,
            Severity = f.Severity.ToString(),
            Status = f.Status.ToString(),
            Owner = Redact(f.Owner),
            f.Score,
            Title = Redact(f.Title),
            f.SiteId,
            f.DriveId,
            f.ItemId,
            f.FirstObservedAt,
            f.LastObservedAt,
            Reliability = f.Reliability.ToString(),
            RemediationSupport = f.RemediationSupport.ToString(),
            Explanation = Redact(f.Explanation),
            Limitation = Redact(f.LimitationText),
            Evidence = f.EvidenceRefs.Select(e => new { e.SourceSystem, e.EndpointClass, e.ObservedAt, Reliability = e.Reliability.ToString(), RawDetail = Redact(e.RawDetail) }),
        }), new JsonSerializerOptions { WriteIndented = true });
}
