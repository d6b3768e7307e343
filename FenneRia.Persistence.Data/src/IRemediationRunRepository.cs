using FenneRia.Common.Models.Remediation;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Durable remediation-run repository: every cleanup/maintenance operation
/// records a run with its actions and undo-ledger entries.
/// </summary>
public interface IRemediationRunRepository
{
    /// <summary>Maximum page size accepted by <see cref="GetRuns"/> (I016-A003).</summary>
    int MaxHistoryPageSize { get; }

    /// <summary>
    /// Persists one remediation run header.
    /// </summary>
    void SaveRun(RemediationRunRecord run);

    /// <summary>
    /// Replaces the action rows for the given run id.
    /// </summary>
    void SaveActions(string runId, IEnumerable<RemediationRunActionRecord> actions);

    /// <summary>
    /// Appends one or more undo-ledger entries for the run.
    /// </summary>
    void AppendLedger(string runId, IEnumerable<RemediationUndoLedgerEntry> entries);

    /// <summary>
    /// Lists runs, newest first. Default limit is the last 50 runs.
    /// </summary>
    IReadOnlyList<RemediationRunRecord> GetRuns(int limit = 50);

    /// <summary>Fetches one run by id for the inspect-this-run drill-in path.</summary>
    RemediationRunRecord? GetRun(string runId);

    /// <summary>
    /// Lists undo-ledger entries for one run, optionally filtered by kind.
    /// </summary>
    IReadOnlyList<RemediationUndoLedgerEntry> GetLedger(string runId, string? kind = null);
}
