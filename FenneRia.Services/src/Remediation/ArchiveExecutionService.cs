using System.Text.Json;
using FenneRia.Common.Models.Remediation;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Operations;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// Moves chosen files into `_Archive` under the library root, records each file's former folder for
/// undo, retries failures, and undoes runs.
/// </summary>
public sealed class ArchiveExecutionService : IArchiveExecutionService
{
    private readonly IAnalysisService _analysis;
    private readonly ICleanupExecutionService _cleanup;
    private readonly IRemediationRunRepository _runs;
    private readonly ILogger<ArchiveExecutionService> _logger;

    public ArchiveExecutionService(
        IAnalysisService analysis,
        ICleanupExecutionService cleanup,
        IRemediationRunRepository runs,
        ILogger<ArchiveExecutionService> logger)
    {
        _analysis = analysis;
        _cleanup = cleanup;
        _runs = runs;
        _logger = logger;
    }

    public async Task<ArchiveRunResult> RunAsync(
        string driveId,
        IReadOnlyCollection<ArchiveCandidate> candidates,
        string runId,
        Action<int, string>? onProgress,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return ArchiveRunResult.Empty;
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            // The ledger is written against the run before any move is issued (so a crash
            // can't strand a move with no undo record), which makes a run id a hard
            // precondition here rather than something this service can mint itself.
            throw new ArgumentException(
                "An archive move must run inside a run (its undo ledger is keyed by run id).",
                nameof(runId));
        }

        // Duplicate or blank item ids are dropped first so each file gets one ledger entry and one
        // move action.
        var distinct = Distinct(candidates);
        if (distinct.Count == 0)
        {
            return ArchiveRunResult.Empty;
        }

        // Move each file into a folder named `_Archive` directly under the library's
        // root. Results are attributed by item id rather than by position, and results
        // that can't be attributed are surfaced as failures rather than dropped, so the
        // totals still reconcile.
        var outcomes = new List<ArchiveOutcome>();
        var toMove = new List<(ArchiveCandidate candidate, string? priorParentId)>();
        foreach (var candidate in distinct)
        {
            // Root files need no folder lookup; their undo record stores an empty parent id, which
            // undo reads as the drive root.
            var atRoot = IsRoot(candidate.ParentPath);

            // The prior parent id is recorded only so `UndoAsync` can move the file
            // back. A file whose parent folder can't be resolved is left in place, since
            // its undo record would be incomplete.
            string? priorParentId = null;
            if (!atRoot)
            {
                priorParentId = _analysis.ResolveFolderIdByPath(driveId, candidate.ParentPath);
                if (string.IsNullOrEmpty(priorParentId))
                {
                    outcomes.Add(new ArchiveOutcome(
                        candidate.ItemId,
                        candidate.Name,
                        candidate.ParentPath,
                        ArchiveOutcomeStatus.SkippedNotInvertible,
                        $"Its current folder ('{candidate.ParentPath}') could not be resolved from the last scan, so the move could not be recorded for undo. The file was left where it is — re-scan and try again."));
                    continue;
                }
            }

            toMove.Add((candidate, priorParentId));
        }

        if (toMove.Count == 0)
        {
            // Nothing movable: only skipped outcomes are returned, and no ledger entry or move is
            // issued.
            return new ArchiveRunResult(outcomes, false);
        }

        // Checked before the ledger write, so a run cancelled here leaves no undo records for
        // moves never issued.
        if (ct.IsCancellationRequested)
        {
            return new ArchiveRunResult(outcomes, false, null, true);
        }

        // Written before the move is issued, not after its results arrive, so a file
        // already moved always has its undo record.
        AppendPriorParentLedger(runId, toMove);

        var request = new CleanupExecuteRequest
        {
            DriveId = driveId,
            Actions = toMove.Select(m => new CleanupAction
            {
                Type = "move_item",
                ItemId = m.candidate.ItemId,
                Field = "folderNameUnderRoot",
                Value = "_Archive",
            }).ToList(),
        };

        // A cancellation during the batch is reported as a cancelled run rather than
        // rethrown.
        CleanupResult result;
        try
        {
            result = await _cleanup.ExecuteActionsAsync(request, onProgress, ct).ConfigureAwait(false);
        }
        catch (LicenseRequiredException ex)
        {
            _logger.LogInformation("Archive run blocked by the {Feature} license gate", ex.Feature);
            // A licence block returns a result naming the feature instead of per-file outcomes;
            // the ledger has already been written by this point.
            return ArchiveRunResult.BlockedBy(ex.Feature);
        }
        catch (OperationCanceledException)
        {
            // Cancellation discards any partial batch result; only the skipped outcomes gathered
            // earlier are returned.
            return new ArchiveRunResult(outcomes, false, null, true);
        }

        // Skipped outcomes come first, followed by the mapped move results.
        outcomes.AddRange(MapOutcomes(toMove.Select(m => (m.candidate.ItemId, m.candidate.Name, m.candidate.ParentPath)), result));

        return new ArchiveRunResult(outcomes, false);
    }

    public async Task<ArchiveRunResult> RetryAsync(
        string driveId,
        ArchiveRunResult previous,
        string runId,
        Action<int, string>? onProgress,
        CancellationToken ct)
    {
        // A null previous result is treated as having no failures.
        var failed = previous?.FailedCandidates ?? Array.Empty<ArchiveCandidate>();
        if (failed.Count == 0)
        {
            return ArchiveRunResult.Empty;
        }

        // Retries reuse the same run id, so the ledger gains a second entry for each retried item.
        return await RunAsync(driveId, failed, runId, onProgress, ct).ConfigureAwait(false);
    }

    // Move the archived files back to the folder each was archived out of. Reading the
    // ledger here (rather than taking it as a parameter) keeps this callable before the
    // run has been opened in this session — the ledger is the record that survives the
    // process.
    public async Task<ArchiveRunResult> UndoAsync(string driveId, string runId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(runId))
        {
            return ArchiveRunResult.Empty;
        }

        // The repository call is synchronous, so it is run off the calling thread; the token only
        // stops it from starting.
        var latest = await Task
            .Run(() => _runs.GetLedger(runId, "priorParent"), ct)
            .ConfigureAwait(false);
        if (latest.Count == 0)
        {
            return ArchiveRunResult.Empty;
        }

        var restores = new List<(string ItemId, PriorParentPayload PriorParent)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in latest)
        {
            // Only the first ledger entry per item is used; with retries appending more,
            // duplicates for the same item are ignored.
            if (entry is null || string.IsNullOrWhiteSpace(entry.ItemId) || !seen.Add(entry.ItemId))
            {
                continue;
            }

            var payload = TryReadPayload(entry.PayloadJson);
            // A corrupt entry skips just that item so the remaining files can still be restored.
            if (payload is null)
            {
                _logger.LogWarning("Undo skipped an unreadable prior-parent ledger entry for item {ItemId}", entry.ItemId);
                continue;
            }

            restores.Add((entry.ItemId, payload));
        }

        if (restores.Count == 0)
        {
            return ArchiveRunResult.Empty;
        }

        var request = new CleanupExecuteRequest
        {
            DriveId = driveId,
            Actions = restores.Select(r => new CleanupAction
            {
                // An empty prior parent id means the file sat at the drive root.
                Type = "move_item",
                ItemId = r.ItemId,
                Field = string.IsNullOrEmpty(r.PriorParent.ParentId) ? "driveRoot" : "folderId",
                Value = r.PriorParent.ParentId ?? string.Empty,
            }).ToList(),
        };

        CleanupResult result;
        try
        {
            result = await _cleanup.ExecuteActionsAsync(request, null, ct).ConfigureAwait(false);
        }
        catch (LicenseRequiredException ex)
        {
            _logger.LogInformation("Archive undo blocked by the {Feature} license gate", ex.Feature);
            return ArchiveRunResult.BlockedBy(ex.Feature);
        }
        catch (OperationCanceledException)
        {
            // Unlike a cancelled move, cancelled undo carries no outcomes at all.
            return new ArchiveRunResult(Array.Empty<ArchiveOutcome>(), false, null, true);
        }

        // Undo outcomes carry the file's former folder path, which is where it is being returned
        // to.
        return new ArchiveRunResult(MapOutcomes(restores.Select(r => (r.ItemId, r.PriorParent.Name ?? string.Empty, r.PriorParent.ParentPath ?? string.Empty)), result), false);
    }

    # region Helpers

    /// <summary>
    /// Keeps the first occurrence of each item id using ordinal, case-sensitive comparison and
    /// preserves input order.
    /// </summary>
    private static IReadOnlyList<ArchiveCandidate> Distinct(IReadOnlyCollection<ArchiveCandidate> candidates)
    {
        if (candidates is null || candidates.Count == 0)
        {
            return Array.Empty<ArchiveCandidate>();
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<ArchiveCandidate>(candidates.Count);
        foreach (var candidate in candidates)
        {
            if (candidate is null || string.IsNullOrWhiteSpace(candidate.ItemId) || !seen.Add(candidate.ItemId))
            {
                continue;
            }

            unique.Add(candidate);
        }

        return unique;
    }

    private static bool IsRoot(string? parentPath) =>
        string.IsNullOrWhiteSpace(parentPath)
        || parentPath == "(root)";

    /// <summary>
    /// Shape stored as JSON in each ledger entry; renaming properties would stop older entries from
    /// deserializing.
    /// </summary>
    internal sealed class PriorParentPayload
    {
        public string? ParentId { get; set; }
        public string? ParentPath { get; set; }
        public string? Name { get; set; }
    }

    private void AppendPriorParentLedger(
        string runId,
        IReadOnlyList<(ArchiveCandidate candidate, string? priorParentId)> toMove)
    {
        var ledger = toMove.Select(m => new RemediationUndoLedgerEntry(
            0,
            runId,
            m.candidate.ItemId,
            "priorParent",
            JsonSerializer.Serialize(new PriorParentPayload
            {
                ParentId = m.priorParentId ?? string.Empty,
                ParentPath = m.candidate.ParentPath,
                Name = m.candidate.Name,
            })));
        _runs.AppendLedger(runId, ledger);
    }

    /// <summary>
    /// Matches batch results to dispatched files by item key, so each file gets Moved or Failed
    /// regardless of result order.
    /// </summary>
    private List<ArchiveOutcome> MapOutcomes(
        IEnumerable<(string ItemId, string Name, string ParentPath)> dispatched,
        CleanupResult result)
    {
        var dispatchedList = dispatched.ToList();
        var attribution = RemediationFailures.Attribute(
            result,
            dispatchedList.Select(f => RemediationFailures.ItemKey(f.ItemId)),
            item => RemediationFailures.ItemKey(item.ItemId));

        var outcomes = dispatchedList
            .Select(f =>
            {
                var item = attribution.For(RemediationFailures.ItemKey(f.ItemId));
                return item.Succeeded
                    ? new ArchiveOutcome(f.ItemId, f.Name, f.ParentPath, ArchiveOutcomeStatus.Moved, null)
                    : new ArchiveOutcome(f.ItemId, f.Name, f.ParentPath, ArchiveOutcomeStatus.Failed, item.Reason);
            })
            .ToList();

        // Reported failures that name no dispatched file are added as failed outcomes of
        // their own, so the stated totals still reconcile.
        var unattributed = RemediationFailures.UnattributedReasons(result, attribution);
        if (unattributed.Count > 0)
        {
            _logger.LogWarning(
                "Archive: {Count} reported failure(s) could not be attributed to a dispatched item ({Dispatched} dispatched, {Failed} reported failed)",
                unattributed.Count,
                dispatchedList.Count,
                result.Failed);
            // Unattributed failures carry empty id, name and path, so callers must not treat them
            // as retryable files.
            outcomes.AddRange(unattributed.Select(reason => new ArchiveOutcome(string.Empty, string.Empty, string.Empty, ArchiveOutcomeStatus.Failed, reason)));
        }

        return outcomes;
    }

    private static PriorParentPayload? TryReadPayload(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Any JSON that does not fit the payload returns null, and undo then skips that entry.
            return JsonSerializer.Deserialize<PriorParentPayload>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    #endregion
}
