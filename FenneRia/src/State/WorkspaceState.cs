/*
 * Defines persisted workspace state. For each tenant it keeps tabs or a single view with back and
 * forward lists, recently closed tabs, view modes per location and panel settings. A session
 * document maps tenant ids to these states and records display order and the active tenant. The
 * two types carry separate schema versions, currently 2 and 1, and each is initialized from its
 * own constant.
 */
namespace FenneRia.State;

public sealed class ClosedWorkspaceTab
{
    public WorkspaceTabState Tab { get; set; } = new();
    public int OriginalIndex { get; set; }
    /// <summary>
    /// The closing time defaults to the moment the record is created.
    /// </summary>
    public DateTimeOffset ClosedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class FileManagerWorkspaceState
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public WorkspaceLayoutMode LayoutMode { get; set; }
    public FileViewMode DefaultFileViewMode { get; set; }
    public List<WorkspaceTabState> Tabs { get; set; } = [];
    public Guid? ActiveTabId { get; set; }

    public WorkspaceTabState? SingleView { get; set; }
    public List<WorkspaceTabState> SingleViewBack { get; set; } = [];
    public List<WorkspaceTabState> SingleViewForward { get; set; } = [];

    public List<ClosedWorkspaceTab> RecentlyClosed { get; set; } = [];
    /// <summary>
    /// Location keys are compared case-sensitively.
    /// </summary>
    public Dictionary<string, FileViewMode> LocationViewModes { get; set; } = new(StringComparer.Ordinal);
    public WorkspacePanelsState Panels { get; set; } = new();

    /// <summary>
    /// In SingleView layout this is SingleView. Otherwise it is the tab whose id equals
    /// ActiveTabId, or null when ActiveTabId is null or no tab matches.
    /// </summary>
    public WorkspaceTabState? ActiveTab => LayoutMode == WorkspaceLayoutMode.SingleView
        ? SingleView
        : Tabs.FirstOrDefault(tab => tab.TabId == ActiveTabId);
}

public sealed class FileManagerWorkspaceSessionDocument
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string ActiveTenantId { get; set; } = "";
    public WorkspaceLayoutMode LayoutMode { get; set; }
    public WorkspacePanelsState Panels { get; set; } = new();
    public List<string> TenantDisplayOrder { get; set; } = [];
    /// <summary>
    /// Tenant ids match case-insensitively, so "ABC" and "abc" share one entry.
    /// </summary>
    public Dictionary<string, FileManagerWorkspaceState> TenantStates { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
