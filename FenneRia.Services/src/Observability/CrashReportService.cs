using System.Text.Json;
using FenneRia.Common;
using FenneRia.Models;
using FenneRia.Services.Feedback;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace FenneRia.Services.Services.Observability;

/// <summary>
/// Records each crash as one JSON file (<c>crash-&lt;utc&gt;-&lt;id&gt;.json</c>) in the feedback
/// crash-reports folder, so the next start can offer it for a report. Unsanitized: the crash
/// prompt sanitizes before anything is shown or sent.
/// </summary>
public sealed class CrashReportService : ICrashReportService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _directory;
    private readonly ILogger<CrashReportService> _logger;

    public CrashReportService(IOptions<FeedbackOptions> options, ILogger<CrashReportService> logger)
    {
        var configured = options.Value.CrashReportsDirectory;
        // A blank or whitespace-only setting falls back to a crash-reports folder under the
        // diagnostics root.
        _directory = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(AppIdentity.DiagnosticsRoot, "crash-reports")
            : configured;
        _logger = logger;
    }

    public void RecordCrash(string source, string errorType, string message, string? stackTrace, string? context)
    {
        var report = new CrashReport
        {
            Id = Guid.NewGuid().ToString("N"),
            OccurredAtUtc = DateTimeOffset.UtcNow,
            Source = source,
            ErrorType = errorType,
            Message = message,
            StackTrace = stackTrace,
            Context = context,
        };
        // The folder is created on every call, so deleting it between crashes is harmless.
        Directory.CreateDirectory(_directory);
        // A fixed-width UTC stamp ahead of the id makes ordinal name order equal time order, which
        // GetRecentReports relies on. The id separates crashes in the same millisecond.
        var path = Path.Combine(_directory, $"crash-{report.OccurredAtUtc:yyyyMMddHHmmssfff}-{report.Id}.json");
        // Write errors are not caught here; they reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(report, Json));
        _logger.LogError("Crash recorded from {Source}: {ErrorType} ({ReportId})", source, errorType, report.Id);
    }

    public void RecordBackendCrash(Exception ex, string? context = null) =>
        RecordCrash("backend", ex.GetType().FullName ?? ex.GetType().Name, ex.Message, ex.ToString(), context);

    /// <summary>Newest first; a file that cannot be read is skipped.</summary>
    public IReadOnlyList<CrashReport> GetRecentReports(int count = 20)
    {
        if (!Directory.Exists(_directory)) return [];
        var reports = new List<CrashReport>();
        foreach (var file in Directory.EnumerateFiles(_directory, "crash-*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
        {
            // Only successfully read reports count toward the limit. A count of zero or less gives
            // an empty list.
            if (reports.Count >= count) break;
            try
            {
                // A file holding JSON null is skipped without a warning.
                if (JsonSerializer.Deserialize<CrashReport>(File.ReadAllText(file), Json) is { } report)
                    reports.Add(report);
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // Only IO and JSON errors are skipped; access errors and others propagate.
                _logger.LogWarning(ex, "Skipping unreadable crash report {File}", file);
            }
        }
        return reports;
    }

    public string GetReportDirectory() => _directory;
}
