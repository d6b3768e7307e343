/*
 * Builds the Settings page as a tabbed Blazor component that writes its markup by hand into a
 * RenderTreeBuilder: one branch per tab, chosen by _active, followed by a set of modals that sit
 * outside the tab panel. OnParametersSet picks the tab from the ?tab= query, OnInitialized seeds
 * fields from synchronous settings reads, OnAfterRender starts the group and sync-source load
 * once, and LoadAsync fills the remaining values from the injected services. Each input's change
 * handler first stores the new value in a private field, then calls a Save or action method that
 * persists it through SettingsService, TenantStore, Workspace or another service.
 * Database-location, sync, license and tenant-guardrail actions are driven by busy flags, status
 * strings and modal-open flags, which BuildRenderTree reads on the next render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.Components.Licensing;
using FenneRia.Infrastructure;
using Button = FenneRia.Components.Common.Button;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Shell;
using FenneRia.Services.Services.Export;
using FenneRia.Services.Services.Graph;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Theme;
using FenneRia.Services.Services.Time;
using FenneRia.State;

namespace FenneRia.Pages;

public partial class Settings : ComponentBase
{
    /// <summary>
    /// Blazor's property injection sets this before any lifecycle method runs; the default!
    /// initializer only silences the nullable warning for the gap between construction and
    /// injection. SettingsService is the key/value store that OnInitialized and LoadAsync read
    /// machine-level preferences from, and that SaveCacheTtl, SaveDeltaPageSize, SaveDisplayTz and
    /// the job-concurrency input write back to.
    /// </summary>
    [Inject] protected IAppSettingsService SettingsService { get; set; } = default!;
    /// <summary>
    /// Holds two tiers of values: grid settings (theme, explorer and workspace guardrail keys) and
    /// account settings (cache TTL, delta page size and the tenant database directory).
    /// ActiveTenantId also filters the synced-folder list in RefreshSyncsAsync, so the Sync tab
    /// lists only rows belonging to the tenant that is active when the list is rebuilt.
    /// </summary>
    [Inject] protected ITenantStore TenantStore { get; set; } = default!;
    [Inject] protected IExportService ExportService { get; set; } = default!;
    /// <summary>
    /// Supplies the auto-update flag and the UpdateState shown on the Updates tab. It also performs
    /// the relaunch in ConfirmRestartNow, returning a bool that the page turns into an error line
    /// when it is false.
    /// </summary>
    [Inject] protected IAppUpdateService UpdateService { get; set; } = default!;
    [Inject] protected IThemeService ThemeService { get; set; } = default!;
    [Inject] protected NavigationManager Nav { get; set; } = default!;
    [Inject] protected ITenantDatabaseLocationService TenantDbLocationService { get; set; } = default!;
    /// <summary>
    /// Only CanBackground is read here. When it is false, the window-close select is disabled and
    /// the explanatory note under it is rendered and linked through aria-describedby.
    /// </summary>
    [Inject] protected FenneRia.Shell.IShellWindow Shell { get; set; } = default!;
    [Inject] protected FenneRia.Services.Services.Startup.StartupPreferences StartupPreferences { get; set; } = default!;
    /// <summary>
    /// Value is read at several points and moments: LoadAsync copies it into _licenseState,
    /// CanOfferBothWays reads Status and AllowsStagedWrites live, and the License tab reads
    /// KeyRecoveryEnabled while rendering. Those live reads can therefore see a newer state than
    /// the cached _licenseState, which changes only when LoadAsync runs again.
    /// </summary>
    [Inject] protected FenneRia.Licensing.Common.ILicenseService LicenseGate { get; set; } = default!;
    [Inject] protected AppState AppState { get; set; } = default!;
    /// <summary>
    /// Queried asynchronously in RefreshSyncCapabilitiesAsync. Its verdicts become _canAddSync and
    /// _canSyncBothWays, which decide whether the Sync tab offers Add sync or the Pro upsell, and
    /// whether the Add-sync dialog lists the Both ways direction.
    /// </summary>
    [Inject] protected FenneRia.Services.Services.Licensing.IProFeatureGuard ProFeatureGuard { get; set; } = default!;
    [Inject] protected FenneRia.Services.Services.Licensing.PricingDisplay PricingDisplay { get; set; } = default!;

    /// <summary>True while the current license allows adding a sync.</summary>
    private bool _canAddSync;

    /// <summary>
    /// Pairs an id with the visible label. The same id appears in _active, in the ?tab= query value
    /// and in the nav button's data-section attribute, so the three must use identical strings for
    /// a link to land on the right pane.
    /// </summary>
    private sealed record Section(string Id, string Label);
    /// <summary>
    /// The array order is the order of the nav buttons. OnParametersSet accepts a requested tab
    /// only if its id is listed here, so the groups and sync branches in BuildRenderTree, whose ids
    /// are absent, are reached only when _active is set some other way. The final fallback branch
    /// looks its heading up in this array.
    /// </summary>
    private static readonly Section[] _sections =
    [
        new("general", "General"),
        new("data", "Data"),
        new("updates", "Updates"),
        new("license", "License"),
        new("ai", "AI & MCP"),
        new("privacy", "Privacy"),
        new("advanced", "Advanced"),
    ];

    /// <summary>
    /// Id of the tab whose pane BuildRenderTree draws. It starts on general and changes when a
    /// query names a listed section or when a nav button calls SelectTab with that button's id.
    /// </summary>
    private string _active = "general";

    /// <summary>
    /// Runs before the first render and again each time the router sets parameters, so a new query
    /// on the same page re-selects the tab without a reload. Everything after the '?' in the
    /// current URI is parsed as a query string; a URI with no '?' leaves tab null and nothing
    /// changes.
    /// </summary>
    protected override void OnParametersSet()
    {
        // URL query params drive the active tab. ?tab=license is what the upgrade
        // nudges link to, so following one lands on the license page rather than
        // wherever "active" happens to be.
        var tab = (Nav.Uri.Contains('?', StringComparison.Ordinal)
            ? Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(Nav.Uri[(Nav.Uri.IndexOf('?') + 1)..])
            : null);
        // TryGetValue yields a StringValues, whose ToString joins repeated values with commas, so
        // ?tab=ai&tab=data gives "ai,data", which matches no section id and leaves _active
        // unchanged. A missing query or a missing tab key gives null, which the next check also
        // rejects.
        var requested = tab?.TryGetValue("tab", out var v) == true ? v.ToString() : null;
        // Unknown ids are ignored rather than opening an empty pane: ?tab=billing keeps whatever
        // tab was active. Only the id comparison decides; the label is not consulted.
        if (!string.IsNullOrEmpty(requested) && _sections.Any(s => s.Id == requested))
        {
            // Example: a URI ending ?tab=ai&section=write-access sets requested to "ai" and
            // _active to "ai". Once _initialLoadComplete is true, the else branch below scrolls to
            // the element whose id is settings-write-access. A license request takes the first
            // branch, so its section parameter is ignored. Both JS calls are discarded tasks, so
            // this synchronous method never waits on them.
            _active = requested;

            // The license nudge points at ?tab=license. Bring the key field into view,
            // because on a short window the tab otherwise opens late down a long page.
            if (requested == "license")
                _ = JS.InvokeVoidAsync("domScroll.scrollIntoView", "license-key");

            // A sub-section, eg ?tab=ai&section=write-access. Wait a frame for the
            // tab's own render so the target exists before we scroll to it.
            else if (tab!.TryGetValue("section", out var section)
                && !string.IsNullOrEmpty(section)
                && _initialLoadComplete)
                _ = ScrollToSectionAsync("settings-" + section);
        }
    }
    /// <summary>
    /// True until LoadAsync finishes all of its reads, where it is set false as the last step.
    /// </summary>
    private bool _loading = true;
    
    // Run the initial-load query only once.
    private bool _initialLoadComplete;
    /// <summary>
    /// Compared against system, light and dark to mark one theme button active. LoadAsync fills it
    /// from the theme grid setting and uses system when the setting is missing.
    /// </summary>
    private string _theme = "system";
    private bool _autoUpdate;
    private int _cacheTtl;
    private int _deltaPageSize;
    /// <summary>
    /// SaveDisplayTz stores null for this empty string, so choosing the Local option removes the
    /// stored zone instead of saving an empty id.
    /// </summary>
    private string _displayTz = "";   // "" = local; otherwise an IANA zone id
    private string _displayTimeFormat = "12h";
    /// <summary>
    /// The group named by the Delete confirm modal. Its Name is concatenated into the modal body,
    /// so while it is null the body shows an empty pair of quotes.
    /// </summary>
    private FenneRia.Common.Models.SiteGroup? _deleteTarget;
    private bool _groupsLoading;
    private bool _initialGroupLoadStarted;
    private bool _newGroupPromptOpen;
    private bool _renamePromptOpen;
    private bool _deleteConfirmOpen;
    private FenneRia.Common.Models.SiteGroup? _renameTarget;

    /// <summary>
    /// Snapshot of TimeZones.Common that feeds the time-zone select. SaveDisplayTz rebuilds it
    /// right after DisplayTime.Reload, so the list is re-read whenever the display zone changes.
    /// </summary>
    private List<FenneRia.Services.Services.Time.TimeZoneChoice> _timeZones = TimeZones.Common.ToList();
    /// <summary>
    /// Database-location display state for the Data tab: the current path (null shows a loading
    /// text), whether it is custom (drives the [custom] or [default] badge and enables Reset Data
    /// Path), the path scheduled for the next launch, and the message from the last failed move.
    /// </summary>
    private string? _dbCurrentPath;
    private bool _dbIsCustom;
    private string? _dbPendingPath;
    private string? _dbMigrationError;
    private bool _restartConfirmOpen;
    /// <summary>
    /// Set by each database action for its whole duration. It disables both location buttons and
    /// switches the browse button's label to Scheduling…, which stops a second pick or reset from
    /// starting while one is in flight.
    /// </summary>
    private bool _dbBusy;
    /// <summary>
    /// One status line under the database controls; _dbStatusIsError chooses the danger colour
    /// instead of the secondary text colour. Each database action clears it at the start, so an old
    /// message does not linger beside a new attempt.
    /// </summary>
    private string? _dbStatus;
    private bool _dbStatusIsError;
    /// <summary>
    /// Read by the Check Now button and by the group controls: new-group, move, rename and delete
    /// buttons, member chips, add-site selects and the group modals' Busy parameter are all
    /// disabled while it is set.
    /// </summary>
    private bool _busy;
    private string? _releaseNotes;
    private string? _status;
    /// <summary>
    /// Starts as a default-constructed state, so the summary computed in OnInitialized reflects
    /// that default; LoadAsync later replaces it with LicenseGate.Value and recomputes the summary.
    /// </summary>
    private LicenseState _licenseState = new();
    /// <summary>
    /// Holds only what the user types into the License key field. LoadAsync resets it to null, and
    /// the Activate button stays disabled while it is blank or whitespace.
    /// </summary>
    private string? _licenseKey;
    private bool _licenseBusy;
    private bool _purchaseLoading;
    private bool _licenseRestartNeeded;
    /// <summary>
    /// Shown only until OnInitialized overwrites it, which happens before the first render;
    /// LoadAsync overwrites it again from the loaded license state.
    /// </summary>
    private string _licenseSummary = "Checking…";
    /// <summary>
    /// Mirrors ConfigureSettings.McpEnabled for the AI tab toggle. Toggling persists at once and
    /// raises _connectRestartNeeded, which shows the restart note; _connectStatus is set to stopped
    /// on both init and load and is printed after the enabled label.
    /// </summary>
    private bool _connectMcpEnabled;
    private bool _connectRestartNeeded;
    private string _connectStatus = "";
    private string _connectWorkspaceRoot = "";
    private string _connectConfigSnippet = "";
    /// <summary>
    /// State of the Lost your key? form: the email updates on each keystroke, the busy flag
    /// disables the input and button and changes the label to Sending…, and _recoverSent or a
    /// non-null _recoverError chooses which message follows the button.
    /// </summary>
    private bool _lostKeyOpen;
    private string? _recoverEmail;
    private bool _recoverBusy;
    private bool _recoverSent;
    private string? _recoverError;

    // "Close all tabs on tenant change" is on by default. Turning it OFF must not
    // take effect until the user has agreed to three explicit acknowledgements.
    private bool _tenantCloseAllTabs;
    /// <summary>
    /// Checked state of the Warn before closing tabs checkbox, read from Workspace in
    /// OnInitialized.
    /// </summary>
    private bool _tenantWarnBeforeClosingTabs;
    /// <summary>
    /// Opens the disable-protection modal. The three ack flags below are that modal's checkboxes;
    /// they are reset to false each time the modal is opened and again when it is cancelled, so
    /// ticks never carry over from an earlier attempt.
    /// </summary>
    private bool _disableCloseAllConfirmOpen;
    private bool _ackMultipleTenantsVisible;
    private bool _ackInactiveTabsMuted;
    private bool _ackVerifyActiveTenant;
    /// <summary>
    /// Gates both the modal's confirm button, through ConfirmDisabled, and
    /// ConfirmDisableCloseAllTabs itself. The protection therefore stays on while any of the three
    /// boxes is unticked, however the confirm is triggered.
    /// </summary>
    private bool AllTenantGuardrailAcknowledgementsAccepted =>
        _ackMultipleTenantsVisible && _ackInactiveTabsMuted && _ackVerifyActiveTenant;

    // Explorer behaviour
    private FenneRia.Models.ExplorerInteractionMode _explorerInteractionMode =
        FenneRia.Models.ExplorerInteractionMode.DoubleClickActivates;
    /// <summary>
    /// Starts as Web. OnInitialized maps Workspace.ExplorerFileOpen onto it, and any stored value
    /// other than the exact string Local becomes Web.
    /// </summary>
    private FenneRia.Models.ExplorerFileOpenMethod _explorerFileOpenMethod =
        FenneRia.Models.ExplorerFileOpenMethod.Web;

    /// <summary>
    /// Auto-preview switch plus its size limit in megabytes. The limit's input offers 0 to 500, and
    /// the caption beside it treats 0 as no limit.
    /// </summary>
    private bool _previewAutoLoad;
    private int _previewMaxSizeMb;
    /// <summary>
    /// Holds category names such as Images or Code, not file extensions; these names are what
    /// TogglePreviewCategory adds and removes and what the tags compare against.
    /// </summary>
    private HashSet<string> _previewSelectedTypes = new();
    /// <summary>
    /// Only the keys are read in this file: they become the clickable tags on the General tab and
    /// the strings stored in _previewSelectedTypes. The extension arrays are not consulted by any
    /// code shown here.
    /// </summary>
    private static readonly Dictionary<string, string[]> _previewCategories = new()
    {
        ["Images"] = new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".svg", ".bmp", ".ico", ".tif", ".tiff" },
        ["Text"] = new[] { ".txt", ".md", ".json", ".csv", ".xml", ".html", ".htm", ".css", ".js", ".ts", ".yaml", ".yml", ".log" },
        ["Code"] = new[] { ".cs", ".vb", ".py", ".go", ".rs", ".java", ".php", ".rb", ".sh", ".ps1", ".bat", ".sql" },
        ["Documents"] = new[] { ".docx", ".xlsx", ".pptx", ".doc", ".xls", ".ppt" },
        ["Media"] = new[] { ".mp4", ".avi", ".mov", ".mkv", ".mp3", ".wav", ".flac" },
        ["Archives"] = new[] { ".zip", ".7z", ".rar", ".tar", ".gz" }
    };

    // Workspace guardrails
    private bool _explorerEnabled = true;

    // Drag-to-reorder state.
    private long? _dragOverId;

    /// <summary>
    /// A copy of AppState.SiteGroups built by ForceRefreshGroupsAsync and sorted by SortOrder, then
    /// Name. It is empty both before the load and after a failed one, and in both cases the groups
    /// pane shows the No groups yet box.
    /// </summary>
    private List<FenneRia.Common.Models.SiteGroup> _groups = new();

    /// <summary>
    /// Choices for the Add-sync dialog's Folder select. While it is empty, The whole library is the
    /// only option, which the dialog's own text describes as the state before the library has been
    /// indexed.
    /// </summary>
    private List<SyncFolderOption> _newSyncFolders = new();

    // The sync the "Remove" button asked about, held until the user confirms.
    private SyncRow? _removeSyncTarget;
    /// <summary>
    /// Shows the remove-sync confirm modal, whose body reads Scope and LocalPath from
    /// _removeSyncTarget.
    /// </summary>
    private bool _removeSyncConfirmOpen;

    // Add-sync dialog. Sites, libraries and folders are all already discovered and
    // cached, so these are ordinary dropdowns rather than being built from a typed
    // id. A type-ahead against potentially thousands of options was considered and
    // rejected: every site, library and folder in the index may be in the thousands,
    // and no native select filters by typing.
    private bool _addSyncOpen;
    /// <summary>
    /// Filled from AppState.GetLibrariesForTenantAsync in ForceRefreshGroupsAsync; each entry
    /// becomes a Library option whose value is its DriveId and whose text is its LibraryName.
    /// </summary>
    private List<LibraryRef> _newSyncLibraries = new();
    private long _newSyncLocalBytes;
    /// <summary>
    /// Interval select value in minutes, held as a string: 0 for Only when asked, then 15, 60, 360
    /// and 1440 for 15 minutes, an hour, 6 hours and a day.
    /// </summary>
    private string _newSyncInterval = "0";
    /// <summary>
    /// Either down or both. RefreshSyncCapabilitiesAsync moves it back to down when the both-ways
    /// capability goes from allowed to not allowed.
    /// </summary>
    private string _newSyncDirection = "down";
    /// <summary>
    /// The drive id and the local path must both be non-blank before Start syncing or the dialog's
    /// Enter key can run CreateSyncAsync. The folder id may stay empty, which the Folder select
    /// labels The whole library.
    /// </summary>
    private string _newSyncDriveId = "";
    private string _newSyncFolderId = "";
    private string _newSyncLocalPath = "";
    private string _newSyncSiteId = "";

    /// <summary>True while the license allows sending changes back up to SharePoint.</summary>
    private bool _canSyncBothWays;
    /// <summary>
    /// While true, the Release history area shows Loading… instead of either the list or the
    /// not-available line.
    /// </summary>
    private bool _releaseHistoryLoading;
    /// <summary>
    /// Disables the Add sync button, each card's Sync now, Pause or Resume and Remove buttons, both
    /// confirm paths of the Add-sync dialog, and the remove modal's Busy parameter.
    /// </summary>
    private bool _syncBusy;

    private bool _syncsLoading;

    // Synced folders
    private List<SyncRow> _syncs = new();
    /// <summary>
    /// Replaced by LoadAsync with UpdateService's state; a null CurrentVersion renders as -- and a
    /// blank LatestVersion hides the Latest line.
    /// </summary>
    private UpdateState _updateState = new();

    /// <summary>The release history pane on the Updates tab.</summary>
    private List<ReleaseHistoryEntry> _releaseHistory = new();
    /// <summary>
    /// Shorthands that forward to the shared Services aggregate, so the rest of the class can name
    /// these services directly.
    /// </summary>
    private ReleaseHistoryService ReleaseHistory => Services.ReleaseHistory;
    private FenneRia.Services.Services.Connect.ConnectSettingsService ConnectSettings => Services.ConnectSettings;
    private FenneRia.Services.Services.Connect.ConnectWorkspaceInfo ConnectWorkspaceInfo => Services.ConnectWorkspaceInfo;

    /// <summary>
    /// Rebuilds _syncs from the sync store and the recent-jobs list, then re-renders. Any exception
    /// from either fetch or the projection is swallowed, which leaves the previous list on screen
    /// while the finally block still clears the loading flag.
    /// </summary>
    private async Task RefreshSyncsAsync()
    {
        _syncsLoading = true;
        try
        {
            // Both lists are fetched before the projection, so each row looks up its start time
            // and its status in the same snapshot of recent jobs.
            var syncs = await Services.SyncService.GetAllAsync();
            var closed = await Services.Jobs.GetRecentAsync();

            // Folders this tenant no longer holds are history, not something to
            // offer Resume for. They stay scoped to their tenant (a user who opens
            // the folder again against that same tenant can still Resume), but they
            // drop off this list when it is turned off and back on.
            var live = syncs.Where(s => s.TenantId == TenantStore.ActiveTenantId).ToList();

            // Each stored sync becomes a display row. Scope example: DriveId D1 with a blank
            // FolderId reads "D1 (the whole library)", and with FolderId F7 it reads "D1 — F7".
            // StartedAt comes from the recent job whose Id equals the sync's JobId and stays null
            // when that job is not among the recent ones. Rows are ordered by start time, newest
            // first; a null start maps to DateTimeOffset.MinValue, so rows without one sink to the
            // end.
            _syncs = live.Select(s => new SyncRow
            {
                SyncId = s.SyncId,
                Direction = s.Direction,
                Enabled = s.Enabled,
                Interval = s.Interval,
                LocalPath = s.LocalPath,
                Scope = s.DriveId + (string.IsNullOrWhiteSpace(s.FolderId) ? " (the whole library)" : " — " + s.FolderId),
                StartedAt = closed.FirstOrDefault(j => j.Id == s.JobId)?.StartedUtc,
                Status = DescribeSync(s, closed),
                TenantId = s.TenantId,
            })
            .OrderByDescending(s => s.StartedAt ?? DateTimeOffset.MinValue)
            .ToList();
        }
        catch { }
        finally
        {
            // Cleared in finally so the flag resets even after a swallowed failure.
            _syncsLoading = false;
            // InvokeAsync routes StateHasChanged through the component's dispatcher, so the
            // re-render is queued correctly even if the awaited calls resumed on another thread.
            await InvokeAsync(StateHasChanged);
        }
    }
    /// <summary>
    /// Seeds fields synchronously, so the first render has values before LoadAsync's awaited reads
    /// arrive. Several of these fields are read again in LoadAsync, some from a different store.
    /// </summary>
    protected override void OnInitialized()
    {
        // The second argument is the default passed to GetInt: 0 minutes of cache TTL and 500
        // items per delta page, the same fallbacks LoadAsync uses when it cannot parse the stored
        // text.
        _cacheTtl = SettingsService.GetInt("cache.ttlMinutes", 0);
        _deltaPageSize = SettingsService.GetInt("scan.deltaPageSize", 500);
        // Any stored format other than 24h, including null, is treated as 12h, so exactly one of
        // the two time-format buttons starts active.
        _displayTimeFormat = DisplayTime.TimeFormat == "24h" ? "24h" : "12h";
        // A null time zone id becomes the empty string, which selects the Local option in the
        // time-zone select.
        _displayTz = DisplayTime.TimeZoneId ?? "";
        LoadPerfOptions();
        _tenantCloseAllTabs = Workspace.TenantCloseAllTabs;
        _tenantWarnBeforeClosingTabs = Workspace.TenantWarnBeforeClosingTabs;

        // Only the exact string SingleClickActivates selects single-click. Anything else,
        // including null or a differently cased value, falls back to double-click, because a
        // switch on strings compares case-sensitively.
        _explorerInteractionMode = Workspace.ExplorerInteraction switch
        {
            "SingleClickActivates" => FenneRia.Models.ExplorerInteractionMode.SingleClickActivates,
            _ => FenneRia.Models.ExplorerInteractionMode.DoubleClickActivates
        };
        _explorerFileOpenMethod = Workspace.ExplorerFileOpen switch
        {
            "Local" => FenneRia.Models.ExplorerFileOpenMethod.Local,
            _ => FenneRia.Models.ExplorerFileOpenMethod.Web
        };

        // Preview settings come straight from Workspace here; the save methods write Workspace
        // first and then the grid store.
        _previewAutoLoad = Workspace.PreviewAutoLoad;
        _previewMaxSizeMb = Workspace.PreviewMaxSizeMb;
        // TogglePreviewCategory later edits this field in place and hands Workspace a freshly
        // built copy.
        _previewSelectedTypes = Workspace.PreviewSelectedTypes;
        _connectMcpEnabled = ConnectSettings.McpEnabled;
        _connectStatus = "stopped";
        // Example: Licensed on the Pro tier with an expiry renders "Pro plan — renews or ends "
        // followed by the short date of DisplayTime.ToDisplay(exp). Licensed with no expiry
        // renders "Pro plan — no expiry" or "Free plan — no expiry". InGrace with 3 days left
        // renders "Past expiry — 3 day(s) of grace left". Every other status reads Free plan, and
        // any tier other than Pro is labelled Free.
        _licenseSummary = _licenseState.Status switch
            {
                FenneRia.Licensing.Common.LicenseStatus.Licensed
                    => $"{(_licenseState.Tier == FenneRia.Licensing.Common.LicenseTier.Pro ? "Pro" : "Free")} plan — "
                       + (_licenseState.Expires is { } exp
                           ? $"renews or ends {DisplayTime.ToDisplay(exp):d}"
                           : "no expiry"),
                FenneRia.Licensing.Common.LicenseStatus.InGrace
                    => $"Past expiry — {_licenseState.GraceDaysRemaining} day(s) of grace left",
                _ => "Free plan",
            };
    }
    protected override void OnAfterRender(bool firstRender)
    {
        // Load the site/group list as soon as the panel first renders, instead of
        // only when the Site Groups tab is opened. Otherwise the "+ Add sync" dialog
        // is empty until the panel restarts, because the load also seeds it.
        if (firstRender) _ = ForceRefreshGroupsAsync();
        // AnimateAsync is started after every render, not only the first. Its task is discarded
        // rather than awaited, so rendering never waits on it.
        _ = AnimateAsync();
    }

    /// <summary>True while the editor may offer "both ways". Needs both of them:
    /// a Free license, and the AI & MCP toggle that controls whether anything may
    /// change SharePoint at all. (Requiring both is a deliberate guardrail: a
    /// two-way sync is content moving SharePoint <-> disk silently.)</summary>
    private bool CanOfferBothWays =>
        LicenseGate.Value.Status is FenneRia.Licensing.Common.LicenseStatus.Licensed
            or FenneRia.Licensing.Common.LicenseStatus.InGrace
            or FenneRia.Licensing.Common.LicenseStatus.FreeTier
        && LicenseGate.Value.AllowsStagedWrites
        && _connectWriteEnabled;

    /// <summary>Refreshed each time the editor opens, since it depends on the license.</summary>
    private async Task RefreshSyncCapabilitiesAsync()
    {
        // Two guard checks run in sequence: SyncBothWays decides whether the Both ways direction
        // is offered, and SyncExtraFolder decides whether the Sync tab shows Add sync or the Pro
        // upsell.
        var verdict = await ProFeatureGuard.CheckAsync(FenneRia.Services.Services.Licensing.ProFeature.SyncBothWays);
        _canAddSync = (await ProFeatureGuard.CheckAsync(FenneRia.Services.Services.Licensing.ProFeature.SyncExtraFolder)).Allowed;
        // The previous value is kept so the direction fallback below fires only on a change from
        // allowed to not allowed.
        var was = _canSyncBothWays;
        // Both ways needs the guard's verdict and CanOfferBothWays: a license status of Licensed,
        // InGrace or FreeTier, AllowsStagedWrites, and the content-changing toggle on the AI tab.
        // Example: the guard allows it but that toggle is off, so this is false and the direction
        // select offers Down only with the Pro hint beneath it.
        _canSyncBothWays = verdict.Allowed && CanOfferBothWays;

        // A grid opened out of sheer muscle memory would otherwise keep offering
        // "Down only" against a tenant that has since been upgraded, which is the
        // same click the upgrade should have unlocked.
        if (!_canSyncBothWays && was && _newSyncDirection == "both")
            _newSyncDirection = "down";
    }
    /// <summary>
    /// Reads the persisted values for every tab in one pass, awaiting each call in turn, and clears
    /// _loading as the final step. Nothing here catches exceptions, so an exception from any
    /// awaited read propagates to the caller and the later reads do not run.
    /// </summary>
    private async Task LoadAsync()
    {
        // Force-refresh groups on every Settings open so the page reflects the
        // truth of the cache rather than what the in-memory Sites list thinks
        // is true. Other users (or the previous connection) can change
        // membership or add/remove groups, and the local AppState cache would
        // otherwise stick around until a panel restart.
        await ForceRefreshGroupsAsync();
        // A missing theme setting shows as system.
        _theme = await TenantStore.GetGridSettingAsync("theme") ?? "system"; 
        _autoUpdate = await UpdateService.GetAutoUpdateEnabledAsync();
        _updateState = await UpdateService.GetStateAsync();
        // Snapshots the gate's current state. The License tab's choice between the key form and
        // the Check again and Deactivate buttons reads this copy, as does the summary below.
        _licenseState = LicenseGate.Value;
        _licenseKey = null;          // never echo the stored key back into an editable field
        _licenseRestartNeeded = false;
        _connectMcpEnabled = ConnectSettings.McpEnabled;
        _connectRestartNeeded = false;
        _connectStatus = "stopped";
        // The root is read once here. The AI tab's read-only field, the generated snippet and the
        // Add-sync dialog's hint all show this same value.
        _connectWorkspaceRoot = ConnectWorkspaceInfo.Root;
        // Example: a root of C:\Work becomes C:\\Work inside the JSON string, because each
        // backslash is doubled. In the interpolated half of BuildConnectConfigSnippet the doubled
        // closing braces produce single literal braces, which close the inner and outer objects.
        _connectConfigSnippet = BuildConnectConfigSnippet(_connectWorkspaceRoot);
        // Same mapping as in OnInitialized, now applied to the loaded state; here the expiry is
        // formatted with :d directly rather than through DisplayTime.ToDisplay.
        _licenseSummary = _licenseState.Status switch
            {
                FenneRia.Licensing.Common.LicenseStatus.Licensed
                    => $"{(_licenseState.Tier == FenneRia.Licensing.Common.LicenseTier.Pro ? "Pro" : "Free")} plan — "
                       + (_licenseState.Expires is { } exp
                           ? $"renews or ends {exp:d}"
                           : "no expiry"),
                FenneRia.Licensing.Common.LicenseStatus.InGrace
                    => $"Past expiry — {_licenseState.GraceDaysRemaining} day(s) of grace left",
                _ => "Free plan",
            };

        // Workspace guardrails
        _explorerSelectedTenantId = await TenantStore.GetGridSettingAsync("explorer.filter.tenantId") ?? "";
        // Any stored value other than the exact string off, including a missing one, counts as
        // enabled.
        _explorerEnabled = await TenantStore.GetGridSettingAsync("explorer.enabled") != "off";

        // Refresh the synced-folders pane alongside analysis jobs, so the two stay
        // in step however the sub-section is opened.
        await RefreshSyncsAsync();

        // Cache TTL, delta page size and the two Graph timeouts are machine-wide,
        // so they read the cross-tenant store.
        _cacheTtl = int.TryParse(await TenantStore.GetAccountSettingAsync("cache.ttlMinutes"), out var ttl) ? ttl : 0;
        // A missing or non-numeric value falls back: "abc" fails to parse, so the TTL becomes 0
        // and the page size 500. No clamping happens on read, so a stored 9000 is shown as 9000.
        _deltaPageSize = int.TryParse(await TenantStore.GetAccountSettingAsync("scan.deltaPageSize"), out var dps) ? dps : 500;
        _displayTz = await SettingsService.GetAsync("display.timezone", "") ?? "";
        _displayTimeFormat = await SettingsService.GetAsync("display.timeFormat", "12h") == "24h" ? "24h" : "12h";
        // The Advanced tab inputs start from PerfOptions.Value, which is also the source of the
        // number each row prints after default.
        _perfGraphPageSize        = PerfOptions.Value.GraphPageSize;
        _perfWorkerCount          = PerfOptions.Value.WorkerCount;
        _perfTransferConcurrency  = PerfOptions.Value.TransferConcurrency;
        _perfBulkTimeout          = PerfOptions.Value.BulkTimeoutSeconds;
        _perfBrowseTimeout        = PerfOptions.Value.BrowseTimeoutSeconds;
        _perfDeltaBatch           = PerfOptions.Value.DeltaBatchSize;
        _perfMaxRetries           = PerfOptions.Value.MaxTransientRetries;
        _perfHealthProbe          = PerfOptions.Value.HealthProbeTimeoutSeconds;
        // Cast to int so the value fits the integer field and the integer Current slot of the
        // Advanced rows.
        _perfStaleness            = (int)PerfOptions.Value.StalenessThresholdSeconds;
        // The pattern match covers both a null result and an unparsable string; either leaves job
        // concurrency at 5.
        _jobConcurrency           = (await SettingsService.GetAsync("jobs.concurrency", "5") is string jc && int.TryParse(jc, out var j)) ? j : 5;
        _loading = false;
    }

    private async Task SavePreviewAutoLoad()
    {
        // Workspace is updated before the awaited write, so the in-memory setting changes even if
        // the store call then fails. The bool is stored through ToString, as True or False.
        Workspace.PreviewAutoLoad = _previewAutoLoad;
        await TenantStore.SetGridSettingAsync("explorer.preview.autoLoad", _previewAutoLoad.ToString());
    }

    private async Task SavePreviewMaxSize()
    {
        // The live Workspace value changes first, then the grid store receives the number as text.
        Workspace.PreviewMaxSizeMb = _previewMaxSizeMb;
        await TenantStore.SetGridSettingAsync("explorer.preview.maxSizeMb", _previewMaxSizeMb.ToString());
    }

    /// <summary>
    /// Flips one category's membership, then publishes a freshly built HashSet to Workspace, so
    /// Workspace receives a new instance rather than this field's set. Example: with Images and
    /// Text selected, clicking Images leaves Text alone in both sets.
    /// </summary>
    private void TogglePreviewCategory(string category)
    {
        if (_previewSelectedTypes.Contains(category))
            _previewSelectedTypes.Remove(category);
        else
            _previewSelectedTypes.Add(category);
        Workspace.PreviewSelectedTypes = new(_previewSelectedTypes);
    }

    /// <summary>
    /// Translates the enum back into the exact string OnInitialized parses, so the two mappings
    /// stay symmetric: SingleClickActivates round-trips, and every other member is stored as
    /// DoubleClickActivates.
    /// </summary>
    private async Task SaveExplorerInteractionMode()
    {
        var val = _explorerInteractionMode switch
        {
            FenneRia.Models.ExplorerInteractionMode.SingleClickActivates => "SingleClickActivates",
            _ => "DoubleClickActivates"
        };
        Workspace.ExplorerInteraction = val;

        await TenantStore.SetGridSettingAsync("explorer.interactionMode", val);
    }

    private async Task SaveExplorerFileOpenMethod()
    {
        // Mirrors the interaction-mode save: Local round-trips and every other member is stored as
        // Web, matching OnInitialized's fallback.
        var val = _explorerFileOpenMethod switch
        {
            FenneRia.Models.ExplorerFileOpenMethod.Local => "Local",
            _ => "Web"
        };
        Workspace.ExplorerFileOpen = val;

        await TenantStore.SetGridSettingAsync("explorer.fileOpenMethod", val);
    }

    /// <summary>
    /// Persists the zone, reloads DisplayTime so later conversions use it, then rebuilds
    /// _timeZones. Example: choosing the Local option sends null and clears the setting; choosing a
    /// zone sends its IANA id.
    /// </summary>
    private async Task SaveDisplayTz()
    {
        await SettingsService.SetAsync("display.timezone", string.IsNullOrEmpty(_displayTz) ? null : _displayTz);
        DisplayTime.Reload();
        _timeZones = TimeZones.Common.ToList();
    }

    /// <summary>
    /// Writes the field, the live Workspace flag and the stored grid setting, in that order. It is
    /// called with true directly from the toggle and with false from ConfirmDisableCloseAllTabs
    /// once all three acknowledgements are ticked.
    /// </summary>
    private async Task SaveTenantCloseAllTabs(bool value)
    {
        _tenantCloseAllTabs = value;
        Workspace.TenantCloseAllTabs = value;
        await TenantStore.SetGridSettingAsync("workspace.tenant.closeAllTabs", value.ToString());
    }

    /// <summary>
    /// Updates Workspace and the grid store; HandleWarnBeforeClosingTabsChanged calls it only while
    /// close-all protection is on.
    /// </summary>
    private async Task SaveTenantWarnBeforeClosingTabs(bool value)
    {
        Workspace.TenantWarnBeforeClosingTabs = value;
        await TenantStore.SetGridSettingAsync("workspace.tenant.warnBeforeClosingTabs", value.ToString());
    }

    /// <summary>Turning close-all-tabs OFF is never immediate: it opens the warning
    /// modal, which requires three acknowledgements before it can be confirmed.</summary>
    private async Task HandleCloseAllTabsChanged(ChangeEventArgs e)
    {
        // A non-bool value, such as null from an unexpected event, is treated as unchecked, so it
        // opens the confirmation modal rather than turning protection on.
        var newValue = e.Value is bool b && b;

        // Unchecking saves nothing: _tenantCloseAllTabs stays true, the three acknowledgement
        // flags are cleared so an earlier attempt's ticks do not count, and the modal opens. The
        // scroll brings the workspace section into view before returning.
        if (!newValue)
        {
            await JS.InvokeVoidAsync("domScroll.scrollIntoView", "workspace-navigation");
            _ackMultipleTenantsVisible = false;
            _ackInactiveTabsMuted = false;
            _ackVerifyActiveTenant = false;
            _disableCloseAllConfirmOpen = true;
            return;
        }

        // Turning protection back on needs no confirmation and is saved at once.
        await SaveTenantCloseAllTabs(true);
    }

    private async Task ConfirmDisableCloseAllTabs()
    {
        // Repeats the modal's ConfirmDisabled check, so a confirm that arrives while any box is
        // unticked does nothing and leaves the modal open.
        if (!AllTenantGuardrailAcknowledgementsAccepted) return;
        _disableCloseAllConfirmOpen = false;
        await SaveTenantCloseAllTabs(false);
    }

    /// <summary>Any dismissal path (backdrop, Escape, Cancel) leaves the protection
    /// enabled. Only an explicit, fully-acknowledged confirmation disables it.</summary>
    private Task CancelDisableCloseAllTabs()
    {
        _disableCloseAllConfirmOpen = false;
        _ackMultipleTenantsVisible = false;
        _ackInactiveTabsMuted = false;
        _ackVerifyActiveTenant = false;
        // Re-asserting true makes the next render draw the checkbox as checked again, undoing the
        // unchecked state the browser showed when the user clicked.
        _tenantCloseAllTabs = true;
        return Task.CompletedTask;
    }

    private async Task HandleWarnBeforeClosingTabsChanged(ChangeEventArgs e)
    {
        var enabled = e.Value is bool b && b;
        // The change is ignored while close-all protection is off in Workspace; the checkbox is
        // also rendered disabled in that state, so this is a second barrier.
        if (!Workspace.TenantCloseAllTabs) return;
        await SaveTenantWarnBeforeClosingTabs(enabled);
    }

    /// <summary>Open the data policy where its account settings live.</summary>
    private async Task OpenDataPolicy()
    {
        // Passed as OnOpenDataPolicy to the privacy tab's component; it scrolls to the element
        // whose id is privacy.settings.
        await JS.InvokeVoidAsync("domScroll.scrollIntoView", "privacy.settings");
    }

    private async Task ScrollToSectionAsync(string sectionId)
    {
        // Used by OnParametersSet for ?section= links, with the id built as settings- followed by
        // the section value.
        await JS.InvokeVoidAsync("domScroll.scrollIntoView", sectionId);
    }

    private void SetWorkspaceLayout(WorkspaceLayoutMode mode)
    {
        // Only the live Workspace value changes here. The radios re-render from
        // Workspace.LayoutMode, so the active option follows at once.
        Workspace.LayoutMode = mode;
    }


    private async Task SaveCacheTtl()
    {
        // Stores the number as text; LoadAsync reads it back from the account store and uses 0
        // when parsing fails.
        await SettingsService.SetAsync("cache.ttlMinutes", _cacheTtl.ToString());
    }

    private async Task SaveDeltaPageSize()
    {
        // Clamp to the slider's range so a hand-typed value (DevTools, automation)
        // can't write a nonsensical page size that Graph silently misbehaves on.
        _deltaPageSize = Math.Clamp(_deltaPageSize, 100, 5000);
        // Example: 50 is stored as 100, 9000 as 5000, and 750 unchanged. Writing the clamped value
        // back into the field also corrects what the input shows on the next render.
        await SettingsService.SetAsync("scan.deltaPageSize", _deltaPageSize.ToString());
    }

    /// <summary>Start the confirm + restart flow (replaces the old immediate-restart button).</summary>
    private Task RequestRestartNow()
    {
        // With no pending path there is nothing to migrate, so the modal stays closed.
        if (string.IsNullOrWhiteSpace(_dbPendingPath)) return Task.CompletedTask;
        _restartConfirmOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>Confirmed: actually restart. The single guarded action — apply the pending
    /// migration then relaunch (UpdateService returns on failure so we can surface it).</summary>
    private async Task ConfirmRestartNow()
    {
        // The modal is closed before the relaunch attempt, so it does not stay open over the
        // result.
        _restartConfirmOpen = false;
        try
        {
            var ok = await UpdateService.RestartForPendingMigrationAsync();
            // A true result means the app has already closed and relaunched, so no UI work
            // follows. False keeps the app running and puts the message below into the Data tab's
            // status line in the danger colour.
            if (!ok)
            {
                _dbStatusIsError = true;
                _dbStatus = "Relaunch failed. (Is the app running as a single-file build? Use Start-FenneRia.ps1 for local dev.)";
            }
            // ok == true: the app already closed and relaunched; nothing more to do here.
        }
        catch (Exception ex)
        {
            _dbStatusIsError = true;
            _dbStatus = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs in finally, so the closed modal and any error both reach the screen whichever
            // path was taken.
            StateHasChanged();
        }
    }

    /// <summary>
    /// The four database actions share one shape: set busy and clear the status, do the work, set a
    /// success message or an Error: message, then clear busy and re-render in finally.
    /// </summary>
    private async Task ClearPendingDbMigrationAsync()
    {
        _dbBusy = true;
        _dbStatus = null;
        try
        {
            // The location is stored through TenantStore, so it survives a tenant switch.
            await TenantStore.SetAccountSettingAsync("tenant.databaseDirectory", "");
            // Clears the location service's cached settings, so its next read sees the emptied
            // directory value instead of the old pending path.
            TenantDbLocationService.ClearSettingsCache();

            _dbStatusIsError = false;
            _dbStatus = "Pending migration cleared — the current database location is unchanged.";
            _dbPendingPath = null;
            _dbMigrationError = null;
            // LoadAsync is awaited inside the try, so a failure during the reload is reported as
            // an Error: status, just like a failure of the write itself.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _dbStatusIsError = true;
            _dbStatus = $"Error: {ex.Message}";
        }
        finally
        {
            _dbBusy = false;
            StateHasChanged();
        }
    }

    private async Task DismissDbMigrationErrorAsync()
    {
        _dbBusy = true;
        _dbStatus = null;
        try
        {
            // Empties the stored migration message. The red block disappears because it renders
            // only while _dbMigrationError is non-empty.
            await TenantStore.SetAccountSettingAsync("tenant.databaseDirectory.migrationError", "");
            _dbMigrationError = null;
        }
        catch (Exception ex)
        {
            _dbStatusIsError = true;
            _dbStatus = $"Error: {ex.Message}";
        }
        finally
        {
            _dbBusy = false;
            StateHasChanged();
        }
    }

    private async Task BrowseTenantDbFolderAsync()
    {
        _dbBusy = true;
        _dbStatus = null;
        try
        {
            var folder = await Services.FolderPicker.PickFolderAsync("Choose tenant database folder");
            // A blank result, as from a cancelled picker, returns early; the finally block still
            // clears _dbBusy and re-renders.
            if (string.IsNullOrWhiteSpace(folder)) return;

            // FolderPicker returns an absolute path; SetTenantDirectoryAsync
            // resolves a relative path against %LOCALAPPDATA%. Pass through as-is.
            await TenantDbLocationService.SetTenantDirectoryAsync(folder);

            _dbStatusIsError = false;
            _dbStatus = "Location scheduled. It will move on the next launch.";
            // The reload after scheduling runs the same LoadAsync reads a page open does.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _dbStatusIsError = true;
            _dbStatus = $"Error: {ex.Message}";
        }
        finally
        {
            _dbBusy = false;
            StateHasChanged();
        }
    }

    private async Task ResetTenantDbPathAsync()
    {
        _dbBusy = true;
        _dbStatus = null;
        try
        {
            // Null asks the location service for the default directory; the move is scheduled for
            // the next launch just like a custom path.
            await TenantDbLocationService.SetTenantDirectoryAsync(null);
            _dbStatusIsError = false;
            _dbStatus = "Reset scheduled. It will return to the default location on the next launch.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _dbStatusIsError = true;
            _dbStatus = $"Error: {ex.Message}";
        }
        finally
        {
            _dbBusy = false;
            StateHasChanged();
        }
    }

    private async Task SaveAutoUpdate()
    {
        await UpdateService.SetAutoUpdateEnabledAsync(_autoUpdate);
    }

    private async Task SaveConnectMcpEnabled()
    {
        await ConnectSettings.SetMcpEnabledAsync(_connectMcpEnabled);
        // The setting is saved at once, but the MCP server follows it only after a restart, so
        // this flag shows the restart note on the AI tab until the next LoadAsync clears it.
        _connectRestartNeeded = true;
    }

    /// <summary>The JSON an assistant is given. One workspace per installation:
    /// there is one tenant database, so two server entries would just duplicate
    /// the same tools and present each twice.</summary>
    private static string BuildConnectConfigSnippet(string workspaceRoot) =>
        "{\n  \"fenneria\": {\n    \"command\": \"FenneRia.exe\",\n" +
        $"    \"args\": [\"--mcp\", \"{workspaceRoot.Replace("\\", "\\\\")}\"]\n  }}\n}}";

    private async Task CopyConnectConfig()
    {
        try
        {
            // Any exception from the clipboard call is swallowed, so _status is set only after a
            // successful copy and a failure leaves no message.
            await JS.InvokeVoidAsync("mpExplorer.copyToClipboard.copyToClipboard", _connectConfigSnippet);
            _status = "Saved the AI / MCP configuration. Restart FenneRia to apply it.";
        }
        catch { }
    }

    private string MemberLabel(FenneRia.Common.Models.SiteGroupMember m)
    {
        // Kind site looks the id up in Sites.AllSites to show its name. A site no longer listed
        // falls back to the raw SiteId and then to a placeholder. Any other kind is treated as a
        // library and uses its stored name, then its drive id, then a placeholder.
        if (m.Kind == "site")
        {
            var site = Sites.AllSites.FirstOrDefault(s => s.SiteId == m.SiteId);
            return site?.SiteName ?? m.SiteId ?? "(unknown site)";
        }
        return m.LibraryName ?? m.DriveId ?? "(unknown library)";
    }

    private async Task ForceRefreshGroupsAsync()
    {
        // The first guard stops overlapping runs; the second lets only the first call on this
        // component instance do the work, so later calls return without touching _groups or the
        // Add-sync sources.
        if (_groupsLoading) return;
        if (_initialGroupLoadStarted) return;
        _initialGroupLoadStarted = true;

        _groupsLoading = true;

        try
        {
            // Settings views that live on AppState, not Intel — Intel may not be
            // mounted, and the deleted ForceRefreshGroupsAsync helpers each raced
            // the Intel panel's own load and double-wrote SiteGroups.
            // Force-refresh from Graph so a switch of account or panel close can
            // never leave this list showing the home tenant's groups.
            await AppState.RefreshSiteGroupsAsync();
            // Each group is copied into a new SiteGroup with its own Members list, so changes to
            // _groups on this page do not alter the lists AppState holds. The copy is sorted by
            // SortOrder, with Name breaking ties.
            _groups = AppState.SiteGroups.Select(group => new FenneRia.Common.Models.SiteGroup
            {
                Id = group.Id,
                Name = group.Name,
                Members = new(group.Members),
                SortOrder = group.SortOrder,
                CreatedAt = group.CreatedAt,
                ModifiedAt = group.ModifiedAt
            }).OrderBy(group => group.SortOrder).ThenBy(group => group.Name).ToList();
        }
        catch
        {
            // A failed refresh shows an empty list rather than keeping earlier groups.
            _groups = new();
        }

        // Sites and libraries for the Add-sync dialog come from Graph, and fetching
        // them on every panel open was noticeable. They now live in AppState and
        // refresh in the background, so the dialog has them the moment it opens.
        _newSyncSites = AppState.Sites;
        // These two reads sit outside the try, so they still run when the group refresh fails, and
        // an exception from them propagates to the caller.
        _newSyncLibraries = await AppState.GetLibrariesForTenantAsync();

        // The flag is cleared after every step has finished, then a re-render lets the groups list
        // and the Add-sync site and library selects pick up the new data.
        _groupsLoading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Written by hand instead of from Razor markup. The integer passed to each Open, Add and Close
    /// call is a sequence number that Blazor's diff uses to match this render's frames to the
    /// previous render's, so each call site keeps a fixed number, and a loop reuses the same
    /// numbers on every iteration. Each OpenElement or OpenComponent must be closed in nesting
    /// order, or the render tree is malformed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "settings-view");
        builder.AddAttribute(2, "role", "region");
        builder.AddAttribute(3, "aria-label", "Settings");
        // Exposes _initialLoadComplete on the root element as true or false.
        builder.AddAttribute(4, "data-loaded", _initialLoadComplete ? "true" : "false");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "intel-panel-header");
        builder.AddAttribute(7, "style", "display:flex;align-items:center;justify-content:space-between;padding:8px 16px;border-bottom:1px solid var(--border-primary);flex-shrink:0;gap:12px;");
        builder.AddMarkupContent(8, "<div class=\"intel-scope-crumb\" style=\"display:flex;align-items:center;gap:6px;min-height:30px;font-size:12px;font-family:'JetBrains Mono',monospace;min-width:0;overflow:hidden;\"><span style=\"color:var(--accent);white-space:nowrap;\">Settings</span></div>");
        builder.OpenComponent<Button>(9);
        builder.AddComponentParameter(10, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(11, "Size", Button.ButtonSize.Large);
        // Bound through EventCallback.Factory, so Close runs against this component and the
        // component re-renders after it.
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(13, "Icon", (RenderFragment)(icon =>
            icon.AddMarkupContent(14, "<svg aria-hidden=\"true\" class=\"w-3.5 h-3.5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M6 18L18 6M6 6l12 12\"></path></svg>")));
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content => content.AddContent(16, "Close")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "settings-view-body");

        builder.OpenElement(20, "nav");
        builder.AddAttribute(21, "class", "settings-nav");
        builder.AddAttribute(22, "role", "tablist");
        builder.AddAttribute(23, "aria-orientation", "vertical");
        builder.AddAttribute(24, "aria-label", "Settings sections");
        // One tab button per entry in _sections, in array order.
        foreach (var section in _sections)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", "settings-nav-item");
            builder.AddAttribute(27, "role", "tab");
            builder.AddAttribute(28, "data-section", section.Id);
            // aria-selected is written as a string, so exactly the button whose id equals _active
            // reports true.
            builder.AddAttribute(29, "aria-selected", section.Id == _active ? "true" : "false");
            // The foreach variable is fresh on each iteration, so each lambda captures its own
            // section and a click selects that button's id.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(section.Id)));
            builder.AddContent(31, section.Label);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(33, "section");
        builder.AddAttribute(34, "class", "settings-content");
        builder.AddAttribute(35, "role", "tabpanel");

        if (_active == "general")
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "settings-section-pane");

            // The whole theme block is skipped when ThemePolicy disables theme selection; the
            // layout, explorer, window, preview, time and guardrail sections below still render.
            if (ThemePolicy.ThemeSelectionEnabled)
            {
                builder.AddMarkupContent(38, "<h3>Theme</h3>");
                builder.AddMarkupContent(39, "<p class=\"settings-section-desc\">Choose how FenneRia Explorer is displayed.</p>");
                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "settings-row");
                foreach (var theme in new[] { "system", "light", "dark" })
                {
                    builder.OpenElement(42, "button");
                    // Example: with _theme equal to dark, only the Dark button gets the active
                    // class. The label is the id with its first letter upper-cased, so system
                    // shows as System.
                    builder.AddAttribute(43, "class", "settings-theme-btn " + (_theme == theme ? "active" : ""));
                    builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTheme(theme)));
                    builder.AddContent(45, char.ToUpper(theme[0]) + theme[1..]);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Workspace layout
            builder.OpenElement(46, "section");
            builder.AddAttribute(47, "id", "workspace-navigation");
            builder.AddAttribute(48, "class", "workspace-navigation-settings");
            builder.AddAttribute(49, "tabindex", "-1");
            builder.AddMarkupContent(50, "<h3 style=\"margin-top: var(--sp-5);\">Workspace layout</h3>");
            builder.AddMarkupContent(51, "<p class=\"settings-section-desc\">Choose how File Manager keeps locations open.</p>");
            builder.OpenElement(52, "fieldset");
            builder.AddAttribute(53, "class", "workspace-layout-options");
            builder.AddMarkupContent(54, "<legend class=\"sr-only\">Workspace layout</legend>");

            builder.OpenElement(55, "label");
            // The active class and the checked attribute both come from Workspace.LayoutMode, so
            // the highlighted card and the selected radio always agree.
            builder.AddAttribute(56, "class", "workspace-layout-option " + (Workspace.LayoutMode == WorkspaceLayoutMode.Tabbed ? "active" : ""));
            builder.OpenElement(57, "input");
            builder.AddAttribute(58, "type", "radio");
            builder.AddAttribute(59, "name", "workspace-layout");
            builder.AddAttribute(60, "value", "Tabbed");
            builder.AddAttribute(61, "checked", Workspace.LayoutMode == WorkspaceLayoutMode.Tabbed);
            // Selecting a radio calls SetWorkspaceLayout; nothing is persisted from this page.
            builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetWorkspaceLayout(WorkspaceLayoutMode.Tabbed)));
            builder.CloseElement();
            builder.AddMarkupContent(64, "<span class=\"workspace-layout-copy\"><span class=\"workspace-layout-title\">Tabbed workspace <strong>(Recommended)</strong></span> <span class=\"workspace-layout-description\">Keep multiple libraries, folders, recycle bins, and storage views open as tabs.</span></span>");
            builder.CloseElement();

            builder.OpenElement(66, "label");
            builder.AddAttribute(67, "class", "workspace-layout-option " + (Workspace.LayoutMode == WorkspaceLayoutMode.SingleView ? "active" : ""));
            builder.OpenElement(68, "input");
            builder.AddAttribute(69, "type", "radio");
            builder.AddAttribute(70, "name", "workspace-layout");
            builder.AddAttribute(71, "value", "SingleView");
            builder.AddAttribute(72, "checked", Workspace.LayoutMode == WorkspaceLayoutMode.SingleView);
            builder.AddAttribute(73, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetWorkspaceLayout(WorkspaceLayoutMode.SingleView)));
            builder.CloseElement();
            builder.AddMarkupContent(75, "<span class=\"workspace-layout-copy\"><span class=\"workspace-layout-title\">Single-view workspace <strong>(Legacy)</strong></span> <span class=\"workspace-layout-description\">Show one location at a time and display its location at the top of the workspace.</span></span>");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(77, "<p class=\"workspace-layout-note\">Changing layouts keeps the active location. Open tabs remain preserved and return when you switch back to tabbed workspace.</p>");
            builder.CloseElement();

            // Explorer behaviour
            builder.OpenElement(79, "section");
            builder.AddAttribute(80, "id", "explorer-behavior");
            builder.AddAttribute(81, "class", "explorer-behavior-settings");
            builder.AddMarkupContent(82, "<h3>Explorer Behavior</h3>");
            builder.AddMarkupContent(83, "<p class=\"settings-section-desc\">Choose how pointer actions activate items and where files open. These preferences apply to this installation.</p>");
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "settings-explorer-grid");

            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "settings-field-stack");
            builder.AddMarkupContent(88, "<label class=\"settings-field-label\" for=\"explorer-interaction-mode\">Interaction mode</label>");
            builder.OpenElement(89, "select");
            builder.AddAttribute(90, "id", "explorer-interaction-mode");
            builder.AddAttribute(91, "class", "settings-input");
            // The select's value is the enum formatted by BindConverter, and the binder converts
            // the chosen option back into the enum before the lambda stores it and saves.
            builder.AddAttribute(92, "value", BindConverter.FormatValue(_explorerInteractionMode));
            builder.AddAttribute(93, "onchange", EventCallback.Factory.CreateBinder<FenneRia.Models.ExplorerInteractionMode>(this, async value =>
            {
                _explorerInteractionMode = value;
                await SaveExplorerInteractionMode();
            }, _explorerInteractionMode));
            // SetUpdatesAttributeName tells the renderer that the browser changes value itself, so
            // the diff treats that attribute as updated by the element and two-way binding stays
            // consistent.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(94, "option");
            // Option values are the enum members themselves, so the option the binder receives
            // corresponds directly to a member of the enum.
            builder.AddAttribute(95, "value", FenneRia.Models.ExplorerInteractionMode.DoubleClickActivates);
            builder.AddMarkupContent(96, "Double click: single click selects; double click opens");
            builder.CloseElement();
            builder.OpenElement(98, "option");
            builder.AddAttribute(99, "value", FenneRia.Models.ExplorerInteractionMode.SingleClickActivates);
            builder.AddMarkupContent(100, "Single click: select and open");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "settings-field-stack");
            builder.AddMarkupContent(104, "<label class=\"settings-field-label\" for=\"explorer-file-open-method\">File open method</label>");
            builder.OpenElement(105, "select");
            builder.AddAttribute(106, "id", "explorer-file-open-method");
            builder.AddAttribute(107, "class", "settings-input");
            builder.AddAttribute(108, "value", BindConverter.FormatValue(_explorerFileOpenMethod));
            builder.AddAttribute(109, "onchange", EventCallback.Factory.CreateBinder<FenneRia.Models.ExplorerFileOpenMethod>(this, async value =>
            {
                _explorerFileOpenMethod = value;
                await SaveExplorerFileOpenMethod();
            }, _explorerFileOpenMethod));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(110, "option");
            builder.AddAttribute(111, "value", FenneRia.Models.ExplorerFileOpenMethod.Web);
            builder.AddMarkupContent(112, "Web: open in SharePoint");
            builder.CloseElement();
            builder.OpenElement(114, "option");
            builder.AddAttribute(115, "value", FenneRia.Models.ExplorerFileOpenMethod.Local);
            builder.AddMarkupContent(116, "Local: download and open");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // Window close behaviour
            builder.OpenElement(118, "section");
            builder.AddAttribute(119, "id", "window-close-behavior");
            builder.AddMarkupContent(120, "<h3>When the window is closed</h3>");
            builder.AddMarkupContent(121, "<p class=\"settings-section-desc\">FenneRia can keep running after you close the window, so background scans and connected AI assistants keep working. This preference applies to this installation.</p>");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "settings-field-stack");
            builder.AddMarkupContent(124, "<label class=\"settings-field-label\" for=\"window-close-behavior-select\">Closing the window</label>");
            builder.OpenElement(125, "select");
            builder.AddAttribute(126, "id", "window-close-behavior-select");
            builder.AddAttribute(127, "class", "settings-input");
            // When the shell cannot run in the background, the select is disabled and
            // aria-describedby points to the note rendered below it. Otherwise the null value
            // leaves the attribute off entirely.
            builder.AddAttribute(128, "disabled", !Shell.CanBackground);
            builder.AddAttribute(129, "aria-describedby", Shell.CanBackground ? null : "window-close-behavior-note");
            builder.AddAttribute(130, "value", BindConverter.FormatValue(_windowCloseBehavior));
            builder.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder<WindowCloseBehavior>(this, value =>
            {
                _windowCloseBehavior = value;
                // SaveWindowCloseBehavior is called synchronously inside the binder lambda, right
                // after the field is updated.
                SaveWindowCloseBehavior();
            }, _windowCloseBehavior));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(132, "option");
            builder.AddAttribute(133, "value", WindowCloseBehavior.Background);
            builder.AddMarkupContent(134, "Keeps FenneRia running in the background");
            builder.CloseElement();
            builder.OpenElement(136, "option");
            builder.AddAttribute(137, "value", WindowCloseBehavior.Exit);
            builder.AddMarkupContent(138, "Quits FenneRia");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (!Shell.CanBackground)
            {
                builder.AddMarkupContent(139, "<p id=\"window-close-behavior-note\" class=\"settings-section-desc\" style=\"margin-top:var(--sp-3);\">This version of FenneRia quits when you close the window, so there is nothing to choose here. Background scans and connected AI assistants stop at the same time. Leave the window open to keep them running.</p>");
            }
            builder.CloseElement();

            // File preview
            builder.OpenElement(141, "section");
            builder.AddAttribute(142, "id", "file-preview-settings");
            builder.AddMarkupContent(143, "<h3>File preview</h3>");
            builder.AddMarkupContent(144, "<p class=\"settings-section-desc\">Control whether file previews load automatically in the detail panel when a file is selected.</p>");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "settings-row");
            builder.AddAttribute(147, "style", "justify-content:space-between;");
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "settings-row-label");
            builder.AddContent(150, _previewAutoLoad ? "Auto-preview enabled" : "Auto-preview disabled");
            builder.CloseElement();
            builder.OpenElement(152, "label");
            builder.AddAttribute(153, "class", "settings-toggle");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "type", "checkbox");
            // The checkbox's checked state is formatted by BindConverter and the binder parses the
            // browser's value back into a bool before saving.
            builder.AddAttribute(156, "checked", BindConverter.FormatValue(_previewAutoLoad));
            builder.AddAttribute(157, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _previewAutoLoad = value;
                await SavePreviewAutoLoad();
            }, _previewAutoLoad));
            // checked is the attribute the browser updates for a checkbox, so that is the name
            // passed here rather than value.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(158, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            // Category tags and the size limit render only while auto-preview is on. Turning it
            // off hides them but keeps their saved values.
            if (_previewAutoLoad)
            {
                builder.AddMarkupContent(159, "<p class=\"settings-section-desc\" style=\"margin-top:var(--sp-3);\">Auto-load for these file categories:</p>");
                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "style", "display:flex;flex-wrap:wrap;gap:6px;margin-top:var(--sp-2);");
                foreach (var category in _previewCategories)
                {
                    // A category counts as selected when its name is in _previewSelectedTypes.
                    // Selected tags lose the add class and gain accent border and text colour.
                    var selected = _previewSelectedTypes.Contains(category.Key);
                    builder.OpenElement(162, "span");
                    builder.AddAttribute(163, "class", "dd-tag " + (selected ? "" : "add"));
                    builder.AddAttribute(164, "style", "cursor:pointer;" + (selected ? "border-color:var(--accent);color:var(--accent);" : ""));
                    builder.AddAttribute(165, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePreviewCategory(category.Key)));
                    builder.AddContent(166, category.Key);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(167, "<p class=\"settings-section-desc\" style=\"margin-top:var(--sp-4);\">Max file size for auto-preview (0 = no limit):</p>");
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "settings-row");
                builder.OpenElement(170, "input");
                builder.AddAttribute(171, "type", "number");
                builder.AddAttribute(172, "min", "0");
                builder.AddAttribute(173, "max", "500");
                builder.AddAttribute(174, "class", "settings-input");
                // InvariantCulture on both the format and the parse keeps digit handling
                // independent of the user's locale.
                builder.AddAttribute(175, "value", BindConverter.FormatValue(_previewMaxSizeMb, CultureInfo.InvariantCulture));
                builder.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
                {
                    _previewMaxSizeMb = value;
                    await SavePreviewMaxSize();
                }, _previewMaxSizeMb, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(178, "<span class=\"text-[12px]\" style=\"color: var(--text-muted)\">MB</span>");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Time and locale
            builder.AddMarkupContent(180, "<h3 style=\"margin-top: var(--sp-5);\">Time and Locale</h3>");
            builder.AddMarkupContent(181, "<p class=\"settings-section-desc\">Timestamps are stored in UTC and shown with these display preferences.</p>");
            builder.OpenElement(182, "div");
            builder.AddAttribute(183, "class", "settings-row settings-time-locale-row");
            builder.AddMarkupContent(184, "<label class=\"settings-field-label\" for=\"display-tz-select\">Time zone</label>");
            builder.OpenElement(185, "select");
            builder.AddAttribute(186, "id", "display-tz-select");
            builder.AddAttribute(187, "class", "settings-input settings-time-zone-select");
            // An empty value selects the Local option; any other value must match one of the zone
            // ids listed below.
            builder.AddAttribute(188, "value", BindConverter.FormatValue(_displayTz));
            builder.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _displayTz = value ?? "";
                await SaveDisplayTz();
            }, _displayTz));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(190, "option");
            builder.AddAttribute(191, "value", "");
            builder.AddContent(192, "Local: ");
            // The Local option's value is the empty string, and its label uses the machine's
            // TimeZoneInfo.Local display name.
            builder.AddContent(193, TimeZoneInfo.Local.DisplayName);
            builder.CloseElement();
            foreach (var zone in _timeZones)
            {
                builder.OpenElement(194, "option");
                builder.AddAttribute(195, "value", zone.Id);
                builder.AddContent(196, zone.Label);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(198, "div");
            builder.AddAttribute(199, "class", "settings-time-format-group");
            builder.AddMarkupContent(200, "<span class=\"settings-field-label\">Time format</span>");
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "class", "intel-seg-control settings-time-format-toggle");
            builder.AddAttribute(203, "role", "group");
            builder.AddAttribute(204, "aria-label", "Time format");
            builder.OpenElement(205, "button");
            // The active class and aria-pressed are derived from the same comparison, so the
            // visual state and what assistive technology reports agree; SetDisplayTimeFormat
            // handles the click.
            builder.AddAttribute(206, "class", "intel-seg-btn " + (_displayTimeFormat == "12h" ? "active" : ""));
            builder.AddAttribute(207, "type", "button");
            builder.AddAttribute(208, "aria-pressed", _displayTimeFormat == "12h");
            builder.AddAttribute(209, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDisplayTimeFormat("12h")));
            builder.AddContent(210, "12 hr");
            builder.CloseElement();
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "class", "intel-seg-btn " + (_displayTimeFormat == "24h" ? "active" : ""));
            builder.AddAttribute(214, "type", "button");
            builder.AddAttribute(215, "aria-pressed", _displayTimeFormat == "24h");
            builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetDisplayTimeFormat("24h")));
            builder.AddContent(217, "24 hr");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Multi-tenant guardrails
            builder.OpenElement(219, "section");
            builder.AddAttribute(220, "id", "multi-tenant-guardrails");
            builder.AddAttribute(221, "class", "multi-tenant-guardrails");
            builder.AddMarkupContent(222, "<h3 style=\"margin-top: var(--sp-5);\">Multi-Tenant Guardrails</h3>");
            builder.AddMarkupContent(223, "<p class=\"settings-section-desc\">Control how File Manager protects open workspace data when the active tenant changes.</p>");
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "tenant-guardrail-group");
            builder.AddMarkupContent(226, "<h4>On Tenant Change</h4>");

            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "tenant-guardrail-row");
            builder.AddMarkupContent(229, "<div class=\"tenant-guardrail-copy\"><strong>Close all open tabs</strong> <span>Close every visible workspace tab before activating another tenant.</span></div>");
            builder.OpenElement(230, "label");
            builder.AddAttribute(231, "class", "settings-toggle");
            builder.OpenElement(232, "input");
            builder.AddAttribute(233, "type", "checkbox");
            // checked is one-way here: there is no binder, so the field changes through
            // SaveTenantCloseAllTabs or CancelDisableCloseAllTabs rather than directly from the
            // click.
            builder.AddAttribute(234, "checked", _tenantCloseAllTabs);
            builder.AddAttribute(235, "aria-label", "Close all open tabs on tenant change");
            // Routed through HandleCloseAllTabsChanged, so unchecking opens the acknowledgement
            // modal instead of saving.
            builder.AddAttribute(236, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleCloseAllTabsChanged));
            builder.CloseElement();
            builder.AddMarkupContent(237, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(239, "<div class=\"tenant-guardrail-warning\" role=\"note\"><span aria-hidden=\"true\">!</span> <div><strong>Tenant isolation safeguard</strong> <p>Keeping this enabled prevents tabs from different tenants from remaining visible together after a tenant change.</p></div></div>");
            // The red alert appears only after protection has actually been turned off, that is,
            // after a confirmed modal.
            if (!_tenantCloseAllTabs)
            {
                builder.AddMarkupContent(240, "<div class=\"tenant-guardrail-disabled-warning\" role=\"alert\">Close-all protection is disabled. Tabs from inactive tenants will remain visible in a muted state until they are closed or that tenant is selected again.</div>");
            }

            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "tenant-guardrail-row " + (!_tenantCloseAllTabs ? "disabled" : ""));
            builder.AddMarkupContent(243, "<div class=\"tenant-guardrail-copy\"><strong>Warn before closing tabs</strong> <span>Ask for confirmation before a tenant change closes open tabs. Your choice is retained while close-all protection is disabled.</span></div>");
            builder.OpenElement(244, "label");
            builder.AddAttribute(245, "class", "settings-toggle");
            builder.OpenElement(246, "input");
            builder.AddAttribute(247, "type", "checkbox");
            builder.AddAttribute(248, "checked", _tenantWarnBeforeClosingTabs);
            // The warn checkbox is disabled while close-all protection is off; its handler also
            // ignores changes in that state.
            builder.AddAttribute(249, "disabled", !_tenantCloseAllTabs);
            builder.AddAttribute(250, "aria-label", "Warn before closing tabs on tenant change");
            builder.AddAttribute(251, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleWarnBeforeClosingTabsChanged));
            builder.CloseElement();
            builder.AddMarkupContent(252, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_active == "data")
        {
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "settings-section-pane");

            builder.AddMarkupContent(255, "<h3>Cache TTL</h3>");
            builder.AddMarkupContent(256, "<p class=\"settings-section-desc\">0 = always re-scan. Cached scans speed up repeat analysis.</p>");
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "settings-row");
            builder.OpenElement(259, "input");
            builder.AddAttribute(260, "type", "number");
            builder.AddAttribute(261, "min", "0");
            // The spinner and browser validation offer 0 to 1440 minutes, at most a day; 0 means
            // always re-scan per the caption above.
            builder.AddAttribute(262, "max", "1440");
            builder.AddAttribute(263, "class", "settings-input");
            builder.AddAttribute(264, "value", BindConverter.FormatValue(_cacheTtl, CultureInfo.InvariantCulture));
            builder.AddAttribute(265, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _cacheTtl = value;
                await SaveCacheTtl();
            }, _cacheTtl, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(267, "<span class=\"text-[12px]\" style=\"color: var(--text-muted)\">minutes</span>");
            builder.CloseElement();

            builder.AddMarkupContent(269, "<h3 style=\"margin-top:var(--sp-5);\">Delta scan page size</h3>");
            builder.AddMarkupContent(270, "<p class=\"settings-section-desc\">Items per Graph delta call (100-5000). Larger = fewer round-trips but bigger memory footprint per page. Default 500.</p>");
            builder.OpenElement(271, "div");
            builder.AddAttribute(272, "class", "settings-row");
            builder.OpenElement(273, "input");
            builder.AddAttribute(274, "type", "number");
            builder.AddAttribute(275, "min", "100");
            // min, max and step match the clamp in SaveDeltaPageSize, which enforces the same
            // range when a typed value falls outside it.
            builder.AddAttribute(276, "max", "5000");
            builder.AddAttribute(277, "step", "100");
            builder.AddAttribute(278, "class", "settings-input");
            builder.AddAttribute(279, "value", BindConverter.FormatValue(_deltaPageSize, CultureInfo.InvariantCulture));
            builder.AddAttribute(280, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _deltaPageSize = value;
                await SaveDeltaPageSize();
            }, _deltaPageSize, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(282, "<span class=\"text-[12px]\" style=\"color: var(--text-muted)\">items / page</span>");
            builder.CloseElement();

            builder.AddMarkupContent(284, "<h3 style=\"margin-top:var(--sp-6);\">Tenant database directory</h3>");
            builder.AddMarkupContent(285, "<p class=\"settings-section-desc\">Where FenneRia stores per-tenant databases. Pick a new location and it's scheduled automatically. The move runs on the next launch (before sign-in). Use \"Restart Now\" to apply it immediately.</p>");
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "style", "display:flex;flex-direction:column;gap:var(--sp-3);max-width:640px;");

            builder.OpenElement(288, "div");
            builder.AddMarkupContent(289, "<span class=\"settings-field-label settings-field-label--block\">Current</span>");
            builder.OpenElement(290, "div");
            builder.AddAttribute(291, "style", "font-family:'JetBrains Mono',monospace;font-size:12px;color:var(--text-primary);padding:var(--sp-2) var(--sp-3);background:var(--bg-input);border:1px solid var(--border-primary);border-radius:4px;word-break:break-all;");
            // A null current path prints a loading text in place of the path.
            builder.AddContent(292, _dbCurrentPath ?? "(loading…)");
            // The badge reflects _dbIsCustom: [custom] in the accent colour, or [default] in muted
            // text.
            if (_dbIsCustom)
                builder.AddMarkupContent(293, "<span style=\"font-size:10px;color:var(--accent);margin-left:var(--sp-2);\">[custom]</span>");
            else
                builder.AddMarkupContent(294, "<span style=\"font-size:10px;color:var(--text-muted);margin-left:var(--sp-2);\">[default]</span>");
            builder.CloseElement();
            builder.CloseElement();

            // The amber block appears only while a move is scheduled, offering an immediate
            // restart or cancelling the move.
            if (!string.IsNullOrEmpty(_dbPendingPath))
            {
                builder.OpenElement(295, "div");
                builder.AddAttribute(296, "style", "font-size:12px;color:var(--amber);padding:var(--sp-2) var(--sp-3);background:rgba(245,158,11,0.08);border:1px solid var(--amber);border-radius:4px;");
                builder.AddMarkupContent(297, "Pending (applies on next launch):");
                builder.OpenElement(298, "div");
                builder.AddAttribute(299, "style", "font-family:'JetBrains Mono',monospace;font-size:11px;margin-top:var(--sp-1);word-break:break-all;");
                builder.AddContent(300, _dbPendingPath);
                builder.CloseElement();
                builder.OpenElement(302, "div");
                builder.AddAttribute(303, "style", "display:flex;gap:var(--sp-2);margin-top:var(--sp-2);");
                builder.OpenComponent<Button>(304);
                builder.AddComponentParameter(305, "Variant", Button.ButtonVariant.Primary);
                builder.AddComponentParameter(306, "Size", Button.ButtonSize.Large);
                // Restart Now only opens the confirmation; ConfirmRestartNow performs the
                // relaunch.
                builder.AddComponentParameter(307, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RequestRestartNow));
                builder.AddComponentParameter(308, "ChildContent", (RenderFragment)(content => content.AddContent(309, "Restart Now")));
                builder.CloseComponent();
                builder.OpenComponent<Button>(311);
                builder.AddComponentParameter(312, "Variant", Button.ButtonVariant.Secondary);
                builder.AddComponentParameter(313, "Size", Button.ButtonSize.Large);
                builder.AddComponentParameter(314, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearPendingDbMigrationAsync));
                builder.AddComponentParameter(315, "ChildContent", (RenderFragment)(content => content.AddContent(316, "Cancel pending migration")));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            // Shown while a migration message is stored; the Dismiss button clears it through
            // DismissDbMigrationErrorAsync.
            if (!string.IsNullOrEmpty(_dbMigrationError))
            {
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "style", "font-size:12px;color:var(--danger);padding:var(--sp-2) var(--sp-3);background:rgba(239,68,68,0.08);border:1px solid var(--danger);border-radius:4px;");
                builder.AddMarkupContent(319, "Last restart migration failed. Your data is unchanged at the previous location:");
                builder.OpenElement(320, "div");
                builder.AddAttribute(321, "style", "font-family:'JetBrains Mono',monospace;font-size:11px;margin-top:var(--sp-1);word-break:break-all;");
                builder.AddContent(322, _dbMigrationError);
                builder.CloseElement();
                builder.OpenComponent<Button>(324);
                builder.AddComponentParameter(325, "Variant", Button.ButtonVariant.Secondary);
                builder.AddComponentParameter(326, "Size", Button.ButtonSize.Large);
                builder.AddComponentParameter(327, "Class", "settings-inline-dismiss");
                builder.AddComponentParameter(328, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissDbMigrationErrorAsync));
                builder.AddComponentParameter(329, "ChildContent", (RenderFragment)(content => content.AddContent(330, "Dismiss")));
                builder.CloseComponent();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(_dbStatus))
            {
                builder.OpenElement(331, "div");
                // The colour follows _dbStatusIsError: danger for failures, secondary text for
                // successes.
                builder.AddAttribute(332, "style", "font-size:12px;color:" + (_dbStatusIsError ? "var(--danger)" : "var(--text-secondary)") + ";");
                builder.AddContent(333, _dbStatus);
                builder.CloseElement();
            }

            builder.OpenElement(334, "div");
            builder.AddAttribute(335, "style", "display:flex;gap:var(--sp-2);");
            builder.OpenComponent<Button>(336);
            builder.AddComponentParameter(337, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(338, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(339, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseTenantDbFolderAsync));
            builder.AddComponentParameter(340, "Disabled", _dbBusy);
            builder.AddComponentParameter(341, "ChildContent", (RenderFragment)(content => content.AddContent(342, _dbBusy ? "Scheduling…" : "Choose new location…")));
            builder.CloseComponent();
            builder.OpenComponent<Button>(344);
            builder.AddComponentParameter(345, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(346, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(347, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetTenantDbPathAsync));
            // Reset is disabled while another database action runs or when the location is already
            // the default.
            builder.AddComponentParameter(348, "Disabled", _dbBusy || !_dbIsCustom);
            builder.AddComponentParameter(349, "Title", "Move the databases back to the default location");
            builder.AddComponentParameter(350, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(351, "Reset Data Path")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_active == "updates")
        {
            builder.OpenElement(352, "div");
            builder.AddAttribute(353, "class", "settings-section-pane");

            builder.AddMarkupContent(354, "<h3>Current version</h3>");
            builder.AddMarkupContent(355, "<p class=\"settings-section-desc\">Installed version + latest available release.</p>");
            builder.OpenElement(356, "div");
            builder.AddAttribute(357, "class", "settings-row");
            builder.AddAttribute(358, "style", "display:flex;flex-direction:column;align-items:flex-start;gap:4px;");
            builder.OpenElement(359, "div");
            builder.AddAttribute(360, "style", "font-size:13px;");
            builder.AddContent(361, "Installed: ");
            builder.OpenElement(362, "strong");
            builder.AddAttribute(363, "style", "font-family:'JetBrains Mono',monospace;");
            // A null installed version prints --.
            builder.AddContent(364, _updateState.CurrentVersion ?? "--");
            builder.CloseElement();
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_updateState.LatestVersion))
            {
                builder.OpenElement(365, "div");
                builder.AddAttribute(366, "style", "font-size:13px;color:var(--text-muted);");
                builder.AddContent(367, "Latest: ");
                builder.OpenElement(368, "strong");
                builder.AddAttribute(369, "style", "font-family:'JetBrains Mono',monospace;color:var(--accent);");
                builder.AddContent(370, _updateState.LatestVersion);
                builder.CloseElement();
                builder.CloseElement();
            }
            if (_updateState.LastCheckUtc is { } lastCheck)
            {
                builder.OpenElement(371, "div");
                builder.AddAttribute(372, "style", "font-size:11px;color:var(--text-muted);");
                builder.AddContent(373, "Last checked: ");
                // The last check time is converted by DisplayTime and formatted as month, day and
                // year followed by DisplayTime.TimePattern.
                builder.AddContent(374, DisplayTime.ToDisplay(lastCheck).ToString("MMM d, yyyy " + DisplayTime.TimePattern));
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(_updateState.LastError))
            {
                builder.OpenElement(375, "div");
                builder.AddAttribute(376, "style", "font-size:11px;color:var(--danger);");
                builder.AddContent(377, _updateState.LastError);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(379, "<h3 style=\"margin-top: var(--sp-5);\">Automatic updates</h3>");
            builder.AddMarkupContent(380, "<p class=\"settings-section-desc\">Check for and install updates on startup.</p>");
            builder.OpenElement(381, "div");
            builder.AddAttribute(382, "class", "settings-row");
            builder.AddAttribute(383, "style", "justify-content:space-between;");
            builder.AddMarkupContent(384, "<span class=\"settings-row-label\">Enabled</span>");
            builder.OpenElement(385, "label");
            builder.AddAttribute(386, "class", "settings-toggle");
            builder.OpenElement(387, "input");
            builder.AddAttribute(388, "type", "checkbox");
            builder.AddAttribute(389, "checked", BindConverter.FormatValue(_autoUpdate));
            builder.AddAttribute(390, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _autoUpdate = value;
                await SaveAutoUpdate();
            }, _autoUpdate));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(391, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(393, "<h3 style=\"margin-top: var(--sp-5);\">Manual check</h3>");
            builder.AddMarkupContent(394, "<p class=\"settings-section-desc\">Force an immediate check against the upstream feed.</p>");
            builder.OpenElement(395, "div");
            builder.AddAttribute(396, "class", "settings-row");
            builder.OpenComponent<Button>(397);
            builder.AddComponentParameter(398, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(399, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(400, "Disabled", _busy);
            builder.AddComponentParameter(401, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckForUpdatesAsync));
            builder.AddComponentParameter(402, "ChildContent", (RenderFragment)(content => content.AddContent(403, _busy ? "Checking…" : "Check Now")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(405, "<h3 style=\"margin-top: var(--sp-5);\">Release history</h3>");
            builder.AddMarkupContent(406, "<p class=\"settings-section-desc\">Recent published releases from the upstream feed.</p>");
            // Three states: loading, an empty list reported as not available, or one card per
            // release.
            if (_releaseHistoryLoading)
            {
                builder.AddMarkupContent(407, "<div style=\"font-size:12px;color:var(--text-muted);padding:var(--sp-2) 0;\">Loading…</div>");
            }
            else if (_releaseHistory.Count == 0)
            {
                builder.AddMarkupContent(408, "<div style=\"font-size:12px;color:var(--text-muted);padding:var(--sp-2) 0;\">Release history not available.</div>");
            }
            else
            {
                builder.OpenElement(409, "div");
                builder.AddAttribute(410, "style", "display:flex;flex-direction:column;gap:var(--sp-2);max-width:640px;");
                foreach (var release in _releaseHistory)
                {
                    builder.OpenElement(411, "div");
                    builder.AddAttribute(412, "style", "border:1px solid var(--border-primary);border-radius:6px;padding:var(--sp-2) var(--sp-3);");
                    builder.OpenElement(413, "div");
                    builder.AddAttribute(414, "style", "display:flex;align-items:baseline;justify-content:space-between;gap:var(--sp-2);");
                    builder.OpenElement(415, "span");
                    builder.AddAttribute(416, "style", "font-family:'JetBrains Mono',monospace;font-size:13px;font-weight:600;color:var(--accent);");
                    builder.AddContent(417, release.Version);
                    builder.CloseElement();
                    if (release.PublishedAt is { } published)
                    {
                        builder.OpenElement(418, "span");
                        builder.AddAttribute(419, "style", "font-size:11px;color:var(--text-muted);");
                        builder.AddContent(420, DisplayTime.ToDisplay(published).ToString("MMM d, yyyy"));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    // The release name is shown only when it is non-empty and differs from the
                    // version string.
                    if (!string.IsNullOrEmpty(release.Name) && release.Name != release.Version)
                    {
                        builder.OpenElement(421, "div");
                        builder.AddAttribute(422, "style", "font-size:12px;color:var(--text-primary);margin-top:2px;");
                        builder.AddContent(423, release.Name);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(release.NotesMarkdown))
                    {
                        builder.OpenElement(424, "div");
                        builder.AddAttribute(425, "style", "font-size:11px;color:var(--text-secondary);margin-top:var(--sp-2);white-space:pre-wrap;max-height:120px;overflow-y:auto;font-family:inherit;");
                        // Notes are added as text, not markup, so Markdown or HTML in them shows
                        // literally. pre-wrap keeps their line breaks, and the box scrolls once it
                        // passes 120px.
                        builder.AddContent(426, release.NotesMarkdown);
                        builder.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(release.HtmlUrl))
                    {
                        builder.OpenElement(427, "div");
                        builder.AddAttribute(428, "style", "margin-top:var(--sp-2);");
                        builder.OpenElement(429, "a");
                        builder.AddAttribute(430, "href", release.HtmlUrl);
                        builder.AddAttribute(431, "target", "_blank");
                        // noopener noreferrer stops the opened page from reaching this window
                        // through window.opener and from receiving this page as its referrer.
                        builder.AddAttribute(432, "rel", "noopener noreferrer");
                        builder.AddAttribute(433, "style", "font-size:11px;color:var(--accent);");
                        builder.AddMarkupContent(434, "Release notes →");
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_active == "groups")
        {
            // Group management pane: one card per group with reorder, rename and delete controls,
            // a chip per member and an add-site select.
            builder.OpenElement(435, "div");
            builder.AddAttribute(436, "class", "settings-section-pane");
            builder.AddMarkupContent(437, "<h3>Site groups</h3>");
            builder.AddMarkupContent(438, "<p class=\"settings-section-desc\">Group sites and libraries for shared analysis scope. Tenant-scoped. All users on this tenant see the same groups.</p>");

            builder.OpenElement(439, "div");
            builder.AddAttribute(440, "class", "settings-row");
            builder.AddAttribute(441, "style", "margin-bottom: var(--sp-4);");
            builder.OpenComponent<Button>(442);
            builder.AddComponentParameter(443, "Variant", Button.ButtonVariant.Primary);
            builder.AddComponentParameter(444, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(445, "Disabled", _busy);
            builder.AddComponentParameter(446, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _newGroupPromptOpen = true; }));
            builder.AddComponentParameter(447, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(448, "+ New group")));
            builder.CloseComponent();
            builder.CloseElement();

            if (_groups.Count == 0)
            {
                builder.AddMarkupContent(449, "<div class=\"dd-empty\" style=\"padding: var(--sp-6); text-align:center; color:var(--text-muted); border:1px dashed var(--border-primary); border-radius:6px;\"><div style=\"font-size:13px;\">No groups yet. Use \"+ New group\" above.</div></div>");
            }
            else
            {
                foreach (var group in _groups)
                {
                    // Only the card whose id matches _dragOverId gets the drag-over class and the
                    // accent border.
                    var isDragOver = _dragOverId == group.Id;
                    builder.OpenElement(450, "div");
                    builder.AddAttribute(451, "class", "settings-group-card" + (isDragOver ? " drag-over" : ""));
                    // Marks the whole card as draggable; the ⋮⋮ handle is only a visual cue and
                    // carries no handler of its own.
                    builder.AddAttribute(452, "draggable", "true");
                    builder.AddAttribute(453, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => OnGroupDragStart(group.Id)));
                    builder.AddAttribute(454, "ondragover", EventCallback.Factory.Create<DragEventArgs>(this, () => OnGroupDragOver(group.Id)));
                    // Preventing the default on dragover is what lets the browser accept a drop on
                    // this card, and preventing it on drop stops the browser's own drop handling;
                    // the component's handlers still run.
                    builder.AddEventPreventDefaultAttribute(455, "ondragover", true);
                    builder.AddAttribute(456, "ondragleave", EventCallback.Factory.Create<DragEventArgs>(this, () => OnGroupDragLeave(group.Id)));
                    builder.AddAttribute(457, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => OnGroupDropAsync(group.Id)));
                    builder.AddEventPreventDefaultAttribute(458, "ondrop", true);
                    builder.AddAttribute(459, "style", "border:1px solid " + (isDragOver ? "var(--accent)" : "var(--border-primary)") + "; border-radius:6px; padding:var(--sp-3); margin-bottom:var(--sp-3); background:var(--bg-surface); cursor:grab;");

                    builder.OpenElement(460, "div");
                    builder.AddAttribute(461, "style", "display:flex; align-items:center; gap:var(--sp-2); margin-bottom:var(--sp-2);");
                    builder.AddMarkupContent(462, "<span aria-hidden=\"true\" title=\"Drag to reorder\" style=\"color:var(--text-muted); font-size:14px; cursor:grab; user-select:none;\">⋮⋮</span>");
                    builder.OpenElement(463, "strong");
                    builder.AddAttribute(464, "style", "font-size:13px; flex:1;");
                    builder.AddContent(465, group.Name);
                    builder.CloseElement();
                    builder.OpenElement(467, "span");
                    builder.AddAttribute(468, "style", "font-size:11px; color:var(--text-muted);");
                    builder.AddContent(469, group.Members.Count);
                    builder.AddContent(470, " member(s)");
                    builder.CloseElement();

                    builder.OpenComponent<Button>(472);
                    builder.AddComponentParameter(473, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(474, "Size", Button.ButtonSize.Large);
                    builder.AddComponentParameter(475, "Disabled", _busy);
                    builder.AddComponentParameter(476, "Title", "Move up");
                    // -1 moves the group one place up and 1 one place down; MoveGroupAsync
                    // receives the group id, not its position.
                    builder.AddComponentParameter(477, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveGroupAsync(group.Id, -1)));
                    builder.AddComponentParameter(478, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(479, "↑")));
                    builder.CloseComponent();

                    builder.OpenComponent<Button>(481);
                    builder.AddComponentParameter(482, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(483, "Size", Button.ButtonSize.Large);
                    builder.AddComponentParameter(484, "Disabled", _busy);
                    builder.AddComponentParameter(485, "Title", "Move down");
                    builder.AddComponentParameter(486, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveGroupAsync(group.Id, 1)));
                    builder.AddComponentParameter(487, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(488, "↓")));
                    builder.CloseComponent();

                    builder.OpenComponent<Button>(490);
                    builder.AddComponentParameter(491, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(492, "Size", Button.ButtonSize.Large);
                    builder.AddComponentParameter(493, "Disabled", _busy);
                    builder.AddComponentParameter(494, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenRename(group)));
                    builder.AddComponentParameter(495, "ChildContent", (RenderFragment)(content => content.AddContent(496, "Rename")));
                    builder.CloseComponent();

                    builder.OpenComponent<Button>(498);
                    builder.AddComponentParameter(499, "Variant", Button.ButtonVariant.Danger);
                    builder.AddComponentParameter(500, "Size", Button.ButtonSize.Large);
                    builder.AddComponentParameter(501, "Disabled", _busy);
                    builder.AddComponentParameter(502, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenDelete(group)));
                    builder.AddComponentParameter(503, "ChildContent", (RenderFragment)(content => content.AddContent(504, "Delete")));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.OpenElement(506, "div");
                    builder.AddAttribute(507, "style", "display:flex; flex-wrap:wrap; gap:var(--sp-2); align-items:center;");
                    foreach (var member in group.Members)
                    {
                        builder.OpenElement(508, "span");
                        builder.AddAttribute(509, "class", "group-member-chip");
                        builder.AddAttribute(510, "style", "display:inline-flex; align-items:center; gap:6px; padding:3px 8px; border:1px solid var(--border-primary); border-radius:99px; font-size:11px; background:var(--bg-input);");
                        builder.OpenElement(511, "span");
                        builder.AddAttribute(512, "style", "opacity:0.7;");
                        builder.AddContent(513, member.Kind == "library" ? "📁" : "🌐");
                        builder.CloseElement();
                        builder.OpenElement(515, "span");
                        builder.AddContent(516, MemberLabel(member));
                        builder.CloseElement();
                        builder.OpenElement(518, "button");
                        builder.AddAttribute(519, "class", "member-chip-remove");
                        builder.AddAttribute(520, "type", "button");
                        builder.AddAttribute(521, "disabled", _busy);
                        builder.AddAttribute(522, "style", "border:none; background:transparent; color:var(--text-muted); cursor:pointer; font-size:11px; padding:0 2px;");
                        builder.AddAttribute(523, "title", "Remove");
                        // The lambda captures this iteration's member, so each chip removes its
                        // own member id from its own group.
                        builder.AddAttribute(524, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveMemberAsync(group.Id, member.Id)));
                        builder.AddMarkupContent(525, "✕");
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.OpenElement(526, "select");
                    builder.AddAttribute(527, "class", "settings-input");
                    builder.AddAttribute(528, "style", "height:24px; font-size:11px; max-width:240px;");
                    builder.AddAttribute(529, "disabled", _busy);
                    // The first option has an empty value and serves as a prompt. Choosing a site
                    // passes the change event, carrying that option's value, to AddMemberAsync
                    // together with this card's group id.
                    builder.AddAttribute(530, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AddMemberAsync(group.Id, e)));
                    builder.OpenElement(531, "option");
                    builder.AddAttribute(532, "value", "");
                    builder.AddMarkupContent(533, "+ Add site…");
                    builder.CloseElement();
                    foreach (var site in Sites.AllSites.OrderBy(s => s.SiteName))
                    {
                        builder.OpenElement(534, "option");
                        // The value joins the kind site and the site id with pipes and ends with
                        // one; example: id S1 gives site|S1|.
                        builder.AddAttribute(535, "value", "site|" + site.SiteId + "|");
                        builder.AddContent(536, site.SiteName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        else if (_active == "advanced")
        {
            builder.OpenElement(537, "div");
            builder.AddAttribute(538, "class", "settings-section-pane");
            builder.AddMarkupContent(539, "<h3>Performance tuning</h3>");
            builder.AddMarkupContent(540, "<p class=\"settings-section-desc\">Override the default PerformanceOptions values. Changes persist immediately. Fields marked \"hot-reloads\" take effect on the next consumer call; others apply on app restart.</p>");

            builder.OpenElement(541, "div");
            builder.AddAttribute(542, "class", "settings-row");
            builder.AddAttribute(543, "style", "display:flex;flex-direction:column;align-items:flex-start;gap:var(--sp-3);max-width:480px;");

            // Each tuple drives one input: the settings key handed to OnPerfChange, the label, the
            // hint, the min and max attributes, the number printed after default, and the current
            // field value. The ranges become browser attributes; the rows apply no clamp of their
            // own.
            var perfRows = new (string Key, string Label, string Hint, int Min, int Max, int Default, int Current)[]
            {
                ("perf.graphPageSize", "Graph API page size", "Items per Graph list/delta call (1-999). Hot-reloads.", 1, 999, PerfOptions.Value.GraphPageSize, _perfGraphPageSize),
                ("perf.workerCount", "Worker count", "Parallel folder-enumeration workers (1-16). Hot-reloads.", 1, 16, PerfOptions.Value.WorkerCount, _perfWorkerCount),
                ("perf.transferConcurrency", "Transfer concurrency", "Parallel file downloads/uploads per job (1-16). Applies on restart.", 1, 16, PerfOptions.Value.TransferConcurrency, _perfTransferConcurrency),
                ("perf.bulkTimeoutSeconds", "Bulk operation timeout (sec)", "HTTP timeout for analyze/export Graph calls (10-300). Restart required.", 10, 300, PerfOptions.Value.BulkTimeoutSeconds, _perfBulkTimeout),
                ("perf.browseTimeoutSeconds", "Browse timeout (sec)", "HTTP timeout for navigation Graph calls (10-120). Restart required.", 10, 120, PerfOptions.Value.BrowseTimeoutSeconds, _perfBrowseTimeout),
                ("perf.deltaBatchSize", "Delta batch size", "Delta items buffered before cache flush (50-2000). Hot-reloads.", 50, 2000, PerfOptions.Value.DeltaBatchSize, _perfDeltaBatch),
                ("perf.maxTransientRetries", "Max transient retries", "HTTP transient-error retry count for Graph item fetches (0-10). Hot-reloads.", 0, 10, PerfOptions.Value.MaxTransientRetries, _perfMaxRetries),
                ("perf.healthProbeTimeoutSeconds", "Health probe timeout (sec)", "Graph API health-check probe timeout (1-60). Hot-reloads.", 1, 60, PerfOptions.Value.HealthProbeTimeoutSeconds, _perfHealthProbe),
                ("perf.stalenessThresholdSeconds", "Background task staleness (sec)", "Mark background task stale after N seconds of no heartbeat (30-3600). Hot-reloads.", 30, 3600, (int)PerfOptions.Value.StalenessThresholdSeconds, _perfStaleness),
            };
            foreach (var row in perfRows)
            {
                builder.OpenElement(544, "div");
                builder.AddAttribute(545, "style", "display:flex;flex-direction:column;gap:4px;");
                builder.OpenElement(546, "label");
                builder.AddAttribute(547, "class", "settings-field-label");
                builder.AddContent(548, row.Label);
                builder.CloseElement();
                builder.OpenElement(550, "div");
                builder.AddAttribute(551, "style", "display:flex;align-items:center;gap:8px;");
                builder.OpenElement(552, "input");
                builder.AddAttribute(553, "type", "number");
                builder.AddAttribute(554, "min", row.Min);
                builder.AddAttribute(555, "max", row.Max);
                builder.AddAttribute(556, "class", "settings-input");
                // The value is set one-way from the field, with no binder and no
                // SetUpdatesAttributeName; the typed text goes raw to OnPerfChange.
                builder.AddAttribute(557, "value", row.Current);
                // row is a foreach variable, so each lambda keeps its own key. An event with no
                // value passes null as the text.
                builder.AddAttribute(558, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnPerfChange(row.Key, e.Value?.ToString())));
                builder.AddAttribute(559, "style", "width:120px;");
                builder.CloseElement();
                builder.OpenElement(561, "span");
                builder.AddAttribute(562, "class", "settings-field-hint");
                builder.AddContent(563, "default ");
                // Prints PerfOptions.Value for this option as captured when the rows were built on
                // this render.
                builder.AddContent(564, row.Default);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(566, "span");
                builder.AddAttribute(567, "class", "settings-field-hint");
                builder.AddContent(568, row.Hint);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(569, "div");
            builder.AddAttribute(570, "style", "display:flex;flex-direction:column;gap:4px;");
            builder.AddMarkupContent(571, "<label class=\"settings-field-label\">Job concurrency</label>");
            builder.OpenElement(572, "div");
            builder.AddAttribute(573, "style", "display:flex;align-items:center;gap:8px;");
            builder.OpenElement(574, "input");
            builder.AddAttribute(575, "type", "number");
            builder.AddAttribute(576, "min", "1");
            builder.AddAttribute(577, "max", "32");
            builder.AddAttribute(578, "class", "settings-input");
            builder.AddAttribute(579, "style", "width:120px;");
            // Formatted and parsed with InvariantCulture; the binder stores the parsed number and
            // saves through SaveJobConcurrency.
            builder.AddAttribute(580, "value", BindConverter.FormatValue(_jobConcurrency, CultureInfo.InvariantCulture));
            builder.AddAttribute(581, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _jobConcurrency = value;
                await SaveJobConcurrency();
            }, _jobConcurrency, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(583, "<span class=\"settings-field-hint\">default 5</span>");
            builder.CloseElement();
            builder.AddMarkupContent(585, "<span class=\"settings-field-hint\">Max jobs the worker pool runs at once (e.g. libraries during a tenant scan). Applies immediately.</span>");
            builder.CloseElement();

            builder.OpenElement(587, "div");
            builder.AddAttribute(588, "style", "display:flex;gap:var(--sp-2);margin-top:var(--sp-3);");
            builder.OpenComponent<Button>(589);
            builder.AddComponentParameter(590, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(591, "Size", Button.ButtonSize.Large);
            // ResetPerfDefaults is the one button for the whole performance block, including job
            // concurrency's neighbours above.
            builder.AddComponentParameter(592, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPerfDefaults));
            builder.AddComponentParameter(593, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(594, "Reset to defaults")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_active == "sync")
        {
            // Synced-folder pane: an Add sync action or upsell, then one card per row of _syncs.
            builder.OpenElement(595, "div");
            builder.AddAttribute(596, "class", "settings-section-pane");
            builder.AddMarkupContent(597, "<h3>Synced folders</h3>");
            builder.AddMarkupContent(598, "<p class=\"settings-section-desc\">Folders kept in step with SharePoint. Passes run on each folder's own schedule, and an assistant can work with these too.</p>");

            builder.OpenElement(599, "div");
            builder.AddAttribute(600, "class", "settings-action-row settings-sync-actions");
            // _canAddSync comes from RefreshSyncCapabilitiesAsync; until that has run it is false
            // and the upsell shows instead of the button.
            if (_canAddSync)
            {
                builder.OpenComponent<Button>(601);
                builder.AddComponentParameter(602, "Variant", Button.ButtonVariant.Primary);
                builder.AddComponentParameter(603, "Disabled", _syncBusy);
                builder.AddComponentParameter(604, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddSync));
                builder.AddComponentParameter(605, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(606, "Add sync")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<ProUpsell>(607);
                builder.AddComponentParameter(608, "TestId", "sync-add");
                builder.AddComponentParameter(609, "Label", "More folders");
                builder.AddComponentParameter(610, "Description", "Free keeps one folder in step. Pro syncs as many as you like.");
                // Points at the License tab through the query string that OnParametersSet reads.
                builder.AddComponentParameter(611, "UpgradeRoute", "/settings?tab=license");
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (_syncs.Count == 0)
            {
                builder.AddMarkupContent(612, "<p class=\"settings-section-desc\">Nothing is being synced yet.</p>");
            }
            else
            {
                foreach (var sync in _syncs)
                {
                    builder.OpenElement(613, "div");
                    builder.AddAttribute(614, "class", "settings-sync-card");
                    // The card carries its sync id as a data attribute, so each card in the page
                    // can be told apart by its id.
                    builder.AddAttribute(615, "data-sync-id", sync.SyncId);

                    builder.OpenElement(616, "div");
                    builder.AddAttribute(617, "class", "settings-sync-card-body");
                    builder.OpenElement(618, "div");
                    builder.AddAttribute(619, "class", "settings-sync-card-title");
                    builder.AddContent(620, sync.Scope);
                    builder.CloseElement();
                    builder.OpenElement(622, "div");
                    builder.AddAttribute(623, "class", "settings-sync-card-path");
                    builder.AddAttribute(624, "title", sync.LocalPath);
                    builder.AddContent(625, sync.LocalPath);
                    builder.CloseElement();
                    builder.OpenElement(627, "div");
                    builder.AddAttribute(628, "class", "settings-sync-card-status");
                    builder.AddContent(629, sync.Status);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(631, "div");
                    builder.AddAttribute(632, "class", "settings-action-row");
                    // Open folder appears only when the row has a non-blank local path.
                    if (!string.IsNullOrWhiteSpace(sync.LocalPath))
                    {
                        builder.OpenComponent<Button>(633);
                        builder.AddComponentParameter(634, "Variant", Button.ButtonVariant.Secondary);
                        builder.AddComponentParameter(635, "Class", "settings-sync-open-folder");
                        builder.AddComponentParameter(636, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenSyncFolderAsync(sync)));
                        builder.AddComponentParameter(637, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(638, "Open folder")));
                        builder.CloseComponent();
                    }
                    builder.OpenComponent<Button>(639);
                    builder.AddComponentParameter(640, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(641, "Disabled", _syncBusy);
                    builder.AddComponentParameter(642, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunSyncNow(sync.SyncId)));
                    builder.AddComponentParameter(643, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(644, "Sync now")));
                    builder.CloseComponent();
                    builder.OpenComponent<Button>(646);
                    builder.AddComponentParameter(647, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(648, "Disabled", _syncBusy);
                    builder.AddComponentParameter(649, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSyncEnabled(sync)));
                    // The label follows Enabled: an enabled sync offers Pause, a paused one offers
                    // Resume.
                    builder.AddComponentParameter(650, "ChildContent", (RenderFragment)(content => content.AddContent(651, sync.Enabled ? "Pause" : "Resume")));
                    builder.CloseComponent();
                    builder.OpenComponent<Button>(653);
                    builder.AddComponentParameter(654, "Variant", Button.ButtonVariant.Danger);
                    builder.AddComponentParameter(655, "Disabled", _syncBusy);
                    builder.AddComponentParameter(656, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskRemoveSync(sync)));
                    builder.AddComponentParameter(657, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(658, "Remove")));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        else if (_active == "license")
        {
            builder.OpenElement(659, "div");
            builder.AddAttribute(660, "class", "settings-section-pane");
            builder.AddMarkupContent(661, "<h3>License</h3>");
            builder.AddMarkupContent(662, "<p class=\"settings-section-desc\">FenneRia Explorer is free to use. A Pro license adds syncing more than one folder, sending local changes back up to SharePoint, and letting an assistant act on what it finds rather than only read it.</p>");

            builder.OpenElement(663, "div");
            builder.AddAttribute(664, "class", "settings-row");
            builder.OpenElement(665, "span");
            builder.AddAttribute(666, "class", "settings-row-label");
            builder.AddContent(667, _licenseSummary);
            builder.CloseElement();
            builder.CloseElement();

            // Only FreeTier gets the key field and the purchase buttons; every other status,
            // licensed or in grace included, gets Check again and Deactivate.
            if (_licenseState.Status == FenneRia.Licensing.Common.LicenseStatus.FreeTier)
            {
                builder.OpenElement(668, "div");
                builder.AddAttribute(669, "class", "settings-field-stack");
                builder.AddMarkupContent(670, "<label class=\"settings-field-label\" for=\"license-key\">License key</label>");
                builder.OpenElement(671, "input");
                builder.AddAttribute(672, "id", "license-key");
                builder.AddAttribute(673, "class", "settings-input");
                builder.AddAttribute(674, "placeholder", "paste your key");
                // The key is bound on change, so the Activate button's enabled state updates once
                // the field loses focus or the value is committed.
                builder.AddAttribute(675, "value", BindConverter.FormatValue(_licenseKey));
                builder.AddAttribute(676, "onchange", EventCallback.Factory.CreateBinder(this, value => { _licenseKey = value; }, _licenseKey));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(678, "div");
                builder.AddAttribute(679, "class", "settings-action-row");
                builder.OpenComponent<Button>(680);
                builder.AddComponentParameter(681, "Variant", Button.ButtonVariant.Primary);
                // Disabled while a license call runs or while the key is blank or whitespace.
                builder.AddComponentParameter(682, "Disabled", _licenseBusy || string.IsNullOrWhiteSpace(_licenseKey));
                builder.AddComponentParameter(683, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateLicenseAsync));
                builder.AddComponentParameter(684, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(685, "Activate")));
                builder.CloseComponent();
                builder.OpenComponent<Button>(687);
                builder.AddComponentParameter(688, "Variant", Button.ButtonVariant.Secondary);
                builder.AddComponentParameter(689, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPurchasePage));
                builder.AddComponentParameter(690, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(691, "Get a license")));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(693, "<p class=\"settings-field-hint\">Licenses are bought on fenneria.example and activated here.</p>");

                // The recovery form appears only when the live gate reports key recovery as
                // enabled; it reads LicenseGate.Value rather than the cached _licenseState.
                if (LicenseGate.Value.KeyRecoveryEnabled)
                {
                    builder.OpenElement(694, "section");
                    builder.AddAttribute(695, "id", "license-key-recovery");
                    builder.AddAttribute(696, "class", "settings-subsection");
                    builder.AddMarkupContent(697, "<h3>Lost your key?</h3>");
                    builder.AddMarkupContent(698, "<p class=\"settings-section-desc\">Enter the email address your license was issued to and we'll email the key to that address.</p>");
                    builder.OpenElement(699, "div");
                    builder.AddAttribute(700, "class", "settings-field-stack");
                    builder.AddMarkupContent(701, "<label class=\"settings-field-label\" for=\"license-recover-email\">Email</label>");
                    builder.OpenElement(702, "input");
                    builder.AddAttribute(703, "id", "license-recover-email");
                    builder.AddAttribute(704, "type", "email");
                    builder.AddAttribute(705, "class", "settings-input");
                    builder.AddAttribute(706, "spellcheck", "false");
                    builder.AddAttribute(707, "placeholder", "you@example.com");
                    builder.AddAttribute(708, "disabled", _recoverBusy);
                    builder.AddAttribute(709, "value", BindConverter.FormatValue(_recoverEmail));
                    // Bound on input rather than change, so _recoverEmail holds the text as typed
                    // even if the button is clicked before the field loses focus.
                    builder.AddAttribute(710, "oninput", EventCallback.Factory.CreateBinder(this, value => { _recoverEmail = value; }, _recoverEmail));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(712, "div");
                    builder.AddAttribute(713, "class", "settings-action-row");
                    builder.OpenComponent<Button>(714);
                    builder.AddComponentParameter(715, "Variant", Button.ButtonVariant.Secondary);
                    builder.AddComponentParameter(716, "Class", "settings-license-recover");
                    builder.AddComponentParameter(717, "Disabled", _recoverBusy);
                    builder.AddComponentParameter(718, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RecoverLicenseKeyAsync));
                    builder.AddComponentParameter(719, "ChildContent", (RenderFragment)(content => content.AddContent(720, _recoverBusy ? "Sending…" : "Email my key")));
                    builder.CloseComponent();
                    builder.CloseElement();

                    // The sent message and the error are independent checks, so both can show if
                    // both flags are set.
                    if (_recoverSent)
                    {
                        builder.AddMarkupContent(721, "<p class=\"settings-field-hint settings-license-recover-sent\" role=\"status\">If a FenneRia license is registered to that address, we've emailed the key. Check your inbox.</p>");
                    }
                    if (_recoverError != null)
                    {
                        builder.OpenElement(722, "p");
                        builder.AddAttribute(723, "class", "settings-field-error settings-license-recover-error");
                        builder.AddAttribute(724, "role", "alert");
                        builder.AddContent(725, _recoverError);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(726, "div");
                builder.AddAttribute(727, "class", "settings-action-row");
                builder.OpenComponent<Button>(728);
                builder.AddComponentParameter(729, "Variant", Button.ButtonVariant.Secondary);
                builder.AddComponentParameter(730, "Disabled", _licenseBusy);
                builder.AddComponentParameter(731, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RevalidateLicenseAsync));
                builder.AddComponentParameter(732, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(733, "Check again")));
                builder.CloseComponent();
                builder.OpenComponent<Button>(735);
                builder.AddComponentParameter(736, "Variant", Button.ButtonVariant.Danger);
                builder.AddComponentParameter(737, "Disabled", _licenseBusy);
                builder.AddComponentParameter(738, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeactivateLicenseAsync));
                builder.AddComponentParameter(739, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(740, "Deactivate")));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.AddMarkupContent(741, "<h3>What each plan includes</h3>");
            // The plan comparison sits under both branches, so every status sees it.
            builder.OpenComponent<CapabilityMatrix>(742);
            builder.AddComponentParameter(743, "Capabilities", ExplorerCapabilities.Rows);
            builder.AddComponentParameter(744, "UpgradeHint", MatrixUpgradeHint);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_active == "ai")
        {
            builder.OpenElement(745, "div");
            builder.AddAttribute(746, "class", "settings-section-pane");
            builder.AddMarkupContent(747, "<h3>Programmatic access</h3>");
            builder.AddMarkupContent(748, "<p class=\"settings-section-desc\">FenneRia can answer questions from AI assistants over the Model Context Protocol, using the index it has already built. Assistants reach it through a local connection on this machine only; nothing is exposed to the network.</p>");

            builder.OpenElement(749, "div");
            builder.AddAttribute(750, "class", "settings-row");
            builder.AddAttribute(751, "style", "justify-content:space-between;");
            builder.OpenElement(752, "span");
            builder.AddAttribute(753, "class", "settings-row-label");
            // Prints Enabled or Disabled, a dash, then _connectStatus.
            builder.AddContent(754, _connectMcpEnabled ? "Enabled" : "Disabled");
            builder.AddMarkupContent(755, " — ");
            builder.AddContent(756, _connectStatus);
            builder.CloseElement();
            builder.OpenElement(758, "label");
            builder.AddAttribute(759, "class", "settings-toggle");
            builder.OpenElement(760, "input");
            builder.AddAttribute(761, "type", "checkbox");
            builder.AddAttribute(762, "checked", BindConverter.FormatValue(_connectMcpEnabled));
            builder.AddAttribute(763, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _connectMcpEnabled = value;
                await SaveConnectMcpEnabled();
            }, _connectMcpEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(764, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            // Shown after the MCP toggle has been saved in this page's lifetime, until LoadAsync
            // clears it.
            if (_connectRestartNeeded)
            {
                builder.AddMarkupContent(765, "<p class=\"settings-section-desc\" style=\"margin-top:var(--sp-3);\">Restart FenneRia for this change to take effect.</p>");
            }

            builder.AddMarkupContent(766, "<h3 style=\"margin-top: var(--sp-5);\">Changing your content</h3>");
            builder.AddMarkupContent(767, "<p class=\"settings-section-desc\">When this is off, assistants can search and read but cannot create, rename, move, recycle or upload anything. Tools that would change your content are not offered to them at all, rather than offered and refused.</p>");
            builder.OpenElement(768, "div");
            builder.AddAttribute(769, "class", "settings-row");
            builder.AddAttribute(770, "style", "justify-content:space-between;");
            builder.OpenElement(771, "span");
            builder.AddAttribute(772, "class", "settings-row-label");
            // The label and the checkbox both follow _connectWriteEnabled; the change is saved
            // synchronously through SaveConnectWriteEnabled.
            builder.AddContent(773, _connectWriteEnabled ? "Assistants may change content" : "Read-only");
            builder.CloseElement();
            builder.OpenElement(775, "label");
            builder.AddAttribute(776, "class", "settings-toggle");
            builder.OpenElement(777, "input");
            builder.AddAttribute(778, "type", "checkbox");
            builder.AddAttribute(779, "checked", BindConverter.FormatValue(_connectWriteEnabled));
            builder.AddAttribute(780, "onchange", EventCallback.Factory.CreateBinder(this, value =>
            {
                _connectWriteEnabled = value;
                SaveConnectWriteEnabled();
            }, _connectWriteEnabled));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(781, "<span class=\"settings-toggle-slider\"></span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(783, "<h3 style=\"margin-top: var(--sp-5);\">Workspace folder</h3>");
            builder.AddMarkupContent(784, "<p class=\"settings-section-desc\">The only folder on this computer an assistant can read from or write to. Downloads land here, and uploads come from here. Nothing outside it is reachable.</p>");
            builder.OpenElement(785, "div");
            builder.AddAttribute(786, "class", "settings-field-stack");
            builder.AddMarkupContent(787, "<label class=\"settings-field-label\" for=\"connect-workspace-root\">Folder</label>");
            builder.OpenElement(788, "input");
            builder.AddAttribute(789, "id", "connect-workspace-root");
            builder.AddAttribute(790, "class", "settings-input");
            // Read-only display of the workspace root; it has no change handler.
            builder.AddAttribute(791, "readonly", true);
            builder.AddAttribute(792, "value", _connectWorkspaceRoot);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(794, "<h3 style=\"margin-top: var(--sp-5);\">Connecting an assistant</h3>");
            builder.AddMarkupContent(795, "<p class=\"settings-section-desc\">Add this to your assistant's MCP configuration, then restart it. FenneRia must be running for the assistant to reach it.</p>");
            builder.OpenElement(796, "pre");
            builder.AddAttribute(797, "class", "settings-code-block");
            builder.OpenElement(798, "code");
            // AddContent escapes the snippet, so its braces and quotes show as text inside the
            // code block.
            builder.AddContent(799, _connectConfigSnippet);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(801, "div");
            builder.AddAttribute(802, "class", "settings-row");
            builder.OpenComponent<Button>(803);
            builder.AddComponentParameter(804, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(805, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyConnectConfig));
            builder.AddComponentParameter(806, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(807, "Copy configuration")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_active == "privacy")
        {
            builder.OpenElement(808, "div");
            builder.AddAttribute(809, "class", "settings-section-pane");
            // The privacy pane is delegated to its own component; this page only supplies the
            // data-policy callback.
            builder.OpenComponent<FenneRia.UI.Feedback.Components.PrivacyDiagnosticsSettings>(810);
            builder.AddComponentParameter(811, "OnOpenDataPolicy", EventCallback.Factory.Create(this, OpenDataPolicy));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            // Reached for any _active value without a branch above. The heading uses the matching
            // label from _sections, and a value not in that array leaves the heading empty.
            builder.OpenElement(812, "div");
            builder.AddAttribute(813, "class", "settings-section-pane");
            builder.OpenElement(814, "h3");
            builder.AddContent(815, _sections.FirstOrDefault(s => s.Id == _active)?.Label);
            builder.CloseElement();
            builder.AddMarkupContent(817, "<p class=\"settings-section-desc\">Coming in a follow-up release.</p>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // New group
        builder.OpenComponent<PromptModal>(819);
        // The modals sit outside the tab panel and are built on every render; each IsOpen flag
        // decides whether one shows, so a flag set from any tab opens its dialog.
        builder.AddComponentParameter(820, "IsOpen", _newGroupPromptOpen);
        builder.AddComponentParameter(821, "Title", "New group");
        builder.AddComponentParameter(822, "Body", "Name this group of sites and libraries.");
        builder.AddComponentParameter(823, "Placeholder", "Group name");
        builder.AddComponentParameter(824, "ConfirmLabel", "Create");
        builder.AddComponentParameter(825, "Busy", _busy);
        // ValidateGroupName is passed as a delegate, and the new-group and rename prompts share
        // it.
        builder.AddComponentParameter(826, "Validator", new Func<string, string>(ValidateGroupName));
        builder.AddComponentParameter(827, "OnConfirm", EventCallback.Factory.Create<string>(this, CreateGroupAsync));
        builder.AddComponentParameter(828, "OnCancel", EventCallback.Factory.Create(this, () => { _newGroupPromptOpen = false; }));
        builder.CloseComponent();

        // Rename group
        builder.OpenComponent<PromptModal>(830);
        builder.AddComponentParameter(831, "IsOpen", _renamePromptOpen);
        builder.AddComponentParameter(832, "Title", "Rename group");
        builder.AddComponentParameter(833, "Body", RenameBody);
        builder.AddComponentParameter(834, "Placeholder", "Group name");
        // Pre-fills the prompt with the target's current name, or an empty string while no group
        // is targeted.
        builder.AddComponentParameter(835, "InitialValue", _renameTarget?.Name ?? "");
        builder.AddComponentParameter(836, "ConfirmLabel", "Rename");
        builder.AddComponentParameter(837, "Busy", _busy);
        builder.AddComponentParameter(838, "Validator", new Func<string, string>(ValidateGroupName));
        builder.AddComponentParameter(839, "OnConfirm", EventCallback.Factory.Create<string>(this, RenameGroupAsync));
        builder.AddComponentParameter(840, "OnCancel", EventCallback.Factory.Create(this, () => { _renamePromptOpen = false; }));
        builder.CloseComponent();

        // Delete group
        builder.OpenComponent<ConfirmModal>(842);
        builder.AddComponentParameter(843, "IsOpen", _deleteConfirmOpen);
        builder.AddComponentParameter(844, "Title", "Delete group");
        // A null target leaves an empty pair of quotes in the body.
        builder.AddComponentParameter(845, "Body", "Delete \"" + _deleteTarget?.Name + "\"? Members are removed but the underlying sites and libraries are not affected.");
        builder.AddComponentParameter(846, "ConfirmLabel", "Delete");
        builder.AddComponentParameter(847, "Danger", true);
        builder.AddComponentParameter(848, "Busy", _busy);
        builder.AddComponentParameter(849, "OnConfirm", EventCallback.Factory.Create(this, DeleteGroupAsync));
        builder.AddComponentParameter(850, "OnCancel", EventCallback.Factory.Create(this, () => { _deleteConfirmOpen = false; }));
        builder.CloseComponent();

        // Add sync
        builder.OpenComponent<ModalShell>(852);
        // The Add-sync dialog is a ModalShell with a custom body and footer; closing it only
        // clears _addSyncOpen and keeps the field values for the next opening.
        builder.AddComponentParameter(853, "IsOpen", _addSyncOpen);
        builder.AddComponentParameter(854, "Title", "Add sync");
        builder.AddComponentParameter(855, "OnClose", EventCallback.Factory.Create(this, () => { _addSyncOpen = false; }));
        builder.AddComponentParameter(856, "OnEnter", EventCallback.Factory.Create(this, CreateSyncAsync));
        // The Enter key uses the same condition as the Start syncing button, so a drive id and a
        // local path are both required whichever way the dialog is submitted.
        builder.AddComponentParameter(857, "EnterDisabled", _syncBusy || string.IsNullOrWhiteSpace(_newSyncDriveId) || string.IsNullOrWhiteSpace(_newSyncLocalPath));
        builder.AddComponentParameter(858, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.AddMarkupContent(859, "<p class=\"settings-section-desc\">Pick a library, and optionally one folder inside it. Folders appear here once the library has been indexed; until then the whole library is the only choice.</p>");

            dialog.OpenElement(860, "div");
            dialog.AddAttribute(861, "class", "settings-field-stack");
            dialog.AddMarkupContent(862, "<label class=\"settings-field-label\" for=\"sync-site\">Site</label>");
            dialog.OpenElement(863, "select");
            dialog.AddAttribute(864, "id", "sync-site");
            dialog.AddAttribute(865, "class", "settings-input");
            dialog.AddAttribute(866, "value", BindConverter.FormatValue(_newSyncSiteId));
            // A null choice becomes the empty string before OnSyncSiteChanged runs, so the handler
            // sees "" for the Choose a site… prompt.
            dialog.AddAttribute(867, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _newSyncSiteId = value ?? "";
                await OnSyncSiteChanged();
            }, _newSyncSiteId));
            dialog.SetUpdatesAttributeName("value");
            dialog.OpenElement(868, "option");
            dialog.AddAttribute(869, "value", "");
            dialog.AddMarkupContent(870, "Choose a site…");
            dialog.CloseElement();
            // Site options come from Sites.AllSites, while Library options come from
            // _newSyncLibraries as loaded by ForceRefreshGroupsAsync.
            foreach (var site in Sites.AllSites)
            {
                dialog.OpenElement(871, "option");
                dialog.AddAttribute(872, "value", site.SiteId);
                dialog.AddContent(873, site.SiteName);
                dialog.CloseElement();
            }
            dialog.CloseElement();
            dialog.CloseElement();

            dialog.OpenElement(875, "div");
            dialog.AddAttribute(876, "class", "settings-field-stack");
            dialog.AddMarkupContent(877, "<label class=\"settings-field-label\" for=\"sync-library\">Library</label>");
            dialog.OpenElement(878, "select");
            dialog.AddAttribute(879, "id", "sync-library");
            dialog.AddAttribute(880, "class", "settings-input");
            dialog.AddAttribute(881, "value", BindConverter.FormatValue(_newSyncDriveId));
            dialog.AddAttribute(882, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _newSyncDriveId = value ?? "";
                await OnSyncLibraryChanged();
            }, _newSyncDriveId));
            dialog.SetUpdatesAttributeName("value");
            dialog.OpenElement(883, "option");
            dialog.AddAttribute(884, "value", "");
            dialog.AddMarkupContent(885, "Choose a library…");
            dialog.CloseElement();
            foreach (var library in _newSyncLibraries)
            {
                dialog.OpenElement(886, "option");
                dialog.AddAttribute(887, "value", library.DriveId);
                dialog.AddContent(888, library.LibraryName);
                dialog.CloseElement();
            }
            dialog.CloseElement();
            dialog.CloseElement();

            dialog.OpenElement(890, "div");
            dialog.AddAttribute(891, "class", "settings-field-stack");
            dialog.AddMarkupContent(892, "<label class=\"settings-field-label\" for=\"sync-folder\">Folder</label>");
            dialog.OpenElement(893, "select");
            dialog.AddAttribute(894, "id", "sync-folder");
            dialog.AddAttribute(895, "class", "settings-input");
            dialog.AddAttribute(896, "value", BindConverter.FormatValue(_newSyncFolderId));
            // A null choice becomes the empty string, which is the value of The whole library
            // option.
            dialog.AddAttribute(897, "onchange", EventCallback.Factory.CreateBinder(this, value => { _newSyncFolderId = value ?? ""; }, _newSyncFolderId));
            dialog.SetUpdatesAttributeName("value");
            dialog.OpenElement(898, "option");
            dialog.AddAttribute(899, "value", "");
            dialog.AddContent(900, "The whole library");
            dialog.CloseElement();
            foreach (var folder in _newSyncFolders)
            {
                dialog.OpenElement(901, "option");
                dialog.AddAttribute(902, "value", folder.Id);
                dialog.AddContent(903, folder.Path);
                dialog.CloseElement();
            }
            dialog.CloseElement();
            dialog.CloseElement();

            dialog.OpenElement(905, "div");
            dialog.AddAttribute(906, "class", "settings-field-stack");
            dialog.AddMarkupContent(907, "<label class=\"settings-field-label\" for=\"sync-local\">Local folder</label>");
            dialog.OpenElement(908, "input");
            dialog.AddAttribute(909, "id", "sync-local");
            dialog.AddAttribute(910, "class", "settings-input");
            dialog.AddAttribute(911, "placeholder", "a name, such as governance");
            dialog.AddAttribute(912, "value", BindConverter.FormatValue(_newSyncLocalPath));
            // The local path is a free-text field; the hint after it names the workspace root it
            // is created inside.
            dialog.AddAttribute(913, "onchange", EventCallback.Factory.CreateBinder(this, value => { _newSyncLocalPath = value ?? ""; }, _newSyncLocalPath));
            dialog.SetUpdatesAttributeName("value");
            dialog.CloseElement();
            dialog.OpenElement(915, "span");
            dialog.AddAttribute(916, "class", "settings-field-hint");
            dialog.AddMarkupContent(917, "Created inside ");
            dialog.AddContent(918, _connectWorkspaceRoot);
            dialog.AddMarkupContent(919, ". Nothing outside that folder can be used.");
            dialog.CloseElement();
            dialog.CloseElement();

            dialog.OpenElement(921, "div");
            dialog.AddAttribute(922, "class", "settings-field-stack");
            dialog.AddMarkupContent(923, "<label class=\"settings-field-label\" for=\"sync-direction\">Direction</label>");
            dialog.OpenElement(924, "select");
            dialog.AddAttribute(925, "id", "sync-direction");
            dialog.AddAttribute(926, "class", "settings-input");
            dialog.AddAttribute(927, "value", BindConverter.FormatValue(_newSyncDirection));
            dialog.AddAttribute(928, "onchange", EventCallback.Factory.CreateBinder(this, value => { _newSyncDirection = value ?? ""; }, _newSyncDirection));
            dialog.SetUpdatesAttributeName("value");
            dialog.OpenElement(929, "option");
            dialog.AddAttribute(930, "value", "down");
            dialog.AddMarkupContent(931, "Down only — SharePoint changes come here");
            dialog.CloseElement();
            // The Both ways option exists only while _canSyncBothWays is true; otherwise Down only
            // is the sole choice and the Pro hint appears beneath the select.
            if (_canSyncBothWays)
            {
                dialog.OpenElement(932, "option");
                dialog.AddAttribute(933, "value", "both");
                dialog.AddMarkupContent(934, "Both ways — local changes go back up");
                dialog.CloseElement();
            }
            dialog.CloseElement();
            if (!_canSyncBothWays)
            {
                dialog.AddMarkupContent(935, "<span class=\"settings-field-hint\">Sending local changes back up to SharePoint needs Pro.</span>");
            }
            dialog.CloseElement();

            // Shown when the chosen direction is both and the AI tab's content-changing toggle is
            // off.
            if (_newSyncDirection == "both" && !_connectWriteEnabled)
            {
                dialog.AddMarkupContent(936, "<p class=\"settings-section-desc\" style=\"margin-top:var(--sp-2);\">Uploads are paused: \"Changing your content\" is off in AI &amp; MCP, and a sync pass honours that setting. Downloads still run.</p>");
            }

            dialog.OpenElement(937, "div");
            dialog.AddAttribute(938, "class", "settings-field-stack");
            dialog.AddMarkupContent(939, "<label class=\"settings-field-label\" for=\"sync-interval\">Run every</label>");
            dialog.OpenElement(940, "select");
            dialog.AddAttribute(941, "id", "sync-interval");
            dialog.AddAttribute(942, "class", "settings-input");
            dialog.AddAttribute(943, "value", BindConverter.FormatValue(_newSyncInterval));
            // A null choice becomes the empty string; the listed option values are 0, 15, 60, 360
            // and 1440.
            dialog.AddAttribute(944, "onchange", EventCallback.Factory.CreateBinder(this, value => { _newSyncInterval = value ?? ""; }, _newSyncInterval));
            dialog.SetUpdatesAttributeName("value");
            dialog.OpenElement(945, "option");
            dialog.AddAttribute(946, "value", "0");
            dialog.AddContent(947, "Only when asked");
            dialog.CloseElement();
            dialog.OpenElement(949, "option");
            dialog.AddAttribute(950, "value", "15");
            dialog.AddContent(951, "15 minutes");
            dialog.CloseElement();
            dialog.OpenElement(953, "option");
            dialog.AddAttribute(954, "value", "60");
            dialog.AddContent(955, "Hour");
            dialog.CloseElement();
            dialog.OpenElement(957, "option");
            dialog.AddAttribute(958, "value", "360");
            dialog.AddContent(959, "6 hours");
            dialog.CloseElement();
            dialog.OpenElement(961, "option");
            dialog.AddAttribute(962, "value", "1440");
            dialog.AddContent(963, "Day");
            dialog.CloseElement();
            dialog.CloseElement();
            dialog.CloseElement();
        }));
        builder.AddComponentParameter(964, "FooterContent", (RenderFragment)(footer =>
        {
            footer.OpenComponent<Button>(965);
            footer.AddComponentParameter(966, "Variant", Button.ButtonVariant.Secondary);
            footer.AddComponentParameter(967, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _addSyncOpen = false; }));
            footer.AddComponentParameter(968, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(969, "Cancel")));
            footer.CloseComponent();
            footer.OpenComponent<Button>(971);
            footer.AddComponentParameter(972, "Variant", Button.ButtonVariant.Primary);
            // Same enabling rule as the dialog's EnterDisabled.
            footer.AddComponentParameter(973, "Disabled", _syncBusy || string.IsNullOrWhiteSpace(_newSyncDriveId) || string.IsNullOrWhiteSpace(_newSyncLocalPath));
            footer.AddComponentParameter(974, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateSyncAsync));
            footer.AddComponentParameter(975, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(976, "Start syncing")));
            footer.CloseComponent();
        }));
        builder.CloseComponent();

        // Remove sync
        builder.OpenComponent<ConfirmModal>(978);
        // Confirm runs RemoveSyncAsync for _removeSyncTarget; cancelling only closes the modal and
        // leaves the target set.
        builder.AddComponentParameter(979, "IsOpen", _removeSyncConfirmOpen);
        builder.AddComponentParameter(980, "Title", "Stop syncing this folder?");
        // The body interpolates the target's Scope and LocalPath; a null target leaves both gaps
        // empty.
        builder.AddComponentParameter(981, "Body", $"FenneRia stops keeping \"{_removeSyncTarget?.Scope}\" in step and forgets what it was tracking. The files already in {_removeSyncTarget?.LocalPath} stay on this computer, and nothing in SharePoint is touched.");
        builder.AddComponentParameter(982, "ConfirmLabel", "Stop syncing");
        builder.AddComponentParameter(983, "Danger", true);
        builder.AddComponentParameter(984, "Busy", _syncBusy);
        builder.AddComponentParameter(985, "OnConfirm", EventCallback.Factory.Create(this, RemoveSyncAsync));
        builder.AddComponentParameter(986, "OnCancel", EventCallback.Factory.Create(this, () => { _removeSyncConfirmOpen = false; }));
        builder.CloseComponent();

        // Restart for a pending database move
        builder.OpenComponent<ConfirmModal>(988);
        // Opened by RequestRestartNow only when a pending path exists; the body quotes that path.
        builder.AddComponentParameter(989, "IsOpen", _restartConfirmOpen);
        builder.AddComponentParameter(990, "Title", "Restart now?");
        builder.AddComponentParameter(991, "Body", "FenneRia will restart and move the tenant database to \"" + _dbPendingPath + "\" before sign-in. The app will close and relaunch.");
        builder.AddComponentParameter(992, "ConfirmLabel", "Restart now");
        builder.AddComponentParameter(993, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRestartNow));
        builder.AddComponentParameter(994, "OnCancel", EventCallback.Factory.Create(this, () => { _restartConfirmOpen = false; }));
        builder.CloseComponent();

        // Disable close-all-tabs protection
        builder.OpenComponent<ConfirmModal>(996);
        builder.AddComponentParameter(997, "IsOpen", _disableCloseAllConfirmOpen);
        builder.AddComponentParameter(998, "Title", "Disable tenant tab isolation?");
        builder.AddComponentParameter(999, "ConfirmLabel", "Disable close-all protection");
        builder.AddComponentParameter(1000, "Danger", true);
        // ConfirmDisabled is recomputed on every render from the three flags, so ticking the last
        // box enables the button on the re-render the binder triggers.
        builder.AddComponentParameter(1001, "ConfirmDisabled", !AllTenantGuardrailAcknowledgementsAccepted);
        builder.AddComponentParameter(1002, "OnConfirm", EventCallback.Factory.Create(this, ConfirmDisableCloseAllTabs));
        builder.AddComponentParameter(1003, "OnCancel", EventCallback.Factory.Create(this, CancelDisableCloseAllTabs));
        builder.AddComponentParameter(1004, "BodyContent", (RenderFragment)(body =>
        {
            body.AddMarkupContent(1005, "<p>Disabling this safeguard allows tabs from more than one tenant to remain visible at the same time. Inactive-tenant tabs are muted and cannot load or act on data until their tenant is selected again.</p>");
            body.OpenElement(1006, "div");
            body.AddAttribute(1007, "class", "tenant-guardrail-acknowledgements");

            body.OpenElement(1008, "label");
            body.OpenElement(1009, "input");
            body.AddAttribute(1010, "type", "checkbox");
            body.AddAttribute(1011, "checked", BindConverter.FormatValue(_ackMultipleTenantsVisible));
            // Each binder writes one flag; the event callback then re-renders this component,
            // which refreshes ConfirmDisabled.
            body.AddAttribute(1012, "onchange", EventCallback.Factory.CreateBinder(this, value => { _ackMultipleTenantsVisible = value; }, _ackMultipleTenantsVisible));
            body.SetUpdatesAttributeName("checked");
            body.CloseElement();
            body.AddMarkupContent(1014, "<span>I understand tabs from multiple tenants may remain visible together.</span>");
            body.CloseElement();

            body.OpenElement(1016, "label");
            body.OpenElement(1017, "input");
            body.AddAttribute(1018, "type", "checkbox");
            body.AddAttribute(1019, "checked", BindConverter.FormatValue(_ackInactiveTabsMuted));
            body.AddAttribute(1020, "onchange", EventCallback.Factory.CreateBinder(this, value => { _ackInactiveTabsMuted = value; }, _ackInactiveTabsMuted));
            body.SetUpdatesAttributeName("checked");
            body.CloseElement();
            body.AddMarkupContent(1022, "<span>I understand muted tabs belong to a tenant that is not currently active.</span>");
            body.CloseElement();

            body.OpenElement(1024, "label");
            body.OpenElement(1025, "input");
            body.AddAttribute(1026, "type", "checkbox");
            body.AddAttribute(1027, "checked", BindConverter.FormatValue(_ackVerifyActiveTenant));
            body.AddAttribute(1028, "onchange", EventCallback.Factory.CreateBinder(this, value => { _ackVerifyActiveTenant = value; }, _ackVerifyActiveTenant));
            body.SetUpdatesAttributeName("checked");
            body.CloseElement();
            body.AddMarkupContent(1030, "<span>I will verify the active tenant before viewing or acting on tenant data.</span>");
            body.CloseElement();

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Display-only row built in RefreshSyncsAsync and read by the sync cards, the remove modal and
    /// the list sort. StartedAt is nullable so rows without a recent job can sort last.
    /// </summary>
    private sealed class SyncRow
    {
        public string Direction { get; set; } = "";
        public bool Enabled { get; set; }
        public int Interval { get; set; }
        public string LocalPath { get; set; } = "";
        public string Scope { get; set; } = "";
        /// <summary>
        /// Start time of the matching recent job, or null when the sync's job is not among the
        /// recent ones.
        /// </summary>
        public DateTimeOffset? StartedAt { get; set; }
        public string Status { get; set; } = "";
        public string SyncId { get; set; } = "";
        public string TenantId { get; set; } = "";
    }
}
