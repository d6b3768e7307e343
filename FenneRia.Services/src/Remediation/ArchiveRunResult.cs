using System.Linq;

namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// What <see cref="ArchiveRunner.RunAsync"/> returns: per-file outcomes plus a safety-gate flag the UI can lift
/// straight into its confirmation copy. Shape mirrors <see cref="LockdownRunResult"/> deliberately so the
/// plan UI has identical wording ("3 moved · 1 skipped · 0 failed") across all three archive surfaces.
/// </summary>
/// <param name="Blocked">
/// <c>true</c> when the pre-move gate blocked the whole run (no license, license without
/// <see cref="EntitlementKeys.Remediation"/>, no Graph grants, <see cref="EntitlementKeys.Reversibility"/>
/// missing). No Graph call was made and <see cref="Outcomes"/> is empty.
/// </param>
/// <param name="BlockedFeature">The missing entitlement key, or a sentinel for a non-entitlement gate failure.</param>
/// <param name="Cancelled">The cancellation token tripped before Graph work began.</param>
public sealed record ArchiveRunResult(
    IReadOnlyList<ArchiveOutcome> Outcomes,
    bool Blocked,
    string? BlockedFeature = null,
    bool Cancelled = false)
{
    /// <summary>Count of files that were successfully moved (Graph returned a new item id).</summary>
    public int Moved => Outcomes.Count(o => o.Status == ArchiveOutcomeStatus.Moved);

    /// <summary>Count of files skipped because the move couldn't be proven reversible up front.</summary>
    public int Skipped => Outcomes.Count(o => o.Status == ArchiveOutcomeStatus.SkippedNotInvertible);

    /// <summary>Count of files that Graph rejected on the move call — retry-eligible; see <see cref="FailedCandidates"/>.</summary>
    public int Failed => Outcomes.Count(o => o.Status == ArchiveOutcomeStatus.Failed);

    /// <summary>
    /// Archive candidates whose move failed — inputs for a single-shot "Retry failed" rerun (#353). A Graph
    /// move failure is the one terminal-for-the-run case that's plausibly transient (Microsoft's OneDrive
    /// endpoint throttling, a dropped connection), so offering a quick re-attempt is what makes a 3-of-100
    /// blip recoverable. Plain-data rebuilds from the outcome (item id, name, prior parent are all the
    /// worker's <c>MoveAsync</c> needs); the <c>Size</c> / <c>LastModified</c> fields are unknown at the
    /// rerun boundary and so default to zero / null — the same shape <c>ArchiveCandidateRepository</c>
    /// produces when those columns aren't selected.
    /// </summary>
    public IReadOnlyList<ArchiveCandidate> FailedCandidates =>
        Outcomes
            .Where(o => o.Status == ArchiveOutcomeStatus.Failed && !string.IsNullOrEmpty(o.ItemId))
            .Select(o => new ArchiveCandidate(
                o.ItemId,
                o.Name,
                o.PriorParentPath,
                Size: 0L,
                LastModified: null))
            .ToList();

    /// <summary>
    /// Builds the gate-blocked result with no outcomes, so Moved, Skipped and Failed all read zero
    /// and FailedCandidates is empty; the UI keys off Blocked and BlockedFeature instead. Cancelled
    /// stays false because the gate stopped the run, not the token.
    /// </summary>
    public static ArchiveRunResult BlockedBy(string feature) => new(
        Outcomes: Array.Empty<ArchiveOutcome>(),
        Blocked: true,
        BlockedFeature: feature,
        Cancelled: false);

    /// <summary>
    /// The no-op result: nothing blocked, nothing cancelled and no outcomes, so every count reads
    /// zero. Unlike BlockedBy, this tells the UI the run was allowed but had no files to act on.
    /// Note that Skipped counts only SkippedNotInvertible, so drifted and no-destination outcomes
    /// in a real run fall outside all three counts.
    /// </summary>
    public static ArchiveRunResult Empty { get; } = new(
        Outcomes: Array.Empty<ArchiveOutcome>(),
        Blocked: false,
        BlockedFeature: null,
        Cancelled: false);
}
