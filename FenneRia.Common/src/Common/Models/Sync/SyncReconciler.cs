namespace FenneRia.Common.Models.Sync;

/// <summary>
/// Pure, IO-free three-way reconciler for one path, one direction, one pair. Given what
/// the caller already knows about both sides and the ledger as of the LAST acknowledged
/// sync, decides which single action applies to the file in question. Three independent
/// hash-equality signals (remote, local, ledger) replace the "the newer file is the one
/// that survives" framing.
/// </summary>
/// <remarks>
/// <para><b>Baseline (last acknowledged-sync state) comes from the ledger,
/// not the current hash values.</b> For a committed row, the two ledger columns record
/// which specific remote hash and which specific local hash the two sides had when this
/// path was last known in agreement. Every three-way arm below compares the CURRENT hash
/// to that recorded baseline to decide whether a side changed since then — independent of
/// whether the two CURRENT hashes happen to differ from each other (the conventional
/// last-write-wins comparison this core deliberately does not use).</para>
///
/// <para><b>Direction only gates uploads.</b> A local-only change (or a brand-new local
/// file) is uploaded only under <see cref="SyncDirection.Bidirectional"/>; under any other
/// direction it yields <see cref="SyncAction.None"/> and is re-evaluated on the next run.
/// Remote changes are downloaded and remote deletions of tracked paths are propagated
/// locally under every direction.</para>
///
/// <para><b>Row presence in the ledger is never the tracking signal on its own:</b> an
/// ignored file may coincidentally have a stale row left behind, and treating that as
/// tracked is exactly the trap this core is built to avoid. When both sides exist for an
/// untracked path, nothing proves they agree, so the result is
/// <see cref="SyncAction.Conflict"/>.</para>
/// </remarks>
public static class SyncReconciler
{
    /// <summary>Pure, deterministic, no IO — see the class summary for the decision rules this implements, and <see cref="SyncItemFacts"/>/<see cref="SyncDirection"/> for the vocabulary.</summary>
    public static SyncAction Decide(SyncItemFacts facts, SyncDirection direction)
    {
        // Existence is read from the two flags, not inferred from hash nullness. The record
        // requires the flags and hashes to agree, and every branch below relies on that.
        bool remoteExists = facts.RemoteExists;
        bool localExists = facts.LocalExists;

        // Neither side has a file anywhere this scan — nothing to do, ever, regardless of
        // direction or tracking state.
        if (!remoteExists && !localExists)
        {
            return SyncAction.None;
        }

        // Remote-only: the file exists remotely but not locally. The ledger row's presence
        // is NOT consulted here (see class summary: row presence alone is not the tracking
        // signal), so "never synced" and "the local copy was deleted" both collapse to
        // Download under any direction.
        if (remoteExists && !localExists)
        {
            return SyncAction.Download;
        }

        // Local-only: the file exists locally but not remotely.
        if (!remoteExists)
        {
            // Only IsTracked separates a remote deletion from a new local file. The ledger hash
            // columns play no part in this branch.
            if (facts.IsTracked)
            {
                // A tracked path with nothing remote is a remote deletion: propagate it
                // down, whatever the direction.
                return SyncAction.DeleteLocal;
            }

            // A brand-new local file is uploaded only by a bidirectional pair.
            return direction == SyncDirection.Bidirectional ? SyncAction.Upload : SyncAction.None;
        }

        // Both sides exist from here on. Without tracking, nothing proves these two files
        // are the same, so neither side's bytes are silently discarded.
        if (!facts.IsTracked)
        {
            return SyncAction.Conflict;
        }

        // Self-heal for a size-only side: the row never got a remote hash stamped, while
        // the local side still matches its baseline. Adopt stamps the missing hash.
        if (facts.LedgerRemoteHash == null && facts.LocalHash == facts.LedgerLocalHash)
        {
            // This must run before the change flags are computed. A null ledger remote hash never
            // equals the current one, so without this arm the path would read as remote-changed
            // and be downloaded again. Example: ledger (null, "a") with local "a" gives Adopt
            // whatever the remote hash is. If both ledger columns are null, the present local hash
            // cannot match, and the path falls through to Conflict.
            return SyncAction.Adopt;
        }

        // The comparison is ordinal, so hashes that differ only in letter case count as a change.
        // Both files exist here, so the current hashes are non-null and a null ledger column
        // always counts as changed.
        bool remoteChanged = !string.Equals(facts.RemoteHash, facts.LedgerRemoteHash, System.StringComparison.Ordinal);
        // A size-only local side therefore reads as a local edit: Upload when bidirectional, None
        // otherwise.
        bool localChanged = !string.Equals(facts.LocalHash, facts.LedgerLocalHash, System.StringComparison.Ordinal);

        // Three-way table. There is no arm anywhere in this switch that compares two file
        // modification times — the whole core is expressible in hash equality against the
        // two ledger-recorded baseline hashes plus nothing else (see the class summary).
        return (remoteChanged, localChanged) switch
        {
            // Both diverged from the baseline, independently of each other — we cannot
            // prove these are the same edit done twice, so neither side wins.
            (true, true) => SyncAction.Conflict,

            // Remote changed, local did not — pull the new remote bytes down, whatever
            // the direction.
            (true, false) => SyncAction.Download,

            // Local changed, remote did not — Upload under a bidirectional pair, None
            // under any other direction.
            (false, true) => direction == SyncDirection.Bidirectional ? SyncAction.Upload : SyncAction.None,

            // Neither side changed since the baseline — genuinely synced already,
            // regardless of direction.
            (false, false) => SyncAction.None,
        };
    }
}
