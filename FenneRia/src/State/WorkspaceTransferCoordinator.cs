using System.Linq;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;

namespace FenneRia.State;

/// <summary>
/// Owns the clipboard, dry-run state, and drag staging for the workspace transfer experience.
/// </summary>
public sealed class WorkspaceTransferCoordinator
{
    private readonly IWorkspaceTransferService _transfers;
    private StagedTransfer? _staged;
    private WorkspacePaneState? _draftDestination;
    private bool _draftFromDrag;

    /// <summary>The current dry-run plan, if any.</summary>
    public WorkspaceTransferPlan? DraftPlan { get; private set; }

    /// <summary>The running transfer, if any.</summary>
    public WorkspaceTransferHandle? ActiveTransfer { get; private set; }

    /// <summary>The last terminal result, retained after the active handle is cleared.</summary>
    public WorkspaceTransferResult? LastResult { get; private set; }

    /// <summary>User-presentable failure detail from the most recent planning or execution attempt.</summary>
    public string? LastError { get; private set; }

    /// <summary>Whether the destination topology is being planned.</summary>
    public bool IsPlanning { get; private set; }

    /// <summary>Whether the planned transfer is being queued.</summary>
    public bool IsQueuing { get; private set; }

    /// <summary>Whether a local execution currently owns source and destination work.</summary>
    public bool IsRunning => ActiveTransfer is not null;

    /// <summary>Incremented whenever a queued transfer reaches a terminal outcome.</summary>
    public int CompletionRevision { get; private set; }

    /// <summary>Number of items available to paste.</summary>
    public int StagedCount => _staged?.Sources.Count ?? 0;

    /// <summary>The staged operation, when one exists.</summary>
    public WorkspaceTransferOperation? StagedOperation => _staged?.Operation;

    /// <summary>Raised when observable coordinator state changes.</summary>
    public event Action? OnChange;

    /// <summary>Creates the coordinator over the desktop transfer service.</summary>
    public WorkspaceTransferCoordinator(IWorkspaceTransferService transfers)
    {
        _transfers = transfers;
    }

    /// <summary>Stages selected items with the requested operation.</summary>
    public void Stage(WorkspacePaneState pane, IReadOnlyCollection<DriveItemInfo> items, WorkspaceTransferOperation operation)
    {
        if (!pane.HasLocation || items.Count == 0)
        {
            return;
        }
        _staged = new StagedTransfer(
            pane.Side,
            pane.DriveId,
            operation,
            items.Select(item => new WorkspaceTransferSource(
                    pane.DriveId,
                    item.Id,
                    item.Name,
                    item.IsFolder,
                    item.Size,
                    CombinePath(pane.Navigation.CurrentPath, item.Name)))
                .ToArray());
        DraftPlan = null;
        _draftDestination = null;
        _draftFromDrag = false;
        LastResult = null;
        LastError = null;
        Notify();
    }

    /// <summary>Stages dragged items; the drop target decides between move and copy.</summary>
    public void StageDrag(WorkspacePaneState pane, IReadOnlyCollection<DriveItemInfo> items)
    {
        Stage(pane, items, WorkspaceTransferOperation.Copy);
    }

    /// <summary>Plans the staged content for a destination pane.</summary>
    public async Task PrepareAsync(
        WorkspacePaneState destination,
        bool fromDrag,
        WorkspaceConflictStrategy conflictStrategy = WorkspaceConflictStrategy.Fail,
        bool confirmed = false,
        CancellationToken cancellationToken = default)
    {
        // Planning, queuing and running are mutually exclusive; a call during any of them is
        // dropped without changing state.
        if (_staged is null || !destination.HasLocation || IsPlanning || IsQueuing || IsRunning)
        {
            return;
        }

        IsPlanning = true;
        Notify();
        try
        {
            // The destination is copied so replanning uses the pane location seen at this call,
            // not wherever the pane has since navigated.
            _draftDestination = CloneDestination(destination);
            _draftFromDrag = fromDrag;
            // A drag moves within the same drive and copies across drives; explicit staging keeps
            // the staged operation.
            var operation = fromDrag
                ? string.Equals(_staged.SourceDriveId, destination.DriveId, StringComparison.Ordinal)
                    ? WorkspaceTransferOperation.Move
                    : WorkspaceTransferOperation.Copy
                : _staged.Operation;

            var request = new WorkspaceTransferRequest(
                _staged.Sources,
                new WorkspaceTransferDestination(
                    destination.DriveId,
                    destination.Navigation.CurrentItemId ?? destination.RootItemId ?? string.Empty,
                    destination.DisplayName,
                    destination.Navigation.CurrentPath),
                operation,
                conflictStrategy,
                confirmed);
            // If planning throws, the previous DraftPlan stays and the exception reaches the
            // caller; only the planning flag is reset.
            DraftPlan = await _transfers.PlanAsync(request, cancellationToken);
        }
        finally
        {
            IsPlanning = false;
            Notify();
        }
    }

    /// <summary>Replans the current draft with a new conflict strategy.</summary>
    public Task ReplanAsync(
        WorkspaceConflictStrategy conflictStrategy,
        bool confirmed,
        CancellationToken cancellationToken = default)
    {
        return _draftDestination is null
            ? Task.CompletedTask
            : PrepareAsync(_draftDestination, _draftFromDrag, conflictStrategy, confirmed, cancellationToken);
    }

    /// <summary>Queues the current dry run and observes its terminal result without blocking the UI.</summary>
    public async Task<bool> StartAsync(CancellationToken cancellationToken = default)
    {
        var plan = DraftPlan;
        if (plan is null || !plan.CanExecute || IsPlanning || IsQueuing || IsRunning)
        {
            return false;
        }

        IsQueuing = true;
        LastError = null;
        Notify();
        try
        {
            // Captured so completion clears the clipboard only if the user has not restaged since
            // this transfer was queued.
            var stagedAtAdmission = _staged;
            var handle = await _transfers.QueueAsync(plan, cancellationToken);
            ActiveTransfer = handle;
            DraftPlan = null;
            _draftDestination = null;
            Notify();
            // Completion is observed without awaiting, so this returns as soon as the transfer is
            // queued.
            _ = ObserveCompletionAsync(handle, plan, stagedAtAdmission);
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            LastError = "Transfer scheduling was canceled.";
            return false;
        }
        catch (Exception ex)
        {
            LastError = $"Transfer could not be scheduled: {ex.Message}";
            return false;
        }
        finally
        {
            IsQueuing = false;
            Notify();
        }
    }

    private async Task ObserveCompletionAsync(WorkspaceTransferHandle handle, WorkspaceTransferPlan plan, StagedTransfer? stagedAtAdmission)
    {
        try
        {
            LastResult = await handle.Completion;
            LastError = null;
            // Only a fully successful move empties the clipboard, since moved sources no longer
            // exist; copies and partial failures keep them staged for another paste.
            if (LastResult.Failed == 0 && plan.Request.Operation == WorkspaceTransferOperation.Move && ReferenceEquals(_staged, stagedAtAdmission))
            {
                _staged = null;
            }
            // Bumped only on a completed result, not on cancellation or failure.
            CompletionRevision++;
        }
        catch (OperationCanceledException)
        {
            LastResult = null;
        }
        catch (Exception ex)
        {
            LastResult = null;
            LastError = $"Transfer failed: {ex.Message}";
        }
        finally
        {
            // The handle is cleared only if it is still the active one, so a late completion
            // cannot clear a newer transfer.
            if (ReferenceEquals(ActiveTransfer, handle))
            {
                ActiveTransfer = null;
            }
            Notify();
        }
    }

    /// <summary>Requests cancellation of the running transfer.</summary>
    public async Task CancelActiveAsync()
    {
        if (ActiveTransfer is not null)
        {
            await ActiveTransfer.CancelAsync();
        }
    }

    /// <summary>Closes the current dry-run without clearing the staged clipboard.</summary>
    public void CloseDraft()
    {
        DraftPlan = null;
        _draftDestination = null;
        _draftFromDrag = false;
        Notify();
    }

    /// <summary>Clears the clipboard and any active dry-run.</summary>
    public void ClearClipboard()
    {
        _staged = null;
        DraftPlan = null;
        _draftDestination = null;
        _draftFromDrag = false;
        LastError = null;
        Notify();
    }

    private void Notify() => OnChange?.Invoke();

    /// <summary>
    /// Copies navigation state so later pane navigation or close operations cannot
    /// mutate the destination of a queued or running transfer.
    /// </summary>
    private static WorkspacePaneState CloneDestination(WorkspacePaneState pane) =>
        new()
        {
            PaneId = pane.PaneId,
            Side = pane.Side,
            Identity = pane.Identity,
            Kind = pane.Kind,
            SiteId = pane.SiteId,
            SiteName = pane.SiteName,
            SiteUrl = pane.SiteUrl,
            DriveId = pane.DriveId,
            ListId = pane.ListId,
            LibraryName = pane.LibraryName,
            RootItemId = pane.RootItemId,
            Navigation = new WorkspaceNavigationState
            {
                CurrentPath = pane.Navigation.CurrentPath,
                CurrentItemId = pane.Navigation.CurrentItemId,
            },
        };

    /// <summary>
    /// For example, parent "/Docs/" and name "a.txt" give "/Docs/a.txt"; a blank parent yields the
    /// bare name.
    /// </summary>
    private static string CombinePath(string parent, string name) => string.IsNullOrWhiteSpace(parent) ? name : parent.TrimEnd('/') + "/" + name;

    private sealed record StagedTransfer(
        WorkspacePaneSide SourceSide,
        string SourceDriveId,
        WorkspaceTransferOperation Operation,
        IReadOnlyList<WorkspaceTransferSource> Sources);
}
