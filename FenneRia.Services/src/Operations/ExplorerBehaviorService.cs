using System.Diagnostics;
using Microsoft.Extensions.Logging;
using FenneRia.Common;
using FenneRia.Common.Models;
using FenneRia.Common.Models.Sync;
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
    /// <summary>The settings page's name for <see cref="NotFound"/>.</summary>
    Missing = NotFound,
}

public enum WorkspaceConflictStrategy
{
    Ask,
    Skip,
    Replace,
    KeepBoth,
    /// <summary>The reconciliation execution's name for <see cref="Replace"/>.</summary>
    Overwrite = Replace,
    /// <summary>The reconciliation execution's name for <see cref="KeepBoth"/>: a unique name is generated.</summary>
    Rename = KeepBoth,
    /// <summary>The transfer coordinator's name for <see cref="Ask"/>: a clash blocks the plan.</summary>
    Fail = Ask,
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

/// <summary>
/// Whether a file could be opened; <see cref="Error"/> says why not, in words for the user.
/// </summary>
public sealed record ExplorerFileOpenResult(bool Succeeded, string? Error = null);

/// <summary>
/// The explorer's click and open behaviour as the settings page stores it
/// (<c>explorerInteractionMode</c>, <c>explorerFileOpenMethod</c>). A file opens in the browser
/// at its web address, or is fetched into a local folder and handed to the operating system's
/// opener for the application registered for its type.
/// </summary>
public sealed class ExplorerBehaviorService : IExplorerBehaviorService
{
    private readonly ISettingsService _settings;
    private readonly IExternalUrlLauncher _urls;
    private readonly IGraphDriveService _drive;
    private readonly ILogger<ExplorerBehaviorService> _logger;

    public ExplorerBehaviorService(
        ISettingsService settings,
        IExternalUrlLauncher urls,
        IGraphDriveService drive,
        ILogger<ExplorerBehaviorService> logger)
    {
        _settings = settings;
        _urls = urls;
        _drive = drive;
        _logger = logger;
    }

    /// <summary>Defaults to single-click, as the settings page shows it when nothing is stored.</summary>
    public ExplorerInteractionMode InteractionMode =>
        Enum.TryParse<ExplorerInteractionMode>(_settings.GetInstallation("explorerInteractionMode"), out var mode)
            ? mode
            : ExplorerInteractionMode.Guided;

    /// <summary>Defaults to a local application, as the settings page shows it when nothing is stored.</summary>
    public ExplorerFileOpenMethod FileOpenMethod =>
        Enum.TryParse<ExplorerFileOpenMethod>(_settings.GetInstallation("explorerFileOpenMethod"), out var method)
            ? method
            : ExplorerFileOpenMethod.Application;

    /// <summary>
    /// Local opens with an application; every other choice opens the web address, and falls back
    /// to an application when the item has none.
    /// </summary>
    public async Task<ExplorerFileOpenResult> OpenFileAsync(string driveId, DriveItemInfo item, CancellationToken cancellationToken = default)
    {
        if (FileOpenMethod != ExplorerFileOpenMethod.Local && !string.IsNullOrWhiteSpace(item.WebUrl))
        {
            return _urls.Open(item.WebUrl)
                ? new ExplorerFileOpenResult(true)
                : new ExplorerFileOpenResult(false, "The browser could not be opened.");
        }

        if (string.IsNullOrWhiteSpace(driveId))
            return new ExplorerFileOpenResult(false, "The file's library is not known.");

        try
        {
            // One folder per item, so two files of the same name never overwrite each other.
            var folder = Path.Combine(Path.GetTempPath(), AppIdentity.AppName, "open", PathSanitizer.SafeSegment(item.Id));
            Directory.CreateDirectory(folder);
            var name = PathSanitizer.SafeSegment(item.Name);
            var path = Path.Combine(folder, name.Length > 0 ? name : "file");
            await using (var content = await _drive.GetItemContentAsync(driveId, item.Id, cancellationToken))
            await using (var file = File.Create(path))
            {
                await content.CopyToAsync(file, cancellationToken);
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            return new ExplorerFileOpenResult(true);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Opening {Name} with a local application failed: {Error}", item.Name, GraphExceptionSanitizer.Summarize(ex));
            return new ExplorerFileOpenResult(false, $"{item.Name} could not be opened.");
        }
    }
}
