using FenneRia.Common;
using FenneRia.Persistence;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Remediation;

public interface IRenameExecutionService
{
    /// <summary>Executes an explicit approved list.</summary>
    Task<RenameRunResult> RunAsync(
        string driveId,
        IReadOnlyCollection<RenameRequestItem> approved,
        string runId,
        Action<int, string> onProgress,
        CancellationToken ct);

    /// <summary>
    /// Reverses a prior run: re-renames each logged item from its proposed name back to
    /// its original. Items whose current name no longer matches the logged new name are
    /// skipped, reported as changed since, never guessed.
    /// </summary>
    Task<RenameRunResult> UndoAsync(
        string driveId,
        string runId,
        CancellationToken ct);
}

public interface IRenameProposalService
{
    /// <summary>
    /// All proposals for files under <paramref name="scopePath"/>, directly or nested.
    /// Folders are included only when the whole folder is selectable.
    /// </summary>
    IReadOnlyList<RenameProposal> GetProposals(string driveId, string scopePath);
}

/// <summary>
/// Only Renamed and Failed reflect an attempted change. The Skipped values mean nothing was sent.
/// </summary>
public enum RenameOutcomeStatus
{
    /// <summary>Rename accepted by Graph.</summary>
    Renamed,

    /// <summary>No-op after the live-state re-check (already renamed, or deleted).</summary>
    SkippedUnchanged,

    /// <summary>Target name collides with another item in the destination folder.</summary>
    SkippedConflict,

    /// <summary>Reserved name, illegal characters, overlong, etc.</summary>
    SkippedInvalid,

    /// <summary>Graph rejected it.</summary>
    Failed,
}
