/*
 * Lists files to suggest for archiving. These are stale files from the analysis service that were
 * last modified more than two years ago and are not already under an _Archive folder.
 * GetCandidatePage filters one page of the analysis query. GetCandidates calls it repeatedly,
 * advancing skip by EnumerationPageSize until a page reports no more, and returns everything
 * sorted oldest first.
 */
using System.Globalization;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Remediation;

public sealed class ArchiveCandidateService : IArchiveCandidateService
{
    public const int EnumerationPageSize = 500;

    private readonly IAnalysisService _analysis;

    public ArchiveCandidateService(IAnalysisService analysis)
    {
        _analysis = analysis;
    }

    public IReadOnlyList<ArchiveCandidate> GetCandidates(string driveId, string scopePath)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return Array.Empty<ArchiveCandidate>();
        }

        var collected = new List<ArchiveCandidate>();
        var skip = 0;
        // The loop stops only when a page reports HasMore false; with 1200 matches the skips are
        // 0, 500 and 1000.
        while (true)
        {
            var page = GetCandidatePage(driveId, scopePath, skip, EnumerationPageSize);
            collected.AddRange(page.Candidates);
            if (!page.HasMore)
            {
                break;
            }
            skip += EnumerationPageSize;
        }

        return collected.OrderBy(c => c.LastModified).ToList();
    }

    public ArchiveCandidatePage GetCandidatePage(string driveId, string scopePath, int skip, int take)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return ArchiveCandidatePage.Empty;
        }

        var threshold = DateTime.UtcNow.AddYears(-2);
        var (pageStale, totalMatched) = _analysis.QueryStaleFilePage(driveId, scopePath, threshold, skip, take);
        var pageItems = pageStale ?? Array.Empty<Models.StaleFile>();

        var eligible = new List<ArchiveCandidate>();
        foreach (var stale in pageItems)
        {
            if (stale is null || string.IsNullOrEmpty(stale.Id))
            {
                continue;
            }

            var modified = ParseTimestamp(stale.LastModified);
            // The age test is repeated here, so entries whose timestamp is missing, unparseable or
            // not strictly older than the threshold are dropped.
            if (modified is null || modified.Value >= threshold)
            {
                continue;
            }

            var parentPath = stale.ParentPath ?? string.Empty;
            if (IsInsideArchiveFolder(parentPath))
            {
                continue;
            }

            eligible.Add(new ArchiveCandidate(stale.Id, stale.Name ?? string.Empty, parentPath, stale.Size, modified));
        }

        // This uses the raw page count, not the eligible count, so a page whose items were all
        // filtered out still reports more; skip 500 with 500 items and 1200 matched gives true.
        var hasMore = skip + pageItems.Count < totalMatched;
        return new ArchiveCandidatePage(eligible.OrderBy(c => c.LastModified).ToList(), totalMatched, hasMore);
    }

    private static DateTime? ParseTimestamp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // A timestamp without an offset is read as UTC, and the result is converted to UTC to
        // compare with the UtcNow threshold.
        return DateTime.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var parsed)
            ? parsed
            : null;
    }

    private static bool IsInsideArchiveFolder(string parentPath)
    {
        if (string.IsNullOrEmpty(parentPath))
        {
            return false;
        }

        // Only whole segments match, ignoring case and empty segments, so 'Docs/_archive/x'
        // matches but 'Docs/Old_Archive' does not.
        var segments = parentPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Any(segment => string.Equals(segment, "_Archive", StringComparison.OrdinalIgnoreCase));
    }
}
