namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// What <see cref="IArchiveCandidateRepository.ListAsync"/> returns: a page of <see cref="ArchiveCandidate"/>
/// rows + the count of stale-file findings that exist (so the plan UI can show "showing N of M candidates").
/// Separate from the candidate list so a scope can have stale files but still be all already archived.
/// </summary>
/// <param name="Candidates">The page's candidates — at most the requested <c>limit</c>.</param>
/// <param name="StaleFilesInScope">Total stale-file findings on this scope per the latest detector run.</param>
/// <param name="HasMore"><c>true</c> when <paramref name="StaleFilesInScope"/> &gt; the count of candidates returned.</param>
public sealed record ArchiveCandidatePage(
    IReadOnlyList<ArchiveCandidate> Candidates,
    int StaleFilesInScope,
    bool HasMore)
{
    /// <summary>
    /// Shared instance for a scope with no stale findings: no candidates, a zero total and HasMore
    /// false, so the plan UI gets a valid page instead of null. The empty array is never mutated,
    /// so one instance can be reused.
    /// </summary>
    public static ArchiveCandidatePage Empty { get; } = new(Array.Empty<ArchiveCandidate>(), 0, false);
}
