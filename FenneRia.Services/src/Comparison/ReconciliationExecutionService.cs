/*
 * Turns a validated reconciliation plan into workspace copy transfers. PrepareAsync rejects empty,
 * unvalidated or unsupported plans and drops entries that lie under a folder copy. It then
 * resolves each remaining entry's destination parent through the comparison rows and groups
 * entries by destination and conflict strategy. Each group is sent to the transfer service's
 * PlanAsync, and the results are combined into one preview. QueueAsync accepts only a preview that
 * can execute and queues its plans one after another through the same service.
 */
namespace FenneRia.Services.Services.Comparison;

public sealed class ReconciliationExecutionService : IReconciliationExecutionService
{
    private readonly Operations.IWorkspaceTransferService _transfers;

    public ReconciliationExecutionService(Operations.IWorkspaceTransferService transfers)
    {
        _transfers = transfers;
    }

    public async Task<ReconciliationExecutionPreview> PrepareAsync(
        ReconciliationPlan plan,
        ComparisonRoot leftRoot,
        ComparisonRoot rightRoot,
        IReadOnlyCollection<ComparisonRow> rows,
        bool userConfirmedDestructiveEffects,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        if (plan.Entries.Count == 0)
            return Blocked(plan, "The draft does not contain any actions.");

        // A single entry that is not validated, invalid or blocked stops the whole plan; none of
        // it is prepared.
        if (plan.Entries.Where(entry => entry.ValidationState is ReconciliationValidationState.NotValidated or ReconciliationValidationState.Invalid or ReconciliationValidationState.Blocked).ToArray() is { Length: > 0 } invalidEntries)
            return Blocked(plan, "Validate the current draft before preparing execution.");

        // Only CopyOut, Overwrite and Update can run; any other action blocks the plan, and the
        // warning gives how many entries are affected.
        var unsupportedEntries = plan.Entries
            .Where(entry => entry.Action is not (ReconciliationAction.CopyOut or ReconciliationAction.Overwrite or ReconciliationAction.Update))
            .ToArray();
        if (unsupportedEntries.Length > 0)
        {
            return Blocked(
                plan,
                $"{unsupportedEntries.Length:N0} action(s) use an operation that is not executable yet.");
        }

        // Entries whose source sits under a folder copied in the same direction are removed, so
        // actionable.Count can be lower than plan.Entries.Count.
        var actionable = RemoveDescendantsCoveredByFolderCopies(plan.Entries);
        // ToDictionary throws if two rows have relative paths that differ only by case, because
        // the keys compare case-insensitively.
        var rowByPath = rows.ToDictionary(row => row.RelativePath, StringComparer.OrdinalIgnoreCase);
        var groups = new Dictionary<TransferGroupKey, List<ReconciliationPlanEntry>>();
        var warnings = new List<string>();

        foreach (var entry in actionable)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // CopyOut writes into the right root; every other direction writes into the left root.
            // ResolveDestinationParent picks the same side.
            var destinationRoot = entry.Direction == ReconciliationDirection.CopyOut ? rightRoot : leftRoot;
            var destination = ResolveDestinationParent(entry, destinationRoot, rowByPath);
            if (destination.Error is not null)
            {
                // Failed resolutions are collected rather than returned at once, so a single
                // preview reports every unresolved entry.
                warnings.Add($"{entry.Source?.RelativePath ?? entry.RowId}: {destination.Error}");
                continue;
            }

            // Overwrite and Update replace an existing item; CopyOut renames on conflict.
            var conflictStrategy = entry.Action is ReconciliationAction.Overwrite or ReconciliationAction.Update
                ? Operations.WorkspaceConflictStrategy.Overwrite
                : Operations.WorkspaceConflictStrategy.Rename;
            // ParentItemId is non-null here because a resolution without an error always carries
            // an id. Because the key has value equality, entries with the same drive, parent,
            // path, display name and strategy share one transfer request.
            var key = new TransferGroupKey(
                destinationRoot.DriveId,
                destination.ParentItemId!,
                destination.ParentPath,
                destinationRoot.DisplayName,
                conflictStrategy);
            if (!groups.TryGetValue(key, out var group))
            {
                group = [];
                groups[key] = group;
            }

            group.Add(entry);
        }

        // If any destination failed to resolve, no transfer is planned: the preview has no plans,
        // zero bytes and cannot execute, but it still reports the actionable count.
        if (warnings.Count > 0)
        {
            return new ReconciliationExecutionPreview(
                [],
                plan.Entries.Count,
                actionable.Count,
                0,
                false,
                false,
                warnings);
        }

        var transferPlans = new List<Operations.WorkspaceTransferPlan>(groups.Count);
        foreach (var ((driveId, parentItemId, parentPath, displayName, conflictStrategy), group) in groups)
        {
            var request = new Operations.WorkspaceTransferRequest(
                group.Select(entry => entry.Source).Select(source => new Operations.WorkspaceTransferSource(
                    source.DriveId,
                    source.Id,
                    source.Name,
                    source.IsFolder,
                    source.Size,
                    source.RelativePath)).ToArray(),
                new Operations.WorkspaceTransferDestination(driveId, parentItemId, displayName, parentPath),
                Operations.WorkspaceTransferOperation.Copy,
                conflictStrategy,
                userConfirmedDestructiveEffects);
            // Groups are planned one at a time, and each plan's own warnings are added to the
            // preview.
            var transferPlan = await _transfers.PlanAsync(request, cancellationToken).ConfigureAwait(false);
            transferPlans.Add(transferPlan);
            warnings.AddRange(transferPlan.Warnings);
        }

        // CanExecute needs at least one plan and every plan executable. Confirmation is required
        // if any plan asks for it. Warnings are deduplicated with an exact, case-sensitive match.
        return new ReconciliationExecutionPreview(
            transferPlans,
            plan.Entries.Count,
            actionable.Count,
            transferPlans.Sum(transfer => transfer.EstimatedBytes),
            transferPlans.Count > 0 && transferPlans.All(transfer => transfer.CanExecute),
            transferPlans.Any(transfer => transfer.RequiresConfirmation),
            warnings.Distinct(StringComparer.Ordinal).ToArray());
    }

    public async Task<IReadOnlyList<Operations.WorkspaceTransferHandle>> QueueAsync(
        ReconciliationExecutionPreview preview,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(preview);
        // Blocked and warning-only previews always fail this check, because both have CanExecute
        // false and no plans.
        if (!preview.CanExecute || preview.TransferPlans.Count == 0)
            throw new InvalidOperationException("The reconciliation execution preview must pass remote preflight before it can run.");

        var handles = new List<Operations.WorkspaceTransferHandle>(preview.TransferPlans.Count);
        // Plans are queued in order. If a later call fails or is cancelled, the earlier plans stay
        // queued and the exception propagates without returning their handles.
        foreach (var transferPlan in preview.TransferPlans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            handles.Add(await _transfers.QueueAsync(transferPlan, cancellationToken).ConfigureAwait(false));
        }

        return handles;
    }

    /// <summary>
    /// A blocked preview has no plans, no actionable entries, no bytes, and a single warning.
    /// </summary>
    private static ReconciliationExecutionPreview Blocked(ReconciliationPlan plan, string warning)
        => new([], plan.Entries.Count, 0, 0, false, false, [warning]);

    private static IReadOnlyList<ReconciliationPlanEntry> RemoveDescendantsCoveredByFolderCopies(
        IReadOnlyList<ReconciliationPlanEntry> entries)
    {
        // A folder entry counts as a copy root when its action is CopyOut or CreateFolder.
        var copiedFolders = entries
            .Where(entry => entry.Source?.IsFolder == true &&
                            entry.Action is ReconciliationAction.CopyOut or ReconciliationAction.CreateFolder)
            .ToArray();

        // An entry is dropped when its path starts with a root's path plus "/", compared
        // case-insensitively. For example, root "Docs/" trims to "Docs/", so "docs/a.txt" is
        // dropped but "Docs2/x" is kept.
        return entries
            .Where(entry => !copiedFolders.Any(folder =>
                folder.EntryId != entry.EntryId &&
                folder.Direction == entry.Direction &&
                entry.Source!.RelativePath.StartsWith(
                    folder.Source!.RelativePath.TrimEnd('/') + "/",
                    StringComparison.OrdinalIgnoreCase)))
            .ToArray();
    }

    private static DestinationResolution ResolveDestinationParent(
        ReconciliationPlanEntry entry,
        ComparisonRoot destinationRoot,
        IReadOnlyDictionary<string, ComparisonRow> rowByPath)
    {
        // An empty parent path means the destination root itself; a root with no ItemId gives an
        // empty parent id.
        var parentPath = NormalizePath(entry.TargetParentRelativePath);
        if (parentPath.Length == 0)
            return new DestinationResolution(destinationRoot.ItemId ?? string.Empty, string.Empty, null);

        // The lookup uses the normalized path, so it matches only rows whose RelativePath is
        // stored in that same slash-separated form.
        if (!rowByPath.TryGetValue(parentPath, out var parentRow))
            return new DestinationResolution(null, parentPath, "The destination parent folder is not present in the comparison.");

        var parentItem = entry.Direction == ReconciliationDirection.CopyOut ? parentRow.Right : parentRow.Left;
        // The parent must exist on the destination side, be a folder and have a non-blank id.
        if (parentItem is not { IsFolder: true } || string.IsNullOrWhiteSpace(parentItem.Id))
            return new DestinationResolution(null, parentPath, "The destination parent folder could not be resolved.");

        return new DestinationResolution(parentItem.Id, parentPath, null);
    }

    /// <summary>
    /// Backslashes become slashes, and blank or whitespace segments are dropped. For example, " \A\
    /// /b/ " becomes "A/b", and null becomes "".
    /// </summary>
    private static string NormalizePath(string path)
        => string.Join(
            '/',
            (path ?? string.Empty).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private sealed record TransferGroupKey(
        string DriveId,
        string ParentItemId,
        string ParentPath,
        string DisplayName,
        Operations.WorkspaceConflictStrategy ConflictStrategy);

    /// <summary>
    /// A non-null Error marks a failed resolution; ParentItemId is then null.
    /// </summary>
    private sealed record DestinationResolution(
        string? ParentItemId,
        string ParentPath,
        string? Error);
}
