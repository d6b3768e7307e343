/*
 * Contract for recording crashes, either from separate fields or from a backend exception, and for
 * reading recent reports and the directory that holds them.
 */
using FenneRia.Models;

namespace FenneRia.Services.Services.Observability;

public interface ICrashReportService
{
    void RecordCrash(string source, string errorType, string message, string? stackTrace, string? context);

    /// <summary>Records a backend crash.</summary>
    void RecordBackendCrash(Exception ex, string? context = null);

    IReadOnlyList<CrashReport> GetRecentReports(int count = 20);

    string GetReportDirectory();
}
