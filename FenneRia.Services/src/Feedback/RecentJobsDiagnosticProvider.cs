/*
 * Builds a flat, string-valued snapshot of job history for a diagnostic report. CollectAsync
 * fetches the history once and writes per-record entries under job.N. keys, where N is the
 * record's position in the returned list. While doing so it accumulates per-status and per-type
 * tallies and an error count, which are added after the loop. Helpers classify a record as
 * erroneous, derive its run time from two timestamp strings, and bump a counter in a sorted map.
 * All work is synchronous, and the result is wrapped in an already-completed ValueTask.
 */
using System.Globalization;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Supplies bounded, value-only aggregates about recent job records for diagnostic reports.
/// </summary>
public sealed class RecentJobsDiagnosticProvider : IDiagnosticContextProvider
{
    public const string RecentJobsProviderId = "jobs.recent";

    /// <summary>
    /// The most recent job records folded into the aggregate.
    /// </summary>
    public const int RecentJobCount = 20;

    private readonly IJobService _jobs;

    public RecentJobsDiagnosticProvider(IJobService jobs)
    {
        _jobs = jobs ?? throw new ArgumentNullException(nameof(jobs));
    }

    public string ProviderId => RecentJobsProviderId;

    public ValueTask<DiagnosticContextContribution> CollectAsync(
        DiagnosticCollectionContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // RecentJobCount is passed straight to the job service, and records are numbered in the
        // order it returns them.
        var jobs = _jobs.GetAllJobHistory(RecentJobCount);
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["jobCount"] = jobs.Count.ToString(CultureInfo.InvariantCulture)
        };

        // With no history only jobCount (0) is reported; failedJobCount and the count entries are
        // absent rather than zero.
        if (jobs.Count == 0)
        {
            return ValueTask.FromResult(new DiagnosticContextContribution { ProviderId = ProviderId, Values = values });
        }

        // Sorted ordinal maps make the statusCount. and typeCount. entries get added in a stable
        // key order.
        var byStatus = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var byType = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var failedCount = 0;

        for (var i = 0; i < jobs.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = jobs[i];

            Increment(byStatus, record.Status.ToString());
            Increment(byType, record.JobType.ToString());

            // Counts every record HadError flags, not just those with Failed status; a record with
            // a non-blank ErrorMessage is counted whatever its status.
            if (HadError(record))
            {
                failedCount++;
            }

            var prefix = "job." + i.ToString(CultureInfo.InvariantCulture) + ".";
            values[prefix + "type"] = record.JobType.ToString();
            values[prefix + "status"] = record.Status.ToString();
            values[prefix + "failureReason"] = record.FailureReason.ToString();
            values[prefix + "hadError"] = HadError(record) ? "true" : "false";
            // Completion here only means CompletedAt is non-empty; a whitespace-only value reports
            // true yet yields no duration.
            values[prefix + "completed"] = !string.IsNullOrEmpty(record.CompletedAt) ? "true" : "false";

            var duration = DurationSeconds(record);
            // The durationSeconds key is left out entirely when no duration can be derived.
            if (duration.HasValue)
            {
                values[prefix + "durationSeconds"] = duration.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        values["failedJobCount"] = failedCount.ToString(CultureInfo.InvariantCulture);

        foreach (var entry in byStatus)
        {
            values["statusCount." + entry.Key] = entry.Value.ToString(CultureInfo.InvariantCulture);
        }

        foreach (var entry in byType)
        {
            values["typeCount." + entry.Key] = entry.Value.ToString(CultureInfo.InvariantCulture);
        }

        return ValueTask.FromResult(new DiagnosticContextContribution
        {
            ProviderId = ProviderId,
            Values = values
        });
    }

    private static bool HadError(JobRecord record)
    {
        return record.FailureReason != JobFailureReason.None
               || record.Status == JobStatus.Failed
               || !string.IsNullOrWhiteSpace(record.ErrorMessage);
    }

    private static long? DurationSeconds(JobRecord record)
    {
        if (!TryParseTimestamp(record.StartedAt, out var started) ||
            !TryParseTimestamp(record.CompletedAt, out var completed))
        {
            return null;
        }

        var delta = completed - started;
        // A negative span (completion before start) gives null, and the cast truncates: 90.9
        // seconds becomes 90.
        return delta < TimeSpan.Zero ? null : (long)delta.TotalSeconds;
    }

    private static bool TryParseTimestamp(string? value, out DateTimeOffset parsed)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            parsed = default;
            return false;
        }

        // Text without an offset is read as UTC, so both timestamps compare on the same basis.
        return DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.RoundtripKind,
            out parsed);
    }

    private static void Increment(IDictionary<string, int> counts, string key)
    {
        counts[key] = counts.TryGetValue(key, out var current) ? current + 1 : 1;
    }
}
