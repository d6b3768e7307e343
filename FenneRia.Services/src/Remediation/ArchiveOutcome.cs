namespace FenneRia.Services.Services.Remediation;

/// <summary>One per-file outcome from <see cref="ArchiveRunner"/>.</summary>
/// <param name="ItemId">OneDrive item id. Empty when the outcome is a scope-level <see cref="ArchiveOutcomeStatus.SkippedNoDestination"/>.</param>
/// <param name="Name">Display name.</param>
/// <param name="PriorParentPath">The parent path captured before the move — what the receipt's <c>fromPath</c> line shows.</param>
/// <param name="Status">Outcome status.</param>
/// <param name="Reason">
/// Human-readable detail: the destination path on success, the Graph error code/message on
/// <see cref="ArchiveOutcomeStatus.Failed"/>, the reason on
/// <see cref="ArchiveOutcomeStatus.SkippedNotInvertible"/> / <see cref="ArchiveOutcomeStatus.SkippedNoDestination"/>.
/// </param>
public sealed record ArchiveOutcome(
    string ItemId,
    string Name,
    string? PriorParentPath,
    ArchiveOutcomeStatus Status,
    string? Reason);

/// <summary>Per-file outcome status for the archive run.</summary>
public enum ArchiveOutcomeStatus
{
    /// <summary>Moved — Graph returned a new item id under the destination path. The confirmation pane recorded one receipt.</summary>
    Moved = 0,

    /// <summary>
    /// Skipped because <see cref="IArchiveGraphClient.ResolveInvertibleMoveAsync"/> couldn't prove the move is
    /// reversible (no parent reference, no name, missing or mismatched block id, missing etag, or the Graph
    /// read itself failed). Explicitly NOT treated as a failure — the run reports it as "skipped" so the
    /// owner can tell which candidates couldn't get the undo this preview promises. <b>The prevention gate:</b>
    /// no irreversible move is ever made.
    /// </summary>
    SkippedNotInvertible = 1,

    /// <summary>
    /// The file's drift gate (#30) says <c>Modified</c> / <c>Conflicted</c> / <c>Failed</c> — the owner has
    /// edited the file since it was archived, so a fresh move would discard their changes. Logged and
    /// skipped; the receipt is preserved as-is so the undo path still works.
    /// </summary>
    SkippedDrifted = 2,

    /// <summary>
    /// Skipped because <see cref="IArchiveDestinationResolver"/> returned <c>null</c> for the candidate's
    /// scope (no <b>Archive destination</b> policy bound to either scope id). The user sees a "choose a
    /// destination" hint in the plan / confirm UI.
    /// </summary>
    SkippedNoDestination = 3,

    /// <summary>
    /// Graph refused the move (HTTP 4xx / 5xx, throttling, network failure). <see cref="ArchiveOutcome.Reason"/>
    /// carries the error code + message; the audit log carries the redacted copy.
    /// </summary>
    Failed = 4,
}
