/*
 * Archive defaults plus a contract that lists archive candidates under a drive scope, either whole
 * or as a skip/take page.
 */
using FenneRia.Services;

namespace FenneRia.Services.Services.Remediation;

public static class ArchiveDefaults
{
    public const string FolderName = "_Archive";
    public const int StaleAfterYears = 2;
}

public interface IArchiveCandidateService
{
    IReadOnlyList<ArchiveCandidate> GetCandidates(string driveId, string scopePath);
    ArchiveCandidatePage GetCandidatePage(string driveId, string scopePath, int skip, int take);
}
