using System.Text.Json;
using FenneRia.Common.Models.Remediation;
using FenneRia.Licensing.Common;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Cleanup;
using FenneRia.Services.Services.Licensing;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// The file-rename remediation (slice 4b, task 307). Applies the file-naming
/// engine's prefix strips and invalid-character removals on approval: the engine
/// (task 302) produces a <see cref="RenameProposal"/> per non-compliant file, the
/// recommendations page shows it for approval, and this service renames only the
/// approved items — each through Graph <c>PATCH /drives/{id}/items/{id}</c> with
/// the new <c>name</c>. It never moves an item and never renames a folder.
///
/// Every guardrail is carried over from the cleanup engine this runs through:
/// <list type="bullet">
///   <item><description>Dry-run-first and explicit approval. The engine never
///   renames anything — it produced a proposal, the recommendations page showed
///   it, and a user approved it (task 303). Only approved items are sent, so a
///   problem passing through here is a second, independent "no".</description></item>
///   <item><description>Write scopes stay delegated. The PATCH rides on
///   <see cref="CleanupExecutionService"/>'s write-capable client, which holds the
///   narrow <c>Files.ReadWrite</c> scope — never <c>Files.ReadWrite.All</c> and
///   never the app-only tenant-wide scopes (RP-18 stop condition). This service
///   adds no scope and switches no authentication mode.</description></item>
///   <item><description>The destructive-action license gate. The write goes
///   through the write-capable client, which runs its license gate and journaling
///   interceptors; a tenant without the feature gets a typed
///   <see cref="LicenseRequiredException"/> and nothing changes.</description></item>
///   <item><description>Audit and undo coverage. Runs inside a remediation run,
///   whose outcomes the per-outcome handler records with the run
///   (<c>task_type = remediation_run</c>, remediation sub-object) — 127's
///   per-outcome chokepoint, no second write. Every <c>priorName</c> is also
///   written to the run's undo ledger BEFORE the write is sent (ADR-007 §9: a
///   finding is never lost and the write is replayable), giving the Rename page a
///   per-run undo.</description></item>
/// </list>
/// </summary>
public sealed class RenameExecutionService : IRenameExecutionService
{
    private readonly ICleanupExecutionService _cleanup;
    private readonly IRemediationRunRepository _runs;
    private readonly ILogger<RenameExecutionService> _logger;

    public RenameExecutionService(
        ICleanupExecutionService cleanup,
        IRemediationRunRepository runs,
        ILogger<RenameExecutionService> logger)
    {
        _cleanup = cleanup;
        _runs = runs;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<RenameRunResult> RunAsync(
        string driveId,
        IReadOnlyCollection<RenameRequestItem> approved,
        string runId,
        Action<int, string>? onProgress,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(driveId))
        {
            return RenameRunResult.Empty;
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException(
                "A rename must run inside a run (its undo ledger is keyed by run id).",
                nameof(runId));
        }

        // Entries that are null or have a blank id are dropped here without any outcome. A later
        // duplicate of an id is also dropped, so it never appears in the results.
        var requests = Distinct(approved);
        if (requests.Count == 0)
        {
            return RenameRunResult.Empty;
        }

        var outcomes = new List<RenameOutcome>();

        // Validate before anything is sent. A name that drops or changes the
        // extension, one over-long, or one with characters that break sync is
        // refused here with a reason — the same engine that proposed the rename
        // is not trusted to have proposed a rename that is safe to send. A clean
        // attempt beats a 400 partway through a run.
        var candidates = new List<RenameRequestItem>();
        foreach (var item in requests)
        {
            if (string.IsNullOrWhiteSpace(item.NewName))
            {
                outcomes.Add(new RenameOutcome(
                    item.ItemId, item.CurrentName, string.Empty, RenameOutcomeStatus.SkippedInvalid,
                    "No new name was approved for this file.", item.ParentPath ?? string.Empty));
                continue;
            }

            // The comparison is ordinal, so a change of case only, such as "report.docx" to
            // "Report.docx", counts as a change and goes on to validation.
            if (string.Equals(item.NewName, item.CurrentName, StringComparison.Ordinal))
            {
                outcomes.Add(new RenameOutcome(
                    item.ItemId, item.CurrentName, item.NewName, RenameOutcomeStatus.SkippedUnchanged,
                    "The approved name is the name it already has.", item.ParentPath ?? string.Empty));
                continue;
            }

            // Checks run in a fixed order: trailing dot or space, then length, then special
            // characters, then extension. Only the first reason found is reported.
            var invalid = InvalidNameReason(item);
            if (invalid is not null)
            {
                outcomes.Add(new RenameOutcome(
                    item.ItemId, item.CurrentName, item.NewName, RenameOutcomeStatus.SkippedInvalid,
                    invalid, item.ParentPath ?? string.Empty));
                continue;
            }

            candidates.Add(item);
        }

        // Collide BEFORE send (task 308). Two approved renames can both resolve
        // to the same name in one folder, so every member of such a group is
        // skipped as a conflict. Splitting here, not in the engine, lets the
        // audit line say which folder and which names collided.
        var collisions = SplitCollisions(candidates);
        var toRename = collisions.ToRename;
        outcomes.AddRange(collisions.Skipped);

        // A run in which every item was skipped still returns all of its outcomes, and nothing is
        // written to the ledger.
        if (toRename.Count == 0)
        {
            return new RenameRunResult(outcomes, false, BlockedFeature: null, Cancelled: false);
        }

        // This check runs before the ledger is written. Cancelling here leaves neither ledger rows
        // nor renames behind.
        if (ct.IsCancellationRequested)
        {
            return new RenameRunResult(outcomes, false, BlockedFeature: null, Cancelled: true);
        }

        // The undo ledger is written BEFORE the change is made (ADR-007 §9): each
        // entry carries the priorName that goes back onto the file — the recoverable
        // state. If the process dies after the ledger lands but before a write, undo
        // restores nothing that was never changed; if it dies after a write, the
        // ledger is there.
        AppendPriorNameLedger(runId, toRename);

        var request = new CleanupExecuteRequest
        {
            DriveId = driveId,
            Actions = toRename
                .Select(r => new CleanupAction { Type = "rename_file", ItemId = r.ItemId, Value = r.NewName })
                .ToList()
        };

        CleanupResult result;
        try
        {
            result = await _cleanup.ExecuteActionsAsync(request, onProgress, ct).ConfigureAwait(false);
        }
        catch (LicenseRequiredException licenseRequired)
        {
            // The engine's destructive-action license gate refused the write (RP-18
            // stop condition): thrown before any item is touched, so nothing has
            // changed. The run records as licensed-out, not as failed items.
            _logger.LogInformation(
                "Rename run blocked by the {Feature} license gate", licenseRequired.Feature);
            // The outcomes already gathered from validation and collisions are not included in
            // this result; only the blocked feature is reported.
            return RenameRunResult.BlockedBy(licenseRequired.Feature);
        }
        catch (OperationCanceledException)
        {
            // The run's token fired mid-write. Report what was approved without
            // outcomes for it; "could not be confirmed" is the honest reading.
            return new RenameRunResult(outcomes, false, BlockedFeature: null, Cancelled: true);
        }

        outcomes.AddRange(MapOutcomes(
            toRename.Select(r => (r.ItemId, r.CurrentName, r.NewName, ParentPath: r.ParentPath ?? string.Empty)),
            result));

        return new RenameRunResult(outcomes, false, BlockedFeature: null, Cancelled: false);
    }

    /// <inheritdoc />
    public async Task<RenameRunResult> UndoAsync(string driveId, string runId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(runId))
        {
            return RenameRunResult.Empty;
        }

        // The repository call is synchronous, so it runs on the thread pool. The token cancels
        // only before the work starts, not while the read is in progress.
        var entries = await Task.Run(
                () => _runs.GetLedger(runId, "priorName"), ct)
            .ConfigureAwait(false);
        if (entries.Count == 0)
        {
            return RenameRunResult.Empty;
        }

        var restores = new List<(string ItemId, string PriorName, string NewName)>();
        // Only the first ledger row for each item is used. If a run wrote more than one row for
        // the same item, later rows are ignored.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.ItemId) || !seen.Add(entry.ItemId))
            {
                continue;
            }

            var payload = TryReadPayload(entry.PayloadJson);
            if (payload is null || string.IsNullOrWhiteSpace(payload.PriorName))
            {
                // A corrupt ledger row is skipped, not guessed at: renaming a file
                // to an invented name is not an undo, it is another rename. The
                // skipped item keeps its current name.
                _logger.LogWarning(
                    "Undo skipped an unreadable prior-name ledger entry for item {ItemId}", entry.ItemId);
                continue;
            }

            // A missing NewName becomes an empty string. It only labels the outcome and is never
            // sent.
            restores.Add((entry.ItemId, payload.PriorName, payload.NewName ?? string.Empty));
        }

        if (restores.Count == 0)
        {
            return RenameRunResult.Empty;
        }

        var request = new CleanupExecuteRequest
        {
            DriveId = driveId,
            Actions = restores
                .Select(r => new CleanupAction { Type = "rename_file", ItemId = r.ItemId, Value = r.PriorName })
                .ToList()
        };

        CleanupResult result;
        try
        {
            result = await _cleanup.ExecuteActionsAsync(request, onProgress: null, ct).ConfigureAwait(false);
        }
        catch (LicenseRequiredException licenseRequired)
        {
            _logger.LogInformation(
                "Rename undo blocked by the {Feature} license gate", licenseRequired.Feature);
            return RenameRunResult.BlockedBy(licenseRequired.Feature);
        }
        catch (OperationCanceledException)
        {
            // On cancellation no outcomes are returned, even though some restores may already have
            // been applied.
            return new RenameRunResult(Array.Empty<RenameOutcome>(), false, BlockedFeature: null, Cancelled: true);
        }

        // The current name here is the engine's proposed name — what the file is
        // called now, and what this run moves it back from.
        return new RenameRunResult(
            MapOutcomes(restores.Select(r => (r.ItemId, r.NewName, r.PriorName, ParentPath: string.Empty)), result),
            false,
            BlockedFeature: null,
            Cancelled: false);
    }

    /// <summary>
    /// One approved item per id. The grid's selection could in principle arrive
    /// twice; the first occurrence wins.
    /// </summary>
    private static IReadOnlyList<RenameRequestItem> Distinct(IReadOnlyCollection<RenameRequestItem> approved)
    {
        if (approved is null || approved.Count == 0)
        {
            return Array.Empty<RenameRequestItem>();
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var distinct = new List<RenameRequestItem>(approved.Count);
        foreach (var item in approved)
        {
            // The first occurrence of an id wins. Null items and items with a blank id are dropped
            // without producing an outcome.
            if (item is null || string.IsNullOrWhiteSpace(item.ItemId) || !seen.Add(item.ItemId))
            {
                continue;
            }

            distinct.Add(item);
        }

        return distinct;
    }

    /// <summary>
    /// Why a proposed name must not be sent, or <c>null</c> when it is sendable.
    /// The engine is the authority on what a rename does; this re-checks what
    /// Microsoft will accept regardless of how the name was produced.
    /// </summary>
    private static string? InvalidNameReason(RenameRequestItem item)
    {
        var name = item.NewName;

        // SharePoint drops trailing spaces and dots, so a name ending in one
        // would be created as its base name — a different name than approved.
        if (name.Length != name.TrimEnd('.', ' ').Length)
        {
            return "The approved name ends in a space or a dot, which SharePoint silently strips — the "
                   + "file would not get the name you approved.";
        }

        // The check uses the UTF-16 length of the string. A 256-character name is refused and a
        // 255-character name passes.
        if (name.Length > 255)
        {
            return $"The approved name is {name.Length} characters. SharePoint refuses anything over "
                   + "255, so nothing was sent.";
        }

        if (RenameRules.ContainsSpecialChars(name))
        {
            return "The approved name contains characters that break SharePoint sync and links (one of "
                   + "~ \" # % & * : < > ? / \\ { | }) — the same characters this engine removes.";
        }

        // Path.GetExtension returns only the last segment, so "a.tar.gz" compares as ".gz". A name
        // with no dot gives an empty extension on both sides and passes this check.
        var currentExtension = Path.GetExtension(item.CurrentName);
        var proposedExtension = Path.GetExtension(name);
        // The comparison ignores case, so "x.DOCX" to "x.docx" keeps the extension and is allowed.
        if (!string.Equals(currentExtension, proposedExtension, StringComparison.OrdinalIgnoreCase))
        {
            return string.IsNullOrEmpty(proposedExtension)
                ? $"The approved name drops the '{currentExtension}' extension, which would leave the file "
                  + "unopenable. Keep the extension and try again."
                : $"The approved name changes the extension from '{currentExtension}' to '{proposedExtension}'. "
                  + "A rename never changes a file's type, so nothing was sent.";
        }

        return null;
    }

    /// <summary>
    /// Two approved target names in one folder collide the moment one is applied,
    /// so every member of such a group is skipped as a conflict and neither is
    /// applied. Case-insensitive in the SharePoint sense: 'a.docx' and 'A.docx'
    /// are one file name to the platform.
    /// </summary>
    private static (IReadOnlyList<RenameRequestItem> ToRename, IReadOnlyList<RenameOutcome> Skipped) SplitCollisions(
        IReadOnlyList<RenameRequestItem> candidates)
    {
        // The key joins folder and target name, both lower-cased, so "Docs/Report.docx" and
        // "docs/report.DOCX" land in one group. A null ParentPath contributes nothing, leaving a
        // key such as "/report.docx", so every item without a folder is compared with every other
        // item without one.
        var groups = candidates
            .GroupBy(
                c => c.ParentPath?.ToLowerInvariant() + '/' + c.NewName.ToLowerInvariant(),
                StringComparer.Ordinal)
            .ToList();

        var toRename = new List<RenameRequestItem>();
        var skipped = new List<RenameOutcome>();
        foreach (var group in groups)
        {
            // A group of one is the only case that is sent. Any larger group sends none of its
            // members, so renaming one item never takes a name that another approved item in the
            // same folder also wants.
            if (group.Count() == 1)
            {
                toRename.Add(group.Single());
                continue;
            }

            foreach (var member in group)
            {
                // Every member of the group gets the same count in its reason. For example, three
                // items that all target 'a.docx' each report "3 approved renames".
                skipped.Add(new RenameOutcome(
                    member.ItemId, member.CurrentName, member.NewName, RenameOutcomeStatus.SkippedConflict,
                    $"{group.Count()} approved renames in this folder target the name '{member.NewName}'. "
                    + "None was applied — give them distinct names.",
                    member.ParentPath ?? string.Empty));
            }
        }

        return (toRename, skipped);
    }

    /// <summary>
    /// Writes one <c>priorName</c> ledger row per item that is about to be renamed,
    /// <i>before</i> the change is sent. The payload is the recoverable state (what
    /// the file is called now, and what undo puts back) plus the new name it leaves.
    /// </summary>
    private void AppendPriorNameLedger(string runId, IReadOnlyList<RenameRequestItem> toRename)
    {
        // Id 0 is passed for every row, leaving the actual id to the repository. Kind must match
        // the "priorName" key that UndoAsync reads back.
        var entries = toRename.Select(r => new RemediationUndoLedgerEntry(
            Id: 0,
            RunId: runId,
            ItemId: r.ItemId,
            Kind: "priorName",
            PayloadJson: JsonSerializer.Serialize(new PriorNamePayload
            {
                PriorName = r.CurrentName,
                NewName = r.NewName
            })));

        _runs.AppendLedger(runId, entries);
    }

    private List<RenameOutcome> MapOutcomes(
        IEnumerable<(string ItemId, string CurrentName, string NewName, string ParentPath)> dispatched,
        CleanupResult result)
    {
        var sent = dispatched.ToList();

        // Attribute reported failures to the items that were sent, and only when
        // the report is unambiguous; otherwise surface the unclassified text,
        // never hide the failure.
        var attribution = RemediationFailures.Attribute(
            result,
            sent.Select(f => RemediationFailures.ItemKey(f.ItemId)),
            item => RemediationFailures.ItemKey(item.ItemId));

        var outcomes = sent.Select(f =>
        {
            var verdict = attribution.For(RemediationFailures.ItemKey(f.ItemId));
            // An item with no reported failure is counted as Renamed. Any failure attributed to it
            // becomes a Failed outcome with that reason.
            return verdict.Succeeded
                ? new RenameOutcome(f.ItemId, f.CurrentName, f.NewName, RenameOutcomeStatus.Renamed, null,
                    ParentPath: f.ParentPath)
                : new RenameOutcome(
                    f.ItemId, f.CurrentName, f.NewName, RenameOutcomeStatus.Failed, verdict.Reason,
                    ParentPath: f.ParentPath);
        }).ToList();

        var unattributed = RemediationFailures.UnattributedReasons(result, attribution);
        if (unattributed.Count > 0)
        {
            _logger.LogWarning(
                "Rename: {Count} reported failure(s) could not be attributed to a dispatched item "
                + "({Dispatched} dispatched, {Failed} reported failed)",
                unattributed.Count, sent.Count, result.Failed);
            // Failures that cannot be tied to an item are still returned, as Failed outcomes with
            // empty ids and names, so they are never hidden.
            outcomes.AddRange(unattributed.Select(reason => new RenameOutcome(
                string.Empty, string.Empty, string.Empty, RenameOutcomeStatus.Failed, reason, string.Empty)));
        }

        return outcomes;
    }

    private static PriorNamePayload? TryReadPayload(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Returns null when the JSON is the literal null. Both that case and a JsonException
            // end up as a skipped ledger entry.
            return JsonSerializer.Deserialize<PriorNamePayload>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The <c>priorName</c> ledger payload.</summary>
    internal sealed class PriorNamePayload
    {
        /// <summary>The file's name before the rename (the undo puts it back).</summary>
        public string? PriorName { get; set; }

        /// <summary>The name the rename leaves the file with.</summary>
        public string? NewName { get; set; }
    }
}
