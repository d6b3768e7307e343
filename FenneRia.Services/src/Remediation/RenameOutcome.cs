namespace FenneRia.Services.Services.Remediation;

/// <summary>One per-file outcome of a rename run or its undo.</summary>
/// <param name="ItemId">The Microsoft Graph item id; empty for a failure that could not be tied to an item.</param>
/// <param name="CurrentName">The file's name before this run.</param>
/// <param name="NewName">The name the run applies.</param>
/// <param name="Status">Outcome status.</param>
/// <param name="Reason">Why the file was skipped or failed; <c>null</c> when it was renamed.</param>
/// <param name="ParentPath">The folder the file is in.</param>
public sealed record RenameOutcome(
    string ItemId,
    string CurrentName,
    string NewName,
    RenameOutcomeStatus Status,
    string? Reason,
    string ParentPath);

/// <summary>The outcome of one rename run or its undo.</summary>
public sealed record RenameRunResult(
    IReadOnlyList<RenameOutcome> Outcomes,
    bool Blocked,
    string? BlockedFeature,
    bool Cancelled)
{
    /// <summary>The nothing-selected result: no run, nothing failed or blocked.</summary>
    public static RenameRunResult Empty { get; } =
        new(Array.Empty<RenameOutcome>(), Blocked: false, BlockedFeature: null, Cancelled: false);

    /// <summary>The licence gate refused the run before any file was touched.</summary>
    public static RenameRunResult BlockedBy(string feature) =>
        new(Array.Empty<RenameOutcome>(), Blocked: true, BlockedFeature: feature, Cancelled: false);
}
