using Microsoft.Extensions.Logging;
using FenneRia.Common;
using FenneRia.Common.Models;
using FenneRia.Common.Models.Sync;
using FenneRia.Common.Channels;
using FenneRia.Integration.GraphIntegration;
using FenneRia.Models;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Workspace;

namespace FenneRia.Services.Services.Operations;

public interface ISyncService
{
    /// <summary>
    /// siteId defaults to an empty string when the caller leaves it out.
    /// </summary>
    SyncDefinitionRecord CreateDefinition(string driveId, string scopeFolderId, string scopePath, string localPath, SyncDirection direction, int intervalMinutes, string siteId = "");
    IReadOnlyList<SyncDefinitionRecord> GetDefinitions(bool enabledOnly = false);
    SyncDefinitionRecord? GetDefinition(string syncId);
    void DeleteDefinition(string syncId);
    void SetEnabled(string syncId, bool enabled);
    SyncDefinitionRecord? UpdateDefinition(string syncId, bool? enabled, int? intervalMinutes, SyncDirection? direction);
    bool ResolveConflict(string syncId, string itemId, SyncConflictSide side);
    /// <summary>
    /// Both start methods return a string. ExecuteSyncAsync takes a separate jobId as its first
    /// argument.
    /// </summary>
    string StartSync(string syncId);
    Task<string> StartSyncAsync(string syncId);
    IReadOnlyList<SyncItemRecord> GetItems(string syncId, SyncItemState? state = null);
    IReadOnlyDictionary<SyncItemState, int> CountByState(string syncId);
}

public interface ISyncExecutionService
{
    /// <summary>
    /// ResolveConflict is declared here and on ISyncService with the same signature.
    /// </summary>
    Task<SyncRunSummary> ExecuteSyncAsync(string jobId, string syncId, CancellationToken ct);
    bool ResolveConflict(string syncId, string itemId, SyncConflictSide side);
}

public enum OpenFolderResult
{
    Opened,
    NotFound,
    Failed,
}

public enum WorkspaceConflictStrategy
{
    Ask,
    Skip,
    Replace,
    KeepBoth,
}

public enum WorkspaceTransferOperation
{
    Copy,
    Move,
}

/// <summary>
/// This has the same four levels as ReconciliationRisk, but they are separate types and need
/// explicit conversion.
/// </summary>
public enum WorkspaceTransferRisk
{
    Low,
    Medium,
    High,
    Blocked,
}

/// <summary>
/// Planning and queueing are separate steps, and QueueAsync takes a plan produced by PlanAsync.
/// </summary>
public interface IWorkspaceTransferService
{
    Task<WorkspaceTransferPlan> PlanAsync(WorkspaceTransferRequest request, CancellationToken cancellationToken = default);
    Task<WorkspaceTransferHandle> QueueAsync(WorkspaceTransferPlan plan, CancellationToken cancellationToken = default);
}

public interface IExplorerBehaviorService
{
    /// <summary>
    /// Both properties are marked UiSafe.
    /// </summary>
    [UiSafe]
    ExplorerInteractionMode InteractionMode { get; }
    [UiSafe]
    ExplorerFileOpenMethod FileOpenMethod { get; }
    Task<ExplorerFileOpenResult> OpenFileAsync(string driveId, DriveItemInfo item, CancellationToken cancellationToken = default);
}

public interface ILocalContentSearch
{
    bool HasOsIndex { get; }
    string ProviderName { get; }
    /// <summary>
    /// limit caps the number of hits returned.
    /// </summary>
    Task<IReadOnlyList<LocalContentHit>> SearchAsync(string folder, string query, int limit, CancellationToken cancellationToken);
}
