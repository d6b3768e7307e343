/*
 * Holds the fields of the Settings page component. These are the injected services, the nine
 * navigable sections, and the editable values each section binds to, each starting at the default
 * the page shows before anything is loaded. The values are plain instance fields, so changing one
 * does not persist it. Persisting is left to the handlers that use the injected services. The
 * static preview-category table maps each category name to the file extensions it covers, with
 * "All" carrying an empty list.
 */
using System.Text.Json;
using FenneRia.Common.Models;
using FenneRia.Connect.Common;
using FenneRia.Connect.Core;
using FenneRia.Connect.Mcp;
using FenneRia.Components;
using FenneRia.Integration;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Lifecycle;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.Services.Services.Time;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using FenneRia.State;
using FenneRia.Shell;
using FenneRia.Components.Licensing;

namespace FenneRia.Pages;

/// <summary>
/// Settings page: general, data, updates, groups, advanced, privacy, AI &amp; MCP, sync and license sections.
/// </summary>
public partial class Settings : ComponentBase
{
    /// <summary>
    /// Id is the key the page compares with _active, and Label is the text paired with it.
    /// </summary>
    private record Section(string Id, string Label);

    /// <summary>
    /// There are nine entries, and each Id is distinct, so any one of them can serve as a value of
    /// _active.
    /// </summary>
    private static readonly Section[] _sections =
    {
        new("general", "General"),
        new("data", "Data"),
        new("updates", "Updates"),
        new("groups", "Groups"),
        new("advanced", "Advanced"),
        new("privacy", "Privacy & Diagnostics"),
        new("ai", "AI & MCP"),
        new("sync", "Sync"),
        new("license", "License"),
    };

    /// <summary>
    /// Starts on "general", which is the Id of the first entry in _sections.
    /// </summary>
    private string _active = "general";

    // General
    private string _theme = "dark";
    /// <summary>
    /// Defaults to Background until a stored choice replaces it.
    /// </summary>
    private WindowCloseBehavior _windowCloseBehavior = WindowCloseBehavior.Background;

    // AI & MCP
    private bool _connectMcpEnabled = true;
    /// <summary>
    /// Both MCP switches default to on, so the page reads as enabled before stored settings are
    /// applied.
    /// </summary>
    private bool _connectWriteEnabled = true;
    private string _connectWorkspaceRoot = "";
    /// <summary>
    /// Stays empty until it is filled in, so the page has nothing to show or copy until then.
    /// </summary>
    private string _connectConfigSnippet = "";

    /// <summary>
    /// The dependency-injection container assigns [Inject] properties before the component's
    /// lifecycle methods run. The null! only quiets nullable warnings.
    /// </summary>
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;
    [Inject] private IExternalUrlLauncher UrlLauncher { get; set; } = null!;
    [Inject] private IDisplayTimeService DisplayTime { get; set; } = null!;
    /// <summary>
    /// An empty string means no display time zone has been chosen or loaded yet. _timeZones starts
    /// as an empty list rather than null, so binding to it needs no null check.
    /// </summary>
    private string _displayTz = "";
    private IReadOnlyList<TimeZoneChoice> _timeZones = Array.Empty<TimeZoneChoice>();
    /// <summary>
    /// Defaults to the "12h" format until changed.
    /// </summary>
    private string _displayTimeFormat = "12h";
    [Inject] private IJobService Jobs { get; set; } = null!;
    [Inject] private IAppRestartService Restart { get; set; } = null!;
    [Inject] private LocalFileService LocalFiles { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;

    // Data
    private int _cacheTtl = 60;
    private int _deltaPageSize = 500;
    /// <summary>
    /// Defaults to five concurrent jobs; _deltaPageSize defaults to 500.
    /// </summary>
    private int _jobConcurrency = 5;

    // Window — tenant switching
    private bool _tenantCloseAllTabs = true;
    /// <summary>
    /// Both tenant-switch options default to on.
    /// </summary>
    private bool _tenantWarnBeforeClosingTabs = true;

    // Data → Preview: auto-load the in-app file viewer
    private bool _previewAutoLoad = true;
    /// <summary>
    /// The default holds only "All", the key in _previewCategories whose extension list is empty.
    /// </summary>
    private HashSet<string> _previewSelectedTypes = new() { "All" };
    [Inject] private ToastService Toasts { get; set; } = null!;
    [Inject] private IUpdateService Updates { get; set; } = null!;
    private bool _autoUpdate = true;
    /// <summary>
    /// Starts in the Idle phase, before any update check has produced a snapshot.
    /// </summary>
    private FenneRia.Services.Services.Operations.UpdateSnapshot _updateState =
        new(FenneRia.Services.Services.Operations.UpdatePhase.Idle);
    /// <summary>
    /// Empty until release history is fetched.
    /// </summary>
    private IReadOnlyList<FenneRia.Services.Services.Operations.ReleaseHistoryEntry> _releaseHistory = Array.Empty<FenneRia.Services.Services.Operations.ReleaseHistoryEntry>();
    [Inject] private ISitesService Sites { get; set; } = null!;
    [Inject] private SiteGroupsState GroupsState { get; set; } = null!;
    [Inject] private ISiteGroupService Groups { get; set; } = null!;
    [Inject] private IOptions<PerformanceOptions> PerfOptions { get; set; } = null!;
    [Inject] private IUserService Users { get; set; } = null!;
    [Inject] private IAuthService Auth { get; set; } = null!;
    [Inject] private ISettingsService SettingsRepo { get; set; } = null!;

    // ---------- Groups ----------
    private List<SiteGroup> _groups = new();

    // ---------- Advanced ----------
    private string _dbStatus = "";

    // Named preview categories and their file extensions.
    private static readonly Dictionary<string, string[]> _previewCategories = new()
    {
        ["All"] = Array.Empty<string>(),
        ["Images"] = new[] { "png", "jpg", "jpeg", "gif", "webp", "bmp", "svg", "ico", "tiff", "tif", "avif" },
        ["CSV"] = new[] { "csv" },
        ["Code"] = new[] { "js", "ts", "jsx", "tsx", "py", "rb", "go", "rs", "java", "kt", "swift", "cs", "c", "cpp", "h", "sql" },
        ["Config"] = new[] { "json", "xml", "yml", "yaml", "toml", "ini", "cfg", "conf", "env" },
        ["Text"] = new[] { "txt", "log", "md", "markdown" },
    };
    // ---------- Sync ----------
    private List<SyncRow> _syncs = new();
    /// <summary>
    /// The _newSync fields back the add-sync form and start blank. The direction starts as "down"
    /// and the interval as the string "60".
    /// </summary>
    private string _newSyncSiteId = string.Empty;
    private string _newSyncDriveId = string.Empty;
    private string _newSyncFolderId = string.Empty;
    private string _newSyncLocalPath = string.Empty;
    private string _newSyncDirection = "down";
    private string _newSyncInterval = "60";
    /// <summary>
    /// Both lists start empty, so the library and folder choices offer nothing until they are
    /// filled.
    /// </summary>
    private IReadOnlyList<LibraryRef> _newSyncLibraries = Array.Empty<LibraryRef>();
    private List<SyncFolderOption> _newSyncFolders = new();

    // ---------- License ----------
    private LicenseState _licenseState = new();
    /// <summary>
    /// The license key and recovery email inputs start empty.
    /// </summary>
    private string _licenseKey = string.Empty;
    private string _recoverEmail = string.Empty;

    /// <summary>
    /// One row per configured sync. Status is kept as a string, and Enabled as a flag.
    /// </summary>
    private sealed record SyncRow(string SyncId, string Scope, string LocalPath, bool Enabled, string Status);
    /// <summary>
    /// Path is kept next to the folder Id so an option can be listed by its path and identified by
    /// its Id.
    /// </summary>
    private sealed record SyncFolderOption(string Id, string Path);
}
