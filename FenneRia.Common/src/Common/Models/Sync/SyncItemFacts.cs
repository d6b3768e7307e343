namespace FenneRia.Common.Models.Sync;

/// <summary>
/// Everything the reconciler needs to know about ONE path for ONE pair, in
/// comparison-hash (eigen-name space) vocabulary.
/// </summary>
/// <remarks>
/// The four <c>*Hash</c> fields are nullable-string so "no hash" is representable
/// without sentinel values, but the presence semantics are load-bearing and the
/// caller MUST honor them:
/// <list type="bullet">
///   <item><see cref="RemoteHash"/> non-null ⟺ the remote object exists RIGHT NOW.
///         null ⟺ RemoteExists is false (no object at that path this scan).</item>
///   <item><see cref="LocalHash"/> non-null ⟺ the local file exists RIGHT NOW.
///         null ⟺ LocalExists is false (nothing on disk at that path).</item>
///   <item><see cref="LedgerRemoteHash"/> / <see cref="LedgerLocalHash"/> non-null ⟺
///         the ledger holds an acknowledged-sync row for this path AND that side opted
///         into hash tracking when the row was stamped (its ledger column is populated).
///         A row from a size-only side (ledger column null) is
///         indistinguishable from "never synced" for that side — that gap is exactly
///         what the <see cref="SyncAction.Adopt"/> self-heal arm closes, so do not try
///         to infer ledger presence from the nullable-string any other way.</item>
/// </list>
/// </remarks>
public sealed record SyncItemFacts(
    bool IsTracked,
    bool RemoteExists,
    bool LocalExists,
    string? RemoteHash,
    string? LocalHash,
    string? LedgerRemoteHash,
    string? LedgerLocalHash);
