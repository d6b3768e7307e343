/*
 * Drives the general sections of the Settings page: reading stored preferences, saving edits,
 * managing site groups and their members, scheduling a move of the tenant database folder, and
 * checking for updates. OnInitializedAsync first copies values from SettingsRepo and the injected
 * services into fields. It then picks the starting section from the tab query value and awaits the
 * time-zone, group and sync loads. Each edit handler validates or clamps its input, persists it,
 * and reports the outcome with a toast, logging the exception when a step fails. Group, member and
 * update operations share the _busy flag, so only one of them runs at a time. Folder browsing is
 * guarded by _dbBusy instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenneRia.Async;
using FenneRia.Common;
using FenneRia.Common.Models;
using FenneRia.Models;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.Services.Services.Time;
using FenneRia.State;
using Serilog;

namespace FenneRia.Pages;

public partial class Settings
{
    /// <summary>
    /// True only when all three acknowledgement flags are set.
    /// </summary>
    private bool AllTenantGuardrailAcknowledgementsAccepted =>
        _ackMultipleTenantsVisible && _ackInactiveTabsMuted && _ackVerifyActiveTenant;

    /// <summary>
    /// Prompt text for the rename dialog; it is empty while no group is targeted.
    /// </summary>
    private string? RenameBody =>
        _renameTarget is { } t ? $"Rename group \"{t.Name}\":" : "";

    /// <summary>
    /// All synchronous reads come first and the three loads are awaited in sequence.
    /// _initialLoadComplete is set only after all of them return.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _theme = ThemePolicy.Resolve(SettingsRepo.Get("theme"));
        _explorerInteractionMode = ReadInstallationEnum(
            "explorerInteractionMode",
            ExplorerInteractionMode.Guided);
        _explorerFileOpenMethod = ReadInstallationEnum(
            "explorerFileOpenMethod",
            ExplorerFileOpenMethod.Application);
        _windowCloseBehavior = CloseBehavior.Current;
        // These two flags are read from installation-level settings, and both default to true when
        // nothing is stored.
        _connectMcpEnabled = SettingsRepo.GetInstallationBool("connectMcpEnabled", true);
        _connectWriteEnabled = SettingsRepo.GetInstallationBool("connectWriteEnabled", true);
        _connectWorkspaceRoot = ConnectWorkspace.Root;
        _licenseState = License.GetCurrentState();
        _connectConfigSnippet = BuildConnectConfigSnippet();
        _displayTz = DisplayTime.PreferenceId ?? "";
        _displayTimeFormat = DisplayTime.TimeFormat;
        // Stored values are taken as they are here; the ranges in SaveCacheTtl, SaveDeltaPageSize
        // and SaveJobConcurrency apply only when a value is saved.
        _cacheTtl = SettingsRepo.GetInt("cacheTtlMinutes", 60);
        _deltaPageSize = SettingsRepo.GetInt("deltaPageSize", 500);
        _jobConcurrency = SettingsRepo.GetInt("jobConcurrency", 5);
        // When no guardrail preferences are stored, both tab flags start as true.
        TenantDataGuardrailPreferences guardrails = SettingsRepo.GetTenantDataGuardrails()
            ?? new TenantDataGuardrailPreferences(true, true);
        _tenantCloseAllTabs = guardrails.CloseAllOpenTabs;
        _tenantWarnBeforeClosingTabs = guardrails.WarnBeforeClosingTabs;
        _previewAutoLoad = SettingsRepo.GetBool("previewAutoLoad", true);
        var selectedTypes = SettingsRepo.Get("previewAutoLoadTypes") ?? "all";
        // The value "all", in any case, becomes the single entry "All". Anything else is split on
        // commas with empty entries dropped, so "pdf,,docx" yields a case-insensitive set of pdf
        // and docx.
        _previewSelectedTypes = selectedTypes.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? new HashSet<string> { "All" }
            : new HashSet<string>(selectedTypes.Split(',', StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        // The limit is stored in bytes and shown in whole megabytes using integer division. For
        // example, 5242880 becomes 5 and 1500000 becomes 0. Zero or a negative value also shows as
        // 0.
        var maxSize = SettingsRepo.GetInt("previewMaxSizeBytes", 0);
        _previewMaxSizeMb = maxSize > 0 ? maxSize / (1024 * 1024) : 0;

        _updateState = Updates.CurrentState;
        _autoUpdate = Updates.AutoUpdateEnabled;

        LoadPerfOverrides();
        LoadTenantDbState();

        // Tab is bound as a query parameter (below). If no known section is given we
        // keep the default section.
        var initialId = KnownSection(Tab);
        // KnownSection returns null for a missing or unrecognised tab, and in that case the
        // default _active is kept.
        if (initialId is not null)
        {
            _active = initialId;
        }

        await LoadTimeZonesAsync();
        await ReloadGroupsAsync();
        await LoadSyncsAsync();
        _initialLoadComplete = true;
    }

    /// <summary>
    /// Section id from the <c>?tab=</c> query parameter (e.g. <c>settings?tab=licenses</c> from
    /// the About page). Binding it means deep links + back/forward navigation reach the
    /// page; without this, the URL simply carried a query string the router discarded.
    /// </summary>
    [Parameter]
    [SupplyParameterFromQuery(Name = "tab")]
    public string? Tab { get; set; }

    /// <summary>
    /// The tab value OnParametersSetAsync last acted on. It starts as null, so a null Tab is
    /// skipped on the first pass.
    /// </summary>
    private string? _appliedTab;

    /// <summary>
    /// Blazor runs this after OnInitializedAsync as well. A deep link such as tab=updates therefore
    /// passes through ActivateTab, which starts the lazy release-history load that plain
    /// initialisation does not.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Tab == _appliedTab)
        {
            return; // parameter hasn't changed since the last query-driven navigation
        }

        // The value is recorded before it is validated, so an unknown tab is not looked up again
        // until the query changes.
        _appliedTab = Tab;
        var id = KnownSection(Tab);
        if (id is not null)
        {
            await ActivateTab(id);
        }
    }

    /// <summary>
    /// The match ignores case but returns the Id as spelled in _sections. As a result, later exact
    /// comparisons such as the "updates" check in ActivateTab see the canonical form.
    /// </summary>
    private static string? KnownSection(string? id) =>
        _sections.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase))?.Id;

    private async Task LoadTimeZonesAsync()
    {
        try
        {
            // On failure the list falls back to empty, so the picker shows no zones and the page
            // still loads.
            _timeZones = await DisplayTime
                .CallAsync(static d => d.AvailableZones);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load display time zones");
            _timeZones = Array.Empty<TimeZoneChoice>();
        }
    }

    private void LoadPerfOverrides()
    {
        // The PerfOptions values are the fallbacks for any key that has no stored override, and
        // ResetPerfDefaults relies on them.
        var d = PerfOptions.Value;
        _perfGraphPageSize = SettingsRepo.GetInt("perf.graphPageSize", d.GraphPageSize);
        _perfWorkerCount = SettingsRepo.GetInt("perf.workerCount", d.WorkerCount);
        _perfTransferConcurrency = SettingsRepo.GetInt("perf.transferConcurrency", d.TransferConcurrency);
        _perfBulkTimeout = SettingsRepo.GetInt("perf.bulkTimeoutSeconds", d.BulkTimeoutSeconds);
        _perfBrowseTimeout = SettingsRepo.GetInt("perf.browseTimeoutSeconds", d.BrowseTimeoutSeconds);
        _perfDeltaBatch = SettingsRepo.GetInt("perf.deltaBatchSize", d.DeltaBatchSize);
        _perfMaxRetries = SettingsRepo.GetInt("perf.maxTransientRetries", d.MaxTransientRetries);
        _perfHealthProbe = SettingsRepo.GetInt("perf.healthProbeTimeoutSeconds", d.HealthProbeTimeoutSeconds);
        // The default is cast to int because every perf field is held and stored as an int.
        _perfStaleness = SettingsRepo.GetInt("perf.stalenessThresholdSeconds", (int)d.StalenessThresholdSeconds);
    }

    // Range bounds match the spinner step clamp. The settings page is the only
    // place a human tunes these, so validating here (and again in
    // PerformanceOptions) keeps a stray keystroke from handing an absurd value —
    // e.g. a 2-second Graph page size that wedges sync the next launch.
    private static readonly Dictionary<string, (int Min, int Max)> _perfBounds = new()
    {
        ["perf.graphPageSize"] = (20, PerformanceOptions.MaxGraphPageSize),
        ["perf.workerCount"] = (1, 32),
        ["perf.transferConcurrency"] = (1, 32),
        ["perf.bulkTimeoutSeconds"] = (5, 1800),
        ["perf.browseTimeoutSeconds"] = (3, 600),
        ["perf.deltaBatchSize"] = (1, 1000),
        ["perf.maxTransientRetries"] = (0, 10),
        ["perf.healthProbeTimeoutSeconds"] = (5, 300),
        ["perf.stalenessThresholdSeconds"] = (3600, 7 * 24 * 3600)
    };

    /// <summary>
    /// Input that does not parse as an int is ignored without a message. Keys listed in _perfBounds
    /// are clamped, so "50" for perf.workerCount is stored as 32 and the toast reads "Saved 32.". A
    /// key missing from _perfBounds is stored unclamped.
    /// </summary>
    private void OnPerfChange(string key, string raw)
    {
        if (!int.TryParse(raw, out var value))
        {
            return;
        }

        if (_perfBounds.TryGetValue(key, out var b))
        {
            value = Math.Clamp(value, b.Min, b.Max);
        }

        try
        {
            SettingsRepo.Set(key, value.ToString());
            // Fields are updated only after Set succeeds. A failed save therefore leaves the field
            // at its previous value.
            switch (key)
            {
                case "perf.graphPageSize":         _perfGraphPageSize = value; break;
                case "perf.workerCount":           _perfWorkerCount = value; break;
                case "perf.transferConcurrency":   _perfTransferConcurrency = value; break;
                case "perf.bulkTimeoutSeconds":    _perfBulkTimeout = value; break;
                case "perf.browseTimeoutSeconds":  _perfBrowseTimeout = value; break;
                case "perf.deltaBatchSize":         _perfDeltaBatch = value; break;
                case "perf.maxTransientRetries":    _perfMaxRetries = value; break;
                case "perf.healthProbeTimeoutSeconds": _perfHealthProbe = value; break;
                case "perf.stalenessThresholdSeconds": _perfStaleness = value; break;
            }

            Toasts.Info($"Saved {value}.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save perf setting {Key}", key);
            Toasts.Error("Save failed.");
        }
    }

    /// <summary>
    /// If any read throws, the fields keep their current values and the exception message is shown
    /// as an error status.
    /// </summary>
    private void LoadTenantDbState()
    {
        try
        {
            _dbCurrentPath = SettingsRepo.ResolveTenantDbBasePath();
            _dbIsCustom = SettingsRepo.IsTenantDbPathCustom();
            _dbPendingPath = SettingsRepo.GetPendingTenantDbMigration();
            _dbMigrationError = SettingsRepo.GetTenantDbMigrationError();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load tenant DB state");
            _dbStatus = $"Could not load current path: {ex.Message}";
            _dbStatusIsError = true;
        }
    }

    /// <summary>
    /// Picks a new folder for the tenant database and records it as a pending migration. It does
    /// not move anything; the toast tells the user that the change applies on the next launch or
    /// after a restart.
    /// </summary>
    private async Task BrowseTenantDbFolderAsync()
    {
        if (_dbBusy)
        {
            return;
        }

        _dbStatus = "";
        _dbStatusIsError = false;

        _dbBusy = true;
        try
        {
            string[]? selected = await LocalFiles.ShowOpenFolderDialogAsync(
                "Select Tenant Database Directory", null, false);

            // A null result, an empty array or an empty first path counts as a cancel. The return
            // still runs finally, which clears _dbBusy.
            if (selected is not { Length: > 0 } paths || string.IsNullOrEmpty(paths[0]))
            {
                return; // user cancelled
            }

            // The path is made absolute first, so the UNC check and the comparison with the
            // current path both work on the full form.
            var canonical = Path.GetFullPath(paths[0]);

            // Block UNC paths.
            if (canonical.StartsWith(@"\\") || canonical.StartsWith("//"))
            {
                // Both separator styles are rejected. This exception and the one below are caught
                // further down, and their messages become _dbStatus.
                throw new InvalidOperationException("UNC paths are not allowed.");
            }

            // The existence check runs on the thread pool, so a slow or unreachable drive does not
            // stall the UI.
            var exists = await Task.Run(() => Directory.Exists(canonical));
            if (!exists)
            {
                throw new InvalidOperationException($"Directory does not exist: {canonical}");
            }

            // Paths are compared without regard to case, so choosing the current folder again only
            // shows a note and stores nothing.
            if (string.Equals(canonical, _dbCurrentPath, StringComparison.OrdinalIgnoreCase))
            {
                _dbStatus = "That's already the current location.";
                return;
            }

            SettingsRepo.SetPendingTenantDbMigration(canonical);
            _dbPendingPath = canonical;
            Toasts.Success("Migration scheduled. It applies on next launch, or click Restart Now.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to schedule tenant DB migration");
            _dbStatus = ex.Message;
            _dbStatusIsError = true;
            Toasts.Error("Could not schedule migration.");
        }
        finally
        {
            _dbBusy = false;
            // Rendering is requested explicitly after _dbBusy is reset so the page shows the
            // result on every exit path, including a cancel.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Runs only while a custom path is in effect. Unlike browsing, it does not set _dbBusy; it
    /// only respects the flag.
    /// </summary>
    private async Task ResetTenantDbPathAsync()
    {
        if (_dbBusy || !_dbIsCustom)
        {
            return;
        }

        _dbStatus = "";
        _dbStatusIsError = false;

        try
        {
            // The default location is DataRoot\tenants, made absolute.
            var defaultPath = Path.GetFullPath(Path.Combine(FenneRia.Common.AppIdentity.DataRoot, "tenants"));
            // The folder is created ahead of time so the pending target exists; CreateDirectory
            // does nothing when the folder is already there.
            await Task.Run(() => Directory.CreateDirectory(defaultPath));

            SettingsRepo.SetPendingTenantDbMigration(defaultPath);
            _dbPendingPath = defaultPath;
            Toasts.Success("Reset to default scheduled. It applies on next launch, or click Restart Now.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to schedule reset to default");
            _dbStatus = ex.Message;
            _dbStatusIsError = true;
            Toasts.Error("Could not schedule reset.");
        }
        finally
        {
            StateHasChanged();
        }
    }

    /// <summary>
    /// Restarting takes two steps: this opens the confirmation, and ConfirmRestartNow acts on it.
    /// </summary>
    private void RequestRestartNow()
    {
        _restartConfirmOpen = true;
    }

    private void ConfirmRestartNow()
    {
        _restartConfirmOpen = false;
        // The restart is scheduled 500 ms ahead rather than run inline.
        Restart.ScheduleRestart(TimeSpan.FromMilliseconds(500));
    }

    /// <summary>
    /// Runs synchronously and returns a completed Task so it fits an async handler slot. On failure
    /// the pending path stays displayed.
    /// </summary>
    private Task ClearPendingDbMigrationAsync()
    {
        try
        {
            SettingsRepo.ClearPendingTenantDbMigration();
            _dbPendingPath = null;
            _dbStatus = "Pending migration cleared.";
            _dbStatusIsError = false;
            Toasts.Info("Pending migration cleared.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to clear pending migration");
            _dbStatus = ex.Message;
            _dbStatusIsError = true;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// If clearing fails, the exception is only logged. _dbMigrationError keeps its value, so the
    /// message stays on screen.
    /// </summary>
    private void DismissDbMigrationErrorAsync()
    {
        try
        {
            SettingsRepo.ClearTenantDbMigrationError();
            _dbMigrationError = null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to clear migration error");
        }
    }

    /// <summary>
    /// Writes an empty value for the same nine keys that _perfBounds covers. It then re-reads them
    /// through LoadPerfOverrides, whose fallbacks are the PerfOptions defaults.
    /// </summary>
    private void ResetPerfDefaults()
    {
        try
        {
            string[] keys =
            {
                "perf.graphPageSize", "perf.workerCount", "perf.transferConcurrency",
                "perf.bulkTimeoutSeconds", "perf.browseTimeoutSeconds",
                "perf.deltaBatchSize", "perf.maxTransientRetries",
                "perf.healthProbeTimeoutSeconds", "perf.stalenessThresholdSeconds"
            };
            foreach (var k in keys) SettingsRepo.Set(k, "");
            LoadPerfOverrides();
            Toasts.Info("Performance defaults restored.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to reset perf defaults");
            Toasts.Error("Reset failed.");
        }
    }

    // ---- Groups ----

    private async Task ReloadGroupsAsync()
    {
        // Errors while loading become an empty list. The shared GroupsState reload below still
        // runs in that case.
        try
        {
            _groups = await Groups.CallAsync(static g => g.GetAllWithMembers());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load site groups");
            _groups = new List<SiteGroup>();
        }

        // Keep the shared registry current — anywhere a group's members are
        // projected (Sites page tagging, Dashboard/Sites filters) reads from it.
        await GroupsState.ReloadAsync();
    }

    /// <summary>
    /// Returns null when the name is valid and an error message otherwise. Whitespace-only names
    /// are rejected, and the length check uses the untrimmed value.
    /// </summary>
    private string? ValidateGroupName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "Name required";
        }
        if (value.Length > Groups.MaxNameLength)
        {
            return $"Name must be {Groups.MaxNameLength} characters or fewer";
        }
        return null;
    }

    /// <summary>
    /// A blank name or a busy page just closes the prompt. There is no catch here, so an exception
    /// from Groups.Create leaves the method after finally has reset both flags.
    /// </summary>
    private async Task CreateGroupAsync(string name)
    {
        if (_busy || string.IsNullOrWhiteSpace(name))
        {
            _newGroupPromptOpen = false;
            return;
        }
        _busy = true;
        try
        {
            var newId = await Task.Run(() => Groups.Create(name.Trim()));
            // Groups.Create signals failure with an id of 0, for example when the name is already
            // taken.
            if (newId == 0)
            {
                Toasts.Error("Create failed (name may already exist).");
                return;
            }

            Toasts.Success($"Group '{name}' created.");
            await ReloadGroupsAsync();
        }
        finally
        {
            _busy = false;
            _newGroupPromptOpen = false;
        }
    }

    private void OpenRename(SiteGroup g)
    {
        _renameTarget = g;
        _renamePromptOpen = true;
    }

    private async Task RenameGroupAsync(string newName)
    {
        if (_busy || _renameTarget == null || string.IsNullOrWhiteSpace(newName))
        {
            _renamePromptOpen = false;
            return;
        }
        _busy = true;
        // The id is copied into a local before the work moves to the thread pool, because finally
        // clears _renameTarget.
        var id = _renameTarget.Id;
        try
        {
            // The name is trimmed before it is sent; a false result means the rename was refused.
            var ok = await Task.Run(() => Groups.Rename(id, newName.Trim()));
            if (!ok)
            {
                Toasts.Error("Rename failed (name may already exist).");
                return;
            }

            Toasts.Info("Renamed.");
            await ReloadGroupsAsync();
        }
        finally
        {
            _busy = false;
            _renamePromptOpen = false;
            _renameTarget = null;
        }
    }

    private void OpenDelete(SiteGroup g)
    {
        _deleteTarget = g;
        _deleteConfirmOpen = true;
    }

    private async Task DeleteGroupAsync()
    {
        if (_busy || _deleteTarget == null)
        {
            _deleteConfirmOpen = false;
            return;
        }
        _busy = true;
        // The id is captured in a local for the same reason as in RenameGroupAsync, since finally
        // nulls _deleteTarget.
        var id = _deleteTarget.Id;
        try
        {
            var ok = await Task.Run(() => Groups.Delete(id));
            if (!ok)
            {
                Toasts.Error("Delete failed.");
                return;
            }

            Toasts.Info("Group deleted.");
            await ReloadGroupsAsync();
        }
        finally
        {
            _busy = false;
            _deleteConfirmOpen = false;
            _deleteTarget = null;
        }
    }

    // -- Group drag-to-reorder ----------------------------------------

    private void OnGroupDragStart(long id)
    {
        // Starting a drag clears any hover highlight left from an earlier drag.
        _dragId = id;
        _dragOverId = null;
    }

    private void OnGroupDragOver(long id)
    {
        // Hovering is ignored when no drag is active or the pointer is over the dragged row. It is
        // also ignored over the row already highlighted, which avoids a re-render on every
        // repeated dragover event.
        if (_dragId is null || _dragId == id || _dragOverId == id)
        {
            return;
        }
        _dragOverId = id;
        StateHasChanged(); // live highlight of the target row while dragging
    }

    private void OnGroupDragLeave(long id)
    {
        // The highlight is cleared only when leaving the row that currently holds it. A late leave
        // event from a previous row therefore does not wipe the new highlight.
        if (_dragOverId == id)
        {
            _dragOverId = null;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Drops the dragged group at the target row's position and persists the new
    /// order, then reloads the groups.
    /// </summary>
    private async Task OnGroupDropAsync(long targetId)
    {
        // Drag state is cleared before the early returns, so a drop onto the source row, or while
        // busy, still removes the highlight.
        var sourceId = _dragId;
        _dragId = null;
        _dragOverId = null;
        if (sourceId is not { } srcId || srcId == targetId || _busy)
        {
            return;
        }
        _busy = true;
        try
        {
            // Both indexes refer to the current _groups order; if either group has disappeared,
            // nothing changes.
            var from = _groups.FindIndex(g => g.Id == srcId);
            var to = _groups.FindIndex(g => g.Id == targetId);
            if (from < 0 || to < 0)
            {
                return;
            }

            // Move the dragged row to the target row's position.
            var ordered = _groups.Select(g => g.Id).ToList();
            // The dragged row is removed and then inserted at the target's old index. With
            // [A,B,C,D], dropping A onto C gives [B,C,A,D], so A lands after C. Dropping D onto B
            // gives [A,D,B,C], so D lands before B.
            var moved = ordered[from];
            ordered.RemoveAt(from);
            ordered.Insert(to, moved);

            // The whole id list is sent, and the reload then reads back the stored order.
            await Task.Run(() => Groups.ReorderGroups(ordered));
            await ReloadGroupsAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// direction is added to the index, so -1 moves the group up and +1 moves it down. With
    /// [A,B,C], moving C by +1 gives index 3, which is out of range, so nothing happens.
    /// </summary>
    private async Task MoveGroupAsync(long id, int direction)
    {
        if (_busy)
        {
            return; // reorder in flight; ignore to keep DB and UI consistent
        }
        _busy = true;

        try
        {
            var idx = _groups.FindIndex(g => g.Id == id);
            if (idx < 0)
            {
                return;
            }

            var newIdx = idx + direction;
            if (newIdx < 0 || newIdx >= _groups.Count)
            {
                return;
            }

            var ordered = _groups.Select(g => g.Id).ToList();
            (ordered[idx], ordered[newIdx]) = (ordered[newIdx], ordered[idx]);

            await Task.Run(() => Groups.ReorderGroups(ordered));
            await ReloadGroupsAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task AddMemberAsync(long groupId, ChangeEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The selected option value has the form kind|siteId|driveId. For example, "library|s1|d1"
        // adds drive d1. "site|s1" and "site|s1|" both pass a null drive, and a value without a
        // second part is ignored.
        var raw = e.Value?.ToString();
        if (string.IsNullOrEmpty(raw))
        {
            return;
        }

        var parts = raw.Split('|');
        if (parts.Length < 2)
        {
            return;
        }

        var kind = parts[0];
        var siteId = parts[1];
        var driveId = parts.Length > 2 && !string.IsNullOrEmpty(parts[2]) ? parts[2] : null;

        _busy = true;
        try
        {
            // A member id greater than zero means the member was added.
            var memberId = await Groups.AddMemberAsync(groupId, kind, siteId, driveId);
            if (memberId > 0)
            {
                Toasts.Info("Member added.");
                await ReloadGroupsAsync();
            }
            else
            {
                Toasts.Error("Add member failed.");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RemoveMemberAsync(long groupId, long memberId)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;

        try
        {
            var ok = await Groups.RemoveMemberAsync(groupId, memberId);
            if (ok)
            {
                Toasts.Info("Member removed.");
                await ReloadGroupsAsync();
            }
            else
            {
                Toasts.Error("Remove failed.");
            }
        }
        finally
        {
            _busy = false;
        }
    }

    private string MemberLabel(SiteGroupMember m)
    {
        // The site is looked up in Sites.AllSites without regard to case. If it is not found, the
        // raw SiteId is used as the name.
        var site = Sites.AllSites.FirstOrDefault(s => string.Equals(s.SiteId, m.SiteId, StringComparison.OrdinalIgnoreCase));
        var name = site?.SiteName ?? m.SiteId;
        // Only library members with a DriveId get the " / library name" suffix, and only when that
        // library is found on the site.
        if (m.Kind != "library" || string.IsNullOrEmpty(m.DriveId))
        {
            return name;
        }

        var lib = site?.Libraries.FirstOrDefault(l => string.Equals(l.DriveId, m.DriveId, StringComparison.OrdinalIgnoreCase));
        return lib != null ? $"{name} / {lib.LibraryName}" : name;
    }

    private void SaveAutoUpdate()
    {
        try
        {
            // _autoUpdate is already bound to the toggle. If this assignment fails, the field is
            // not reverted, so the toggle keeps the unsaved state.
            Updates.AutoUpdateEnabled = _autoUpdate;
            Toasts.Info(_autoUpdate ? "Auto-update enabled" : "Auto-update disabled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to toggle auto-update");
            Toasts.Error("Failed to save");
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        // The page is rendered before the await so the busy state is visible while the check runs.
        StateHasChanged();
        try
        {
            // A null result means no newer build is available. CurrentState is read again
            // afterwards because the check can change it.
            var update = await Updates.CheckForUpdatesAsync(CancellationToken.None);
            _updateState = Updates.CurrentState;
            Toasts.Info(update == null ? "Already up to date" : $"Update available: v{update.Version}");

            // Refresh release history after the check so new build is visible in the list.
            _releaseHistoryLoaded = false;
            // The loaded flag is cleared first because LoadReleaseHistoryAsync sets it only on
            // success. A failed refresh therefore leaves it false, and the next visit to the
            // updates section retries.
            await LoadReleaseHistoryAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            Toasts.Error("Update check failed");
        }
        finally
        {
            _busy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Rail click handler. Updates the active section AND rewrites the URL via
    /// <see cref="NavigationManager.NavigateTo(string, bool, bool)"/> with
    /// <c>forceLoad: false</c> so the rail/section sync is preserved across clicks. Combined
    /// with the <c>?tab=</c>-bound parameter, this gives deep-linking from About and a
    /// shareable URL per settings section without a hard page reload.
    /// </summary>
    private async Task SelectTab(string id)
    {
        // The URL is rewritten only when it names a different section, and replace keeps each
        // click out of the history. The resulting parameter change reaches OnParametersSetAsync,
        // which activates the same id again. ActivateTab's guards make that repeat harmless.
        await ActivateTab(id);
        if (!string.Equals(Tab, id, StringComparison.OrdinalIgnoreCase))
        {
            Nav.NavigateTo(Nav.GetUriWithQueryParameter("tab", id), forceLoad: false, replace: true);
        }
    }

    /// <summary>
    /// Shared tab-activation body. Invoked from <see cref="SelectTab"/> (user clicks) and
    /// <see cref="OnParametersSetAsync"/> (query-driven navigation).
    /// </summary>
    private async Task ActivateTab(string id)
    {
        // Release history is fetched lazily, only on the first visit to "updates" and only while
        // no load is already running.
        _active = id;
        if (id == "updates" && !_releaseHistoryLoaded && !_releaseHistoryLoading)
        {
            await LoadReleaseHistoryAsync();
        }
    }

    private async Task LoadReleaseHistoryAsync()
    {
        // Re-entry guard: a second caller returns at once instead of waiting for the running load.
        if (_releaseHistoryLoading)
        {
            return;
        }

        _releaseHistoryLoading = true;
        StateHasChanged();
        try
        {
            // The request is given 15 seconds before its token cancels. A timeout lands in the
            // catch like any other failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            _releaseHistory = await Updates.GetReleaseHistoryAsync(cts.Token);
            _releaseHistoryLoaded = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load release history");
            // _releaseHistoryLoaded stays false on failure, so the history is fetched again later.
            _releaseHistory = Array.Empty<ReleaseHistoryEntry>();
        }
        finally
        {
            _releaseHistoryLoading = false;
            StateHasChanged();
        }
    }

    private async Task SetTheme(string theme)
    {
        // Theme is fixed by the team's settings policy. Ignore selection (including any stale #theme=
        // hash still pointing at a local preference after a policy change).
        if (!ThemePolicy.ThemeSelectionEnabled)
        {
            return;
        }

        // The field is set before saving, so a failed save leaves the new theme shown in the
        // field.
        _theme = theme;
        try
        {
            SettingsRepo.Set("theme", theme);
            // The JS module is imported once and then reused from _themeModule for later calls.
            _themeModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/theme.js");
            await _themeModule.InvokeVoidAsync("applyTheme", theme);
            Toasts.Info("Theme set to " + theme);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save theme");
            Toasts.Error("Failed to save theme");
        }
    }

    private async Task SaveDisplayTz()
    {
        try
        {
            // DisplayTimeService owns time-zone validation and persistence.
            var id = string.IsNullOrEmpty(_displayTz) ? null : _displayTz;
            // An empty selection is passed as null to clear the stored preference. The local copy
            // is what the lambda captures.
            await DisplayTime.CallAsync(d => d.SetPreferenceId(id));
            Toasts.Info("Time zone saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save displayTimeZone");
            Toasts.Error("Failed to save time zone");
        }
    }

    private void SetDisplayTimeFormat(string format)
    {
        // Choosing the format already in use does nothing, which avoids a save and a toast.
        if (_displayTimeFormat == format)
        {
            return;
        }

        try
        {
            DisplayTime.SetTimeFormat(format);
            // The field is read back from DisplayTime rather than copied from format, so it shows
            // the value the service holds.
            _displayTimeFormat = DisplayTime.TimeFormat;
            Toasts.Info("Time format saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save displayTimeFormat");
            Toasts.Error("Failed to save time format");
        }
    }

    private void SaveCacheTtl()
    {
        // The TTL is clamped to 0–1440 minutes, so 2000 is saved as 1440. The clamped value stays
        // in the field even if the save fails.
        _cacheTtl = Math.Clamp(_cacheTtl, 0, 1440);
        try
        {
            SettingsRepo.Set("cacheTtlMinutes", _cacheTtl.ToString());
            Toasts.Info("Cache TTL saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save cacheTtlMinutes");
            Toasts.Error("Failed to save TTL");
        }
    }

    private void SaveDeltaPageSize()
    {
        // The page size is kept between 100 and 5000, so 50 is saved as 100.
        _deltaPageSize = Math.Clamp(_deltaPageSize, 100, 5000);
        try
        {
            SettingsRepo.Set("deltaPageSize", _deltaPageSize.ToString());
            Toasts.Info("Delta page size saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save deltaPageSize");
            Toasts.Error("Failed to save delta page size");
        }
    }

    private async Task SaveJobConcurrency()
    {
        // The value is clamped to 1–32, stored, and then pushed to the running job service. If the
        // push throws, the stored value still holds the new number.
        _jobConcurrency = Math.Clamp(_jobConcurrency, 1, 32);
        try
        {
            SettingsRepo.Set("jobConcurrency", _jobConcurrency.ToString());
            var concurrency = _jobConcurrency;
            await Jobs.CallAsync(j => j.SetJobConcurrency(concurrency));
            Toasts.Info("Job concurrency saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save jobConcurrency");
            Toasts.Error("Failed to save job concurrency");
        }
    }

    private void SavePreviewAutoLoad()
    {
        try
        {
            // The flag is stored as the lowercase text "true" or "false".
            SettingsRepo.Set("previewAutoLoad", _previewAutoLoad ? "true" : "false");
            Toasts.Info(_previewAutoLoad ? "Auto-preview enabled" : "Auto-preview disabled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save previewAutoLoad");
            Toasts.Error("Failed to save preview setting");
        }
    }

    private void SaveExplorerInteractionMode()
    {
        try
        {
            // The enum is stored by its name in installation-level settings.
            SettingsRepo.SetInstallation(
                "explorerInteractionMode",
                _explorerInteractionMode.ToString());
            Toasts.Info("Explorer interaction mode saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save Explorer interaction mode");
            // After a failed save, the field is reloaded from the stored setting, so the selector
            // goes back to the value that is actually persisted.
            _explorerInteractionMode = ReadInstallationEnum(
                "explorerInteractionMode",
                ExplorerInteractionMode.Guided);
            Toasts.Error("Failed to save interaction mode");
        }
    }
}
