using System.Linq;

namespace FenneRia.Common.Models.Remediation;

/// <summary>What kind of removal a remediation outcome records.</summary>
public enum RemediationOutcomeKind
{
    /// <summary>
    /// The description is the user-facing label for a removal line, so it must read as a completed
    /// action.
    /// </summary>
    [System.ComponentModel.Description("Duplicate files removed")] DuplicatesDeleted,
    [System.ComponentModel.Description("Stale files removed")] StaleDeleted,
    [System.ComponentModel.Description("Noise files removed")] NoiseDeleted,
    [System.ComponentModel.Description("Recycle bin permanently purged")] RecycleBinPurged,
    [System.ComponentModel.Description("Licenses unassigned")] LicenseUnassigned,
    [System.ComponentModel.Description("Files archived")] FilesArchived,
    // Names the cleanup jobs use for the same kinds.
    Noise = NoiseDeleted,
    Licenses = LicenseUnassigned
}

/// <summary>
/// A decision about the cleanup candidates the scan's rules flagged but never acted on
/// itself (scan only ever flags Delete/Review — deleting is always a manual, confirmed
/// step).
/// </summary>
public enum SavingsDecisionState
{
    /// <summary>Fresh scan just found this, nobody's decided anything about it yet.</summary>
    Pending,
    /// <summary>User chose Delete from the Intelligence > Savings card — an alternative
    /// to the item dropdown/multi-select deletion step (same beacon, not the same step).
    /// Sits "accepted, awaiting removal" until a later scan confirms it's actually gone
    /// (reclassification beacon, matching remediation's own pattern) — so the entry
    /// count updates itself without the user ever having to delete one-by-one.</summary>
    Accepted,
    /// <summary>User chose Dismiss — decision never expires (advisory only, no effect
    /// on PC Health/readiness), stays until individual undo; a new scan proposing a
    /// genuinely different recommendation (rule/path changed, or a changed/new rule
    /// kind) re-prompts instead of silently staying dismissed.</summary>
    Dismissed
}

/// <summary>
/// Provenance of a savings entry — always visibly labeled in the UI, never blended into
/// one indistinguishable "savings" number. See the Intelligence Cleanup Breakdown's
/// Removal history card + Savings card split for how this is surfaced.
/// </summary>
public enum SavingsProvenance
{
    /// <summary>Derived from the tenant's own remediation history — work actually
    /// performed through FenneRia, real automatic tracking from day one.</summary>
    Remediated,
    /// <summary>The user's own declared plan (what they expect their licensing to cost)
    /// — considering upgrades this session, not yet dispatched to the vendor. Optional,
    /// never blended into Remediated's number.</summary>
    Declared
}
