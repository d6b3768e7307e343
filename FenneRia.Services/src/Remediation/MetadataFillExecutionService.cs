using System.Text.Json;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Remediation;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Services.Services.Remediation
{
    /// <summary>
    /// Executes a metadata-fill run: for each approved proposal it writes the value into the
    /// empty cell through the Cleanup set-field writer
    /// (<see cref="FenneRia.Models.CleanupAction.RequireEmptyField"/> declares the
    /// "fill an EMPTY field" contract), and records an append-only undo ledger of exactly
    /// what was written (prior AND new value per item, <see cref="LedgerKindPriorValue"/>) so a run
    /// can be undone later without clobbering a value changed AFTER the fill (the new value is the
    /// witness; a since-changed field is left alone).
    /// <para>
    /// The service owns the ledger rows (the caller passes only the run id). A cancel before
    /// dispatch, or one raised while the writer runs, returns a cancelled result.
    /// </para>
    /// <para>
    /// Failures are attributed per cell through <see cref="RemediationFailures.Attribution"/> and
    /// <see cref="RemediationFailures.CellKey"/>.
    /// </para>
    /// </summary>
    public sealed class MetadataFillExecutionService : IMetadataFillExecutionService
    {
        /// <summary>
        /// The prior-value ledger kind — each row records what an item held before the write,
        /// with the payload JSON carrying the field, the prior value and the written value.
        /// </summary>
        internal const string LedgerKindPriorValue = "priorValue";

        private readonly IMetadataFillInferenceService _inference;
        private readonly ICleanupExecutionService _cleanup;
        private readonly IRemediationRunRepository _runs;
        private readonly Microsoft.Extensions.Logging.ILogger<MetadataFillExecutionService> _logger;

        public MetadataFillExecutionService(
            IMetadataFillInferenceService inference,
            ICleanupExecutionService cleanup,
            IRemediationRunRepository runs,
            Microsoft.Extensions.Logging.ILogger<MetadataFillExecutionService> logger)
        {
            _inference = inference;
            _cleanup = cleanup;
            _runs = runs;
            _logger = logger;
        }

        public async Task<MetadataFillRunResult> RunAsync(
            string driveId,
            string scopePath,
            IReadOnlyCollection<string> approvedKeys,
            string runId,
            CancellationToken ct,
            IReadOnlyCollection<string>? excludedKeys = null)
        {
            // A blank drive id is treated as "nothing to do" rather than an error, unlike a blank
            // run id below.
            if (string.IsNullOrWhiteSpace(driveId))
            {
                return MetadataFillRunResult.Empty;
            }

            // The run id is required because every ledger row is written under it; without one the
            // fill could never be undone.
            if (string.IsNullOrWhiteSpace(runId))
            {
                throw new ArgumentException(
                    "A metadata fill must run inside a run (its undo ledger is keyed by run id).",
                    nameof(runId));
            }

            // Blank keys are dropped and matching is ordinal, so an approval only matches a key
            // built by MetadataFillKey with identical casing.
            var approved = new HashSet<string>(approvedKeys?.Where(k => !string.IsNullOrWhiteSpace(k))
                                               ?? Array.Empty<string>(),
                                           StringComparer.Ordinal);
            var excluded = new HashSet<string>(excludedKeys?.Where(k => !string.IsNullOrWhiteSpace(k))
                                                 ?? Array.Empty<string>(),
                                             StringComparer.Ordinal);

            // Inference is synchronous, so it runs on the thread pool; the token only stops it
            // from starting, not once it is running.
            var proposals = await Task.Run(() => _inference.GetProposals(driveId, scopePath), ct)
                                      .ConfigureAwait(false);
            // No proposals means no ledger rows and no executor call, so the run has nothing to
            // undo.
            if (proposals.Count == 0)
            {
                return MetadataFillRunResult.Empty;
            }

            // A high-confidence proposal is the confident write; a low-confidence one is written
            // only when its exact value was approved — and an EXCLUDED one is never written at all,
            // whatever its confidence (the reviewer's "never write this value" verdict).
            // Everything else is skipped and REPORTED with its confidence and why (an unwritten
            // field is never dropped silently).
            var toWrite = new List<MetadataFillProposal>();
            var outcomes = new List<MetadataFillOutcome>();
            // Keyed by the composite Key (cell plus value fingerprint), the same key
            // OrderedOutcomes looks up.
            var skipped = new Dictionary<string, MetadataFillOutcome>(StringComparer.Ordinal);
            foreach (var proposal in proposals)
            {
                // Exclusion is checked first and by RowKey (cell only), so it beats both
                // auto-confidence and an approval of any value for that cell.
                if (excluded.Contains(proposal.RowKey))
                {
                    skipped[proposal.Key] = new MetadataFillOutcome(
                        proposal.ItemId,
                        proposal.ColumnName,
                        proposal.ProposedValue,
                        proposal.Confidence,
                        MetadataFillOutcomeStatus.ExcludedByReviewer,
                        "You excluded this value when you reviewed the run, so it was not written.");
                }
                else if (proposal.Disposition == MetadataFillDisposition.AutoProposed
                    || approved.Contains(proposal.Key))
                {
                    toWrite.Add(proposal);
                }
                else
                {
                    skipped[proposal.Key] = new MetadataFillOutcome(
                        proposal.ItemId,
                        proposal.ColumnName,
                        proposal.ProposedValue,
                        proposal.Confidence,
                        MetadataFillOutcomeStatus.SkippedLowConfidence,
                        $"Confidence {FormatPercent(proposal.Confidence)} is below the "
                        + $"{FormatPercent(MetadataFillProposal.AutoFillConfidenceThreshold)} auto-fill "
                        + "threshold and no approval was recorded.");
                }
            }

            // Nothing to write: only skipped rows are reported and no ledger rows are appended.
            if (toWrite.Count == 0)
            {
                return new MetadataFillRunResult(OrderedOutcomes(proposals, skipped, null), false, null);
            }

            // Checked before the ledger is appended, so a cancel here leaves no ledger rows for
            // this run.
            if (ct.IsCancellationRequested)
            {
                return new MetadataFillRunResult(OrderedOutcomes(proposals, skipped, null), false, null, true);
            }

            // Prior-value ledger — EVERY planned write's prior value is durable BEFORE any mutation.
            AppendPriorValueLedger(runId, toWrite);

            // Each fill requires the target cell to be empty, so the recorded empty prior value
            // holds for every item the executor actually writes.
            var request = new CleanupExecuteRequest
            {
                DriveId = driveId,
                Actions = toWrite.Select(p => new CleanupAction
                {
                    Type = "fillMetadata",
                    ItemId = p.ItemId,
                    Field = p.ColumnName,
                    Value = p.ProposedValue,
                    RequireEmptyField = true,
                }).ToList(),
            };

            // The ledger rows already exist at this point; a license block or cancel below returns
            // without removing them.
            CleanupResult result;
            try
            {
                result = await _cleanup.ExecuteActionsAsync(request, ct: ct).ConfigureAwait(false);
            }
            catch (LicenseRequiredException licenseBlocked)
            {
                // License gate: the licensed path never ran, so nothing was written and the run
                // offers no Undo.
                _logger.LogInformation(
                    "Metadata fill blocked by the {Feature} license gate",
                    licenseBlocked.Feature);
                return MetadataFillRunResult.BlockedBy(licenseBlocked.Feature);
            }
            catch (OperationCanceledException)
            {
                // Write outcomes are passed as null, so only skipped rows are reported; a cancel
                // raised mid-write leaves any partial writes unreported here.
                return new MetadataFillRunResult(OrderedOutcomes(proposals, skipped, null), false, null, true);
            }

            // Outcomes follow proposal order; unattributed failures are appended after them, with
            // empty item and column.
            var (writeOutcomes, unattributed) = MapOutcomes(toWrite, result);
            outcomes.AddRange(OrderedOutcomes(proposals, skipped, writeOutcomes));
            outcomes.AddRange(unattributed);

            return new MetadataFillRunResult(outcomes, false, null);
        }

        public async Task<MetadataFillRunResult> UndoAsync(
            string driveId, string runId, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(runId))
            {
                return MetadataFillRunResult.Empty;
            }

            // Only priorValue rows are read; other ledger kinds for the same run are ignored.
            var ledger = await Task.Run(() => _runs.GetLedger(runId, LedgerKindPriorValue), ct)
                                   .ConfigureAwait(false);
            if (ledger.Count == 0)
            {
                return MetadataFillRunResult.Empty;
            }

            var restores = new List<(string ItemId, string Field, string Prior, string New)>();
            var unverifiable = new List<MetadataFillOutcome>();
            // Keys are per cell (item + field), not per row, so repeated rows for one cell
            // collapse to the first.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in ledger)
            {
                // Rows without an item id are skipped without a log entry, unlike unreadable
                // payloads.
                if (entry is null || string.IsNullOrWhiteSpace(entry.ItemId))
                {
                    continue;
                }

                var payload = TryReadPayload(entry.PayloadJson);
                if (payload is null || string.IsNullOrWhiteSpace(payload.Field))
                {
                    // An unreadable PAYLOAD is a degraded undo, named not silently dropped.
                    _logger.LogWarning(
                        "Undo skipped an unreadable prior-value ledger entry for item {ItemId}",
                        entry.ItemId);
                    continue;
                }

                // Only the first ledger row per cell is restored.
                if (!seen.Add(RemediationFailures.CellKey(entry.ItemId, payload.Field)))
                {
                    continue;
                }

                if (payload.NewValue is null)
                {
                    // A row that does NOT record what the fill wrote cannot be verified — the
                    // movement guard needs the written value, so restoring it could clobber an
                    // item that changed since. Named, never restored.
                    unverifiable.Add(new MetadataFillOutcome(
                        entry.ItemId, payload.Field, payload.PriorValue, 0d,
                        MetadataFillOutcomeStatus.Failed,
                        "This run's undo record does not say what value it wrote to this field, so the "
                        + "field was left alone rather than overwritten with a value that might not be "
                        + "the one to restore."));
                    continue;
                }

                // A missing prior value restores as an empty string; NewValue is known non-null
                // here.
                restores.Add((entry.ItemId, payload.Field, payload.PriorValue ?? string.Empty, payload.NewValue));
            }

            // With nothing restorable, only the unverifiable rows are reported, and no executor
            // call is made.
            if (restores.Count == 0)
            {
                return unverifiable.Count == 0
                    ? MetadataFillRunResult.Empty
                           : new MetadataFillRunResult(unverifiable, false, null);
            }

            var request = new CleanupExecuteRequest
            {
                DriveId = driveId,
                Actions = restores.Select(r => new CleanupAction
                {
                    Type = "fillMetadata",
                    ItemId = r.ItemId,
                    Field = r.Field,
                    Value = r.Prior,
                    // MOVEMENT GUARD: restore only while the written value is still there — a
                    // value changed after the fill makes that item report a refused write instead
                    // of being clobbered.
                    RequireCurrentValue = r.New,
                }).ToList(),
            };

            CleanupResult result;
            try
            {
                result = await _cleanup.ExecuteActionsAsync(request, ct: ct).ConfigureAwait(false);
            }
            catch (LicenseRequiredException licenseBlocked)
            {
                // The undo (restore) writes tenant data too, so it honors the same license gate as
                // the run.
                _logger.LogInformation(
                    "Metadata-fill undo blocked by the {Feature} license gate",
                    licenseBlocked.Feature);
                return MetadataFillRunResult.BlockedBy(licenseBlocked.Feature);
            }
            catch (OperationCanceledException)
            {
                // Cancel during the restore reports no per-cell outcomes, not even the
                // unverifiable rows.
                return new MetadataFillRunResult(Array.Empty<MetadataFillOutcome>(), false, null, true);
            }

            // Each restore is looked up by the same CellKey the deduplication used, so every
            // dispatched action gets exactly one outcome.
            var attribution = Attribute(
                restores.Select(r => (r.ItemId, r.Field)), result);
            var restoreOutcomes = new List<MetadataFillOutcome>();
            foreach (var restore in restores)
            {
                var rk = RemediationFailures.CellKey(restore.ItemId, restore.Field);
                var o = attribution.For(rk);
                // A restored cell is reported as Filled with the prior value and zero confidence;
                // a guard refusal comes back as Failed with the executor's reason.
                restoreOutcomes.Add(o.Succeeded
                    ? new MetadataFillOutcome(restore.ItemId, restore.Field, restore.Prior, 0d,
                        MetadataFillOutcomeStatus.Filled, null)
                    : new MetadataFillOutcome(restore.ItemId, restore.Field, restore.Prior, 0d,
                        MetadataFillOutcomeStatus.Failed, o.Reason));
            }

            restoreOutcomes.AddRange(UnattributedFailures(result, attribution, restores.Count));
            restoreOutcomes.AddRange(unverifiable);

            return new MetadataFillRunResult(restoreOutcomes, false, null);
        }

        // ---------------------------------------------------------------- ledger (write-before-mutation)

        /// <summary>
        /// Appends EVERY planned write's prior value as an append-only ledger row BEFORE any
        /// mutation. Payload JSON carries the field, the prior value, and the value this run
        /// WROTE (the undo movement guard's witness — "restore only while the field still holds
        /// what we wrote").
        /// </summary>
        private void AppendPriorValueLedger(string runId, IReadOnlyList<MetadataFillProposal> toWrite)
        {
            // Id 0 is passed for every row; all rows go in one append call before the executor is
            // called.
            _runs.AppendLedger(runId, toWrite.Select(p => new RemediationUndoLedgerEntry(
                0,
                runId,
                p.ItemId,
                LedgerKindPriorValue,
                JsonSerializer.Serialize(new PriorValuePayload
                {
                    Field = p.ColumnName,
                    // The executor only writes EMPTY cells (RequireEmptyField), so a filled item's
                    // prior value is empty — recorded anyway so the history names it.
                    PriorValue = string.Empty,
                    NewValue = p.ProposedValue,
                }))));
        }

        // ---------------------------------------------------------------- conversions (executor → domain)

        /// <summary>
        /// Per-cell outcomes plus the NAMED-failure list — attributed through the shared
        /// <see cref="RemediationFailures.Attribution"/> primitive.
        /// </summary>
        private (Dictionary<string, MetadataFillOutcome> WriteOutcomes,
                 List<MetadataFillOutcome> Unattributed) MapOutcomes(
            IReadOnlyList<MetadataFillProposal> dispatched,
            CleanupResult result)
        {
            // Dispatched cells are attributed by CellKey, while results are keyed back by proposal
            // Key, which also includes drive and value.
            var attribution = Attribute(
                dispatched.Select(p => (p.ItemId, p.ColumnName)), result);

            var writeOutcomes = new Dictionary<string, MetadataFillOutcome>(StringComparer.Ordinal);
            foreach (var proposal in dispatched)
            {
                var outcome = attribution.For(RemediationFailures.CellKey(proposal.ItemId, proposal.ColumnName));
                // Every dispatched proposal gets an entry, so OrderedOutcomes finds each written
                // proposal.
                writeOutcomes[proposal.Key] = outcome.Succeeded
                    ? new MetadataFillOutcome(
                        proposal.ItemId,
                        proposal.ColumnName,
                        proposal.ProposedValue,
                        proposal.Confidence,
                        MetadataFillOutcomeStatus.Filled,
                        null)
                    : new MetadataFillOutcome(
                        proposal.ItemId,
                        proposal.ColumnName,
                        proposal.ProposedValue,
                        proposal.Confidence,
                        MetadataFillOutcomeStatus.Failed,
                        outcome.Reason);
            }

            return (writeOutcomes, UnattributedFailures(result, attribution, dispatched.Count));
        }

        /// <summary>
        /// Attribution by CELL through the shared primitive; items reported outside the batch
        /// attribute by item, aggregated with their batch cells.
        /// </summary>
        private static RemediationFailures.Attribution Attribute(
            IEnumerable<(string ItemId, string ColumnName)> dispatched,
            CleanupResult result)
        {
            // Materialized once because the item-id fallback lambda enumerates the cells again for
            // every item reported outside the batch.
            var cells = dispatched.ToList();
            return RemediationFailures.Attribute(
                result,
                cells.Select(c => RemediationFailures.CellKey(c.ItemId, c.ColumnName)),
                item => RemediationFailures.CellKey(item.ItemId, item.Field),
                itemId => cells
                    .Where(c => string.Equals(c.ItemId, itemId, StringComparison.Ordinal))
                    .Select(c => RemediationFailures.CellKey(c.ItemId, c.ColumnName)));
        }

        /// <summary>
        /// A true UN-attributed residue gets ONE named row per distinct reason, never invented
        /// per-cell attribution.
        /// </summary>
        private List<MetadataFillOutcome> UnattributedFailures(
            CleanupResult result, RemediationFailures.Attribution attribution, int dispatchedCount)
        {
            // Only failures the attribution could not place are returned, so none is counted
            // twice.
            var unattributed = RemediationFailures.UnattributedReasons(result, attribution);
            if (unattributed.Count == 0)
            {
                return new List<MetadataFillOutcome>();
            }

            _logger.LogWarning(
                "Metadata fill: {Count} reported failure(s) could not be attributed to a dispatched item ({Dispatched} dispatched, {Failed} reported failed)",
                unattributed.Count,
                dispatchedCount,
                result.Failed);
            return unattributed
                .Select(reason => new MetadataFillOutcome(string.Empty, string.Empty, null, 0d,
                    MetadataFillOutcomeStatus.Failed, reason))
                .ToList();
        }

        /// <summary>
        /// Proposal order preserved (the deterministic proposal order is the run's narration
        /// order), with the reported per-cell outcome where one exists.
        /// </summary>
        private static IReadOnlyList<MetadataFillOutcome> OrderedOutcomes(
            IReadOnlyList<MetadataFillProposal> proposals,
            IReadOnlyDictionary<string, MetadataFillOutcome> skipped,
            IReadOnlyDictionary<string, MetadataFillOutcome>? writeOutcomes)
        {
            var ordered = new List<MetadataFillOutcome>(proposals.Count);
            foreach (var proposal in proposals)
            {
                // Skipped rows take precedence; a proposal in neither map (such as a write that
                // was never dispatched) yields no row.
                if (skipped.TryGetValue(proposal.Key, out var skippedRow))
                {
                    ordered.Add(skippedRow);
                }
                else if (writeOutcomes is not null && writeOutcomes.TryGetValue(proposal.Key, out var outcome))
                {
                    ordered.Add(outcome);
                }
            }

            return ordered;
        }

        /// <summary>
        /// Rounds half away from zero, so 0.745 shows as "75%" rather than banker's rounding; 0.8
        /// shows as "80%".
        /// </summary>
        private static string FormatPercent(double share)
            => $"{Math.Round(share * 100, MidpointRounding.AwayFromZero):0}%";

        private static PriorValuePayload? TryReadPayload(string? json)
        {
            // Blank or malformed JSON yields null, which UndoAsync logs and skips rather than
            // failing the whole undo.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                return JsonSerializer.Deserialize<PriorValuePayload>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The JSON shape of the <c>priorValue</c> ledger kind's payload: the field, its prior
        /// value, and the value the run WROTE (read by the undo movement guard).
        /// </summary>
        internal sealed class PriorValuePayload
        {
            public string? Field { get; set; }

            public string? PriorValue { get; set; }

            public string? NewValue { get; set; }
        }
    }
}
