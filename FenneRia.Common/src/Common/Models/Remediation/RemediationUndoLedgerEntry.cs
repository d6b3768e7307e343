namespace FenneRia.Common.Models.Remediation;

/// <summary>
/// The <see cref="RemediationUndoLedgerEntry.Kind"/> vocabulary for <see cref="RemediationUndoLedgerEntry"/> rows.
/// Discriminated storage, not a closed enum: a new placement adds a kind with no schema migration.
/// </summary>
public static class RemediationUndoLedgerKinds
{
    /// <summary>Pre-rewrite value, recorded before a metadata write succeeds.</summary>
    public const string PriorValue = "priorValue";

    /// <summary>Pre-rename name, recorded before a rename succeeds.</summary>
    public const string PriorName = "priorName";

    /// <summary>Pre-move parent, recorded before a move succeeds.</summary>
    public const string PriorParent = "priorParent";

    /// <summary>Recycle correlation handle, recorded for a delete.</summary>
    public const string RecycleCorrelation = "recycleCorrelation";

    /// <summary>Every kind the module's placements can write, in declaration order.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        PriorValue,
        PriorName,
        PriorParent,
        RecycleCorrelation
    };
}

/// <summary>
/// One <c>remediation_undo_ledger</c> row — what a rollback would need to restore
/// the item's metadata or place in OneDrive.
/// </summary>
/// <param name="Id">Auto-assigned table key.</param>
/// <param name="RunId">The run the entry belongs to.</param>
/// <param name="ItemId">The remediation item's stable id.</param>
/// <param name="Kind">One of the <see cref="RemediationUndoLedgerKinds"/> vocabulary.</param>
/// <param name="PayloadJson">Kind-specific JSON carrying the pre-change state.</param>
public sealed record RemediationUndoLedgerEntry(
    long Id,
    string RunId,
    string ItemId,
    string Kind,
    string PayloadJson);
