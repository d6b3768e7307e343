/*
 * Event handlers and display strings for a settings page, grouped into sync folders, licensing,
 * the assistant connection, window and file-open behaviour, tenant-change tab closure, workspace
 * layout and previews. Most handlers follow one pattern: set a busy flag, call an injected
 * service, report the outcome through a toast, and log any exception instead of rethrowing. The
 * busy flag is reset in a finally block. Each sync action that reaches its service call ends by
 * reloading the rows through LoadSyncsAsync and re-reading the license state, because sync counts
 * feed both the list and the license status line. The handlers that save the connection,
 * close-behaviour and file-open options reload the stored value when the write throws, so the
 * control snaps back to what is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FenneRia.Common.Models.Sync;
using FenneRia.Models;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenneRia.UI;
using Microsoft.Extensions.Options;
using FenneRia.Connect.Core.Policy;
using Microsoft.Extensions.Configuration;
using FenneRia.Connect.Mcp.Hosting;
using FenneRia.Async;
using FenneRia.Shell;
using Serilog;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Pages;

public partial class Settings
{
    /// <summary>
    /// Read only for its purchase link, which OpenPurchasePage opens.
    /// </summary>
    [Inject]
    private IOptions<LicenseGateOptions> LicenseGate { get; set; } = default!;

    /// <summary>
    /// Used here only to open a sync's local folder in the file manager.
    /// </summary>
    [Inject]
    private ILocalFileWriter LocalWriter { get; set; } = default!;

    /// <summary>
    /// Serves feature checks, activation, revalidation, deactivation and key recovery, and is
    /// re-read after every sync change.
    /// </summary>
    [Inject]
    private ILicenseService License { get; set; } = default!;

    /// <summary>
    /// Supplies the folder list for the library chosen in the add-sync modal.
    /// </summary>
    [Inject]
    private IDriveIndexQueryService DriveIndexQuery { get; set; } = default!;

    [Inject]
    private ISyncService Syncs { get; set; } = default!;

    /// <summary>
    /// Its endpoint description and connection count drive the connection status line.
    /// </summary>
    [Inject]
    private IMcpEndpointStatus McpEndpoint { get; set; } = default!;

    /// <summary>
    /// Validates and resolves the local root typed into the add-sync modal before any sync is
    /// created.
    /// </summary>
    [Inject]
    private IConnectWorkspace ConnectWorkspace { get; set; } = default!;

    /// <summary>
    /// Stores the window close choice and supplies the saved value when a save fails.
    /// </summary>
    [Inject]
    private IWindowCloseBehaviorProvider CloseBehavior { get; set; } = default!;

    [Inject]
    private IDesktopShellAdapter Shell { get; set; } = default!;

    #region Syncs
    /// <summary>
    /// Reloads the sync rows — each with the file counts read from its own state store, so a corrupt or
    /// unreadable engine cannot take the rest of the pane down.
    /// </summary>
    private async Task LoadSyncsAsync()
    {
        // The whole rebuild is one try block, so the list is either replaced in full or emptied.
        try
        {
            // Resolve DriveIds to friendly names using the records Sites already loads — no extra queries.
            var libraryNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var library in Sites.AllSites.SelectMany(site => site.Libraries))
            {
                // TryAdd keeps the first name seen when the same drive appears under more than one
                // site, instead of throwing on the duplicate key.
                libraryNames.TryAdd(library.DriveId, library.LibraryName);
            }
            // Disabled definitions are listed too, so paused syncs stay visible. The label falls
            // back in order: the scope folder, then the library name, then the raw drive id when
            // no loaded site knows the drive.
            _syncs = await Syncs.CallAsync(syncs => syncs.GetDefinitions(enabledOnly: false)
                .Select(definition => new SyncRow(
                    definition.SyncId,
                    // Show the folder when the sync only mirrors part of a library; otherwise the library name.
                    !string.IsNullOrEmpty(definition.ScopePath)
                        ? definition.ScopePath
                        : libraryNames.GetValueOrDefault(definition.DriveId) ?? definition.DriveId,
                    definition.LocalPath,
                    definition.Enabled,
                    DescribeSync(definition)))
                .ToList());
        }
        catch (Exception ex)
        {
            // A corrupt or unreadable sync store must not take the rest of the pane down with it.
            Log.Warning(ex, "Failed to load sync definitions for the settings pane");
            // Any exception, including one thrown by DescribeSync for a single definition, lands
            // here and leaves an empty list rather than dropping just one row.
            _syncs = new List<SyncRow>();
        }
    }

    /// <summary>
    /// Builds the one-line summary under a sync row from its definition and its per-state file
    /// counts, joined with " · ". Example: an enabled two-way sync every 15 minutes with 40 files
    /// in step and 2 conflicted reads "every 15 min · both ways · 40 file(s) in step · 2 conflicted
    /// · last run …".
    /// </summary>
    private string DescribeSync(SyncDefinitionRecord definition)
    {
        // States absent from the returned counts read as 0 through GetValueOrDefault.
        var counts = Syncs.CountByState(definition.SyncId);
        var conflicted = counts.GetValueOrDefault(SyncItemState.Conflicted);
        var failed = counts.GetValueOrDefault(SyncItemState.Failed);
        var synced = counts.GetValueOrDefault(SyncItemState.InSync);

        // An enabled sync with an interval of 0 or less shows "on request only". Any direction
        // other than Bidirectional shows "down only". The in-step count is always shown, even at
        // 0.
        var parts = new List<string>
        {
            definition.Enabled
                ? definition.IntervalMinutes > 0 ? $"every {definition.IntervalMinutes} min" : "on request only"
                : "paused",
            definition.Direction == SyncDirection.Bidirectional ? "both ways" : "down only",
            $"{synced} file(s) in step"
        };
        // Conflicted and failed counts are appended only when non-zero, which keeps the line short
        // for healthy syncs.
        if (conflicted > 0)
        {
            parts.Add($"{conflicted} conflicted");
        }
        if (failed > 0)
        {
            parts.Add($"{failed} failed");
        }
        // The last run is formatted with the "g" general short date and time pattern. A definition
        // with no recorded run shows "never run".
        parts.Add(definition.LastSyncUtc is { } last
            ? $"last run {DisplayTime.ToDisplay(last.UtcDateTime):g}"
            : "never run");
        return string.Join(" · ", parts);
    }

    /// <summary>The Free plan allows one folder; adding another needs a paid license.</summary>
    private bool _canAddSync => _syncs.Count == 0 || License.IsFeatureAllowed("sync-multiple-folders");

    /// <summary>
    /// Feature check for the two-way direction choice in the modal.
    /// </summary>
    private bool _canSyncBothWays => License.IsFeatureAllowed("sync-bidirectional");

    /// <summary>
    /// Resets every modal field so a second opening never shows the previous attempt. The direction
    /// and interval are kept as strings because CreateSyncAsync parses them.
    /// </summary>
    private void OpenAddSync()
    {
        _newSyncSiteId = string.Empty;
        _newSyncDriveId = string.Empty;
        _newSyncFolderId = string.Empty;
        _newSyncLocalPath = string.Empty;
        // Anything other than "both" maps to a download-only sync in CreateSyncAsync.
        _newSyncDirection = "down";
        // Parsed by CreateSyncAsync; a value that does not parse becomes 0, which DescribeSync
        // shows as "on request only".
        _newSyncInterval = "60";
        _newSyncLibraries = Array.Empty<LibraryRef>();
        _newSyncFolders = new List<SyncFolderOption>();
        _addSyncOpen = true;
    }

    /// <summary>Library choices follow the site picked in the modal.</summary>
    private async Task OnSyncSiteChanged()
    {
        // Library, folder and folder list belong to the previous site, so they are cleared before
        // the new site's libraries load.
        _newSyncDriveId = string.Empty;
        _newSyncFolderId = string.Empty;
        _newSyncFolders = new List<SyncFolderOption>();
        // Captured before the await so the reply can be matched against the selection that is
        // current when it arrives.
        var siteId = _newSyncSiteId;
        if (string.IsNullOrEmpty(siteId))
        {
            // Clearing the site also empties the library list, with no service call.
            _newSyncLibraries = Array.Empty<LibraryRef>();
            return;
        }

        var libraries = await Sites.CallAsync(s => s.GetLibraries(siteId));
        // Ignore the reply if the selection moved while this was in flight.
        if (_newSyncSiteId == siteId)
        {
            _newSyncLibraries = libraries;
        }
    }

    /// <summary>Folder choices follow the library picked in the modal, from the local index.</summary>
    private async Task OnSyncLibraryChanged()
    {
        // Only the folder choice is cleared up front; the folder list is replaced once the query
        // returns.
        _newSyncFolderId = string.Empty;
        var driveId = _newSyncDriveId;
        if (string.IsNullOrEmpty(driveId))
        {
            _newSyncFolders = new List<SyncFolderOption>();
            return;
        }

        List<SyncFolderOption> folders;
        try
        {
            // Each option's path joins the parent path and name with "/", for example parent
            // "Reports" and name "Q1" give "Reports/Q1". A root folder shows just its name.
            // Options are sorted case-insensitively by that path.
            folders = await DriveIndexQuery.CallAsync(index =>
                index.QueryFolders(driveId)
                    .Select(item => new SyncFolderOption(
                        item.Id,
                        string.IsNullOrEmpty(item.ParentPath) ? item.Name : item.ParentPath + "/" + item.Name))
                    .OrderBy(folder => folder.Path, StringComparer.OrdinalIgnoreCase)
                    .ToList());
        }
        catch (Exception ex)
        {
            // A failed query degrades to an empty folder list, which leaves only the whole-library
            // choice.
            Log.Warning(ex, "Failed to list folders for {DriveId}", driveId);
            folders = new List<SyncFolderOption>();
        }

        // Ignore the reply if the selection moved while this was in flight.
        if (_newSyncDriveId == driveId)
        {
            _newSyncFolders = folders;
        }
    }

    /// <summary>Validates the local root against the workspace, then creates the sync.</summary>
    private async Task CreateSyncAsync()
    {
        // Without a library or a local path the call returns silently, with no toast.
        if (string.IsNullOrWhiteSpace(_newSyncDriveId) || string.IsNullOrWhiteSpace(_newSyncLocalPath))
        {
            return;
        }

        var requestedPath = _newSyncLocalPath.Trim();
        // The path handed to the sync is the resolved one from the workspace, not the text the
        // user typed. The failure reason becomes the toast when one is given.
        var (ok, localPath, error) = await ConnectWorkspace.CallAsync(workspace =>
        {
            var valid = workspace.TryResolve(requestedPath, out var resolved, out var reason);
            return (valid, resolved, reason);
        });
        if (!ok)
        {
            Toasts.Error(error ?? "That local folder cannot be used");
            return;
        }

        // Busy is set only after validation, so a rejected path never flashes the busy state.
        _syncBusy = true;
        try
        {
            // No chosen folder gives an empty scope path, which means the whole library.
            // LoadSyncsAsync then labels the row with the library name.
            var scopePath = _newSyncFolders.FirstOrDefault(f => f.Id == _newSyncFolderId)?.Path ?? string.Empty;
            // Field values are copied into locals before the service call, so the request uses the
            // selections made at click time.
            var driveId = _newSyncDriveId;
            // An empty folder id becomes null rather than an empty string.
            var scopeFolderId = string.IsNullOrEmpty(_newSyncFolderId) ? (string?)null : _newSyncFolderId;
            var direction = _newSyncDirection == "both"
                ? SyncDirection.Bidirectional
                : SyncDirection.Download;
            var intervalMinutes = int.TryParse(_newSyncInterval, out var minutes) ? minutes : 0;
            var siteId = _newSyncSiteId;
            await Syncs.CallAsync(syncs => syncs.CreateDefinition(
                driveId,
                scopeFolderId,
                scopePath,
                localPath,
                direction,
                intervalMinutes,
                siteId));
            // The modal closes and the path and folder are cleared only on success; after a
            // failure the entries stay for another attempt.
            _addSyncOpen = false;
            _newSyncLocalPath = string.Empty;
            _newSyncFolderId = string.Empty;
            Toasts.Info("Syncing started; the first pass runs on the schedule or when asked");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to create a sync for {DriveId}", _newSyncDriveId);
            Toasts.Error("Could not start syncing that folder");
        }
        finally
        {
            // Runs after success and failure alike, so the list and license line always reflect
            // the store.
            _syncBusy = false;
            await LoadSyncsAsync();
            // Creating a sync recounts the licensed resources; refresh the status line with the real count.
            _licenseState = License.GetCurrentState();
        }
    }

    private async Task RunSyncNow(string syncId)
    {
        _syncBusy = true;
        try
        {
            // A null result means no sync with that id was found, which gets its own message
            // instead of an error.
            var started = await Syncs.StartSyncAsync(syncId);
            Toasts.Info(started is not null ? "Sync started" : "That sync no longer exists");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to start sync {SyncId}", syncId);
            Toasts.Error("Could not start the sync");
        }
        finally
        {
            _syncBusy = false;
            await LoadSyncsAsync();
            // The pass may have just licensed a resource; refresh the status line with the real count.
            _licenseState = License.GetCurrentState();
        }
    }

    private async Task ToggleSyncEnabled(SyncRow sync)
    {
        _syncBusy = true;
        try
        {
            // The new state is the opposite of the row's snapshot. The toast below uses the old
            // value, so a row that was enabled reports "paused".
            await Syncs.CallAsync(syncs => syncs.SetEnabled(sync.SyncId, !sync.Enabled));
            Toasts.Info(sync.Enabled ? "Automatic passes paused" : "Automatic passes resumed");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to change sync {SyncId}", sync.SyncId);
            Toasts.Error("Could not change the sync");
        }
        finally
        {
            _syncBusy = false;
            await LoadSyncsAsync();
            _licenseState = License.GetCurrentState();
        }
    }

    /// <summary>
    /// First of two steps: the target is stored and the confirmation dialog opens. RemoveSyncAsync
    /// acts on the stored target after the user confirms.
    /// </summary>
    private void AskRemoveSync(SyncRow sync)
    {
        _removeSyncTarget = sync;
        _removeSyncConfirmOpen = true;
    }

    private async Task RemoveSyncAsync()
    {
        // Copied to a local because the finally block clears the field while the lambda and log
        // still need the row.
        var target = _removeSyncTarget;
        if (target is null)
        {
            return;
        }

        _syncBusy = true;
        try
        {
            // Only the sync goes; the files already downloaded stay on disk.
            await Syncs.CallAsync(syncs => syncs.DeleteDefinition(target.SyncId));
            Toasts.Info("Stopped syncing; the files were left on this computer");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to remove sync {SyncId}", target.SyncId);
            Toasts.Error("Could not stop the sync");
        }
        finally
        {
            _syncBusy = false;
            // The dialog closes and the target is cleared even when deletion failed, so a stale
            // target cannot be removed by accident later.
            _removeSyncConfirmOpen = false;
            _removeSyncTarget = null;
            await LoadSyncsAsync();
            // Removing a sync recounts the licensed resources.
            _licenseState = License.GetCurrentState();
        }
    }
    #endregion

    #region License
    /// <summary>
    /// The customer email is appended only when present. For ActiveLocal the grace deadline is
    /// shown as a local short date, and it is blank when no deadline is set. None and any status
    /// not listed read "Free".
    /// </summary>
    private string _licenseSummary => _licenseState.Status switch
    {
        FenneRia.Licensing.Common.LicenseStatus.Active
            => $"{_licenseState.Tier} — active" + (string.IsNullOrEmpty(_licenseState.CustomerEmail) ? "" : $", {_licenseState.CustomerEmail}"),
        FenneRia.Licensing.Common.LicenseStatus.ActiveLocal
            => $"{_licenseState.Tier} — could not be checked recently; still working until {_licenseState.GraceDeadline?.ToLocalTime():d}",
        FenneRia.Licensing.Common.LicenseStatus.GraceExpired
            => "Expired — back to the free tier",
        FenneRia.Licensing.Common.LicenseStatus.Suspended
            => "Suspended — back to the free tier",
        _ => "Free",
    };

    /// <summary>Validates the entered key against the licensing server and applies the result.</summary>
    private async Task ActivateLicenseAsync()
    {
        _licenseBusy = true;
        try
        {
            // The returned state replaces the current one whatever its status, so a rejected key
            // still updates the status line.
            _licenseState = await License.ActivateAsync(_licenseKey.Trim());
            if (_licenseState.Status == FenneRia.Licensing.Common.LicenseStatus.Active)
            {
                // The key is cleared only on success; after a rejection it stays in the box to be
                // corrected.
                _licenseKey = string.Empty;
                Toasts.Info("License activated");
            }
            else
            {
                Toasts.Error(_licenseState.ErrorMessage ?? "That key could not be activated");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License activation failed");
            Toasts.Error("Could not reach the licensing service");
        }
        finally
        {
            _licenseBusy = false;
        }
    }

    /// <summary>
    /// Asks the licensing service to mail the license key back to the address it was issued to — the
    /// recovery path when a key is lost.
    /// </summary>
    private async Task RecoverLicenseKeyAsync()
    {
        // Re-entry guard: a second click while a request is in flight does nothing.
        if (_recoverBusy)
        {
            return;
        }
        // The previous outcome is cleared before validation, so an old success or error never
        // shows next to a new attempt.
        _recoverSent = false;
        _recoverError = null;

        var email = _recoverEmail.Trim();
        // Only an empty address or one without '@' is rejected locally; anything else is sent to
        // the service to judge.
        if (email.Length == 0 || !email.Contains('@'))
        {
            _recoverError = "Enter the email address your license was issued to.";
            return;
        }

        _recoverBusy = true;
        try
        {
            var result = await License.RecoverLicenseKeyAsync(email);
            if (result.Accepted)
            {
                _recoverSent = true;
            }
            else
            {
                // The service's own error text is preferred and replaced by a generic message only
                // when blank.
                _recoverError = string.IsNullOrWhiteSpace(result.Error)
                    ? "We couldn't process that request. Please try again."
                    : result.Error;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License key recovery request failed");
            _recoverError = "We couldn't reach the licensing service. Please try again.";
        }
        finally
        {
            _recoverBusy = false;
        }
    }

    /// <summary>Opens a sync's local folder in the OS file manager.</summary>
    private async Task OpenSyncFolderAsync(SyncRow row)
    {
        OpenFolderResult result;
        try
        {
            // An exception from the writer is mapped to Failed, so both paths share the same
            // messages below.
            result = await LocalWriter.OpenFolderAsync(row.LocalPath);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open sync folder {Path}", row.LocalPath);
            result = OpenFolderResult.Failed;
        }

        // Only Missing and Failed produce a toast; every other result opens silently.
        switch (result)
        {
            case OpenFolderResult.Missing:
                Toasts.Error("Folder not found: " + row.LocalPath);
                break;
            case OpenFolderResult.Failed:
                Toasts.Error("Couldn't open " + row.LocalPath);
                break;
        }
    }
    #endregion

    #region Account

    /// <summary>Footnote shown when a Free user sits on a paid cell, pointing at where to activate.</summary>
    private string MatrixUpgradeHint => _licenseState.Status == FenneRia.Licensing.Common.LicenseStatus.None
        ? "A paid license unlocks the Pro column — activate one above."
        : "A paid license unlocks the Pro column.";

    /// <summary>Opens the purchase page in the default browser.</summary>
    private async Task OpenPurchasePage()
    {
        // The purchase address comes from the license gate options rather than from this page.
        await UrlLauncher.CallAsync(launcher => launcher.Open(LicenseGate.Value.PurchaseUrl));
    }

    /// <summary>
    /// Forces an on-demand revalidation and refreshes the status — used when the app was offline and is now
    /// back online, so the paid state is restored without waiting out the offline grace window.
    /// </summary>
    private async Task RevalidateLicenseAsync()
    {
        _licenseBusy = true;
        try
        {
            // The state is assigned before the toast, so the message is the summary computed from
            // the revalidated state.
            _licenseState = await License.RevalidateAsync();
            Toasts.Info(_licenseSummary);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License revalidation failed");
            Toasts.Error("Could not reach the licensing service");
        }
        finally
        {
            _licenseBusy = false;
        }
    }

    private async Task DeactivateLicenseAsync()
    {
        _licenseBusy = true;
        try
        {
            // The state returned by the service replaces the current one, so the status line falls
            // back straight away.
            _licenseState = await License.DeactivateAsync();
            Toasts.Info("License released from this machine");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "License deactivation failed");
            Toasts.Error("Could not reach the licensing service");
        }
        finally
        {
            _licenseBusy = false;
        }
    }

    #endregion

    #region Connect

    /// <summary>The status line of the Connect this machine runs — a connection count when listening, otherwise "not listening".</summary>
    private string _connectStatus => McpEndpoint.EndpointDescription is null
        ? "not listening"
        : $"{McpEndpoint.ActiveConnections} assistant(s) connected";

    /// <summary>
    /// The ready-to-paste MCP configuration — written as an object, as every MCP client expects — pointing
    /// at the executable currently running.
    /// </summary>
    private static string BuildConnectConfigSnippet()
    {
        // Backslashes are doubled so a Windows path such as C:\Apps\x.exe becomes C:\\Apps\\x.exe,
        // a valid JSON string literal. A fixed fallback name is used when the process path is
        // unavailable.
        var exe = (Environment.ProcessPath ?? "GALNERIO").Replace("\\", "\\\\");
        // Lines are joined with the platform newline. The server entry launches this executable
        // with the stdio switch.
        return string.Join(Environment.NewLine,
            "{",
            "  \"mcpServers\": {",
            "    \"fenneria\": {",
            "      \"command\": \"" + exe + "\",",
            "      \"args\": [\"--mcp-stdio\"]",
            "    }",
            "  }",
            "}");
    }

    /// <summary>Puts the stdio configuration on the clipboard, where the user can paste it into their assistant.</summary>
    private async Task CopyConnectConfig()
    {
        try
        {
            // Copies the stored snippet field through the browser clipboard API. A rejection from
            // the script side surfaces as an exception and becomes an error toast.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _connectConfigSnippet);
            Toasts.Info("Configuration copied");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to copy the Connect configuration");
            Toasts.Error("Could not copy to the clipboard");
        }
    }

    /// <summary>Hosting is read once at start, so a change is banked for the next launch.</summary>
    private void SaveConnectMcpEnabled()
    {
        try
        {
            // bool.ToString stores "True" or "False". The restart flag is raised only after the
            // write succeeds.
            SettingsRepo.SetInstallation("connectMcpEnabled", _connectMcpEnabled.ToString());
            _connectRestartNeeded = true;
            Toasts.Info("Saved - restart FenneRia to apply");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save the Connect MCP setting");
            // On failure the toggle is reloaded from storage, defaulting to enabled when nothing
            // is stored.
            _connectMcpEnabled = SettingsRepo.GetInstallationBool("connectMcpEnabled", true);
            Toasts.Error("Failed to save setting");
        }
    }

    private void SaveConnectWriteEnabled()
    {
        try
        {
            // Unlike the hosting switch, this save sets no restart flag.
            SettingsRepo.SetInstallation("connectWriteEnabled", _connectWriteEnabled.ToString());
            Toasts.Info(_connectWriteEnabled ? "Assistants may now change content" : "Assistants are now read-only");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save the Connect write setting");
            // Rolls the toggle back to the stored value, defaulting to enabled when nothing is
            // stored.
            _connectWriteEnabled = SettingsRepo.GetInstallationBool("connectWriteEnabled", true);
            Toasts.Error("Failed to save setting");
        }
    }

    #endregion

    #region Behavior

    private void SaveWindowCloseBehavior()
    {
        try
        {
            CloseBehavior.Set(_windowCloseBehavior);
            Toasts.Info("Window close behaviour saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save window close behaviour");
            // Rolls the selection back to the provider's current value so the control matches what
            // is saved.
            _windowCloseBehavior = CloseBehavior.Current;
            Toasts.Error("Failed to save window close behaviour");
        }
    }

    private void SaveExplorerFileOpenMethod()
    {
        try
        {
            // The enum is stored by member name; ReadInstallationEnum parses it back
            // case-insensitively.
            SettingsRepo.SetInstallation("explorerFileOpenMethod", _explorerFileOpenMethod.ToString());
            Toasts.Info("File open method saved");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save Explorer file open method");
            _explorerFileOpenMethod = ReadInstallationEnum("explorerFileOpenMethod", ExplorerFileOpenMethod.Auto);
            Toasts.Error("Failed to save file open method");
        }
    }

    /// <summary>Reads a persisted enum, falling back when the value is missing or no longer a member.</summary>
    private TEnum ReadInstallationEnum<TEnum>(string key, TEnum fallback)
        where TEnum : struct, Enum
    {
        var raw = SettingsRepo.GetInstallation(key);
        // Enum.TryParse accepts numeric strings, so a stored "42" would parse to an undefined
        // value; IsDefined rejects it and the fallback is used. A missing value fails to parse and
        // also falls back.
        return Enum.TryParse<TEnum>(raw, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed)
            ? parsed
            : fallback;
    }

    #endregion

    #region Tenant data

    /// <summary>
    /// Applies the close-all toggle. Turning tenant-change closures off is a deliberate action that must be
    /// confirmed through the guardrail dialog first.
    /// </summary>
    private Task HandleCloseAllTabsChanged(ChangeEventArgs args)
    {
        // Any non-bool value counts as unchecked and so goes down the guarded disable path.
        var enabled = args.Value is bool b && b;

        // Enabling is stored as the lowercase string "true" and takes effect with no dialog.
        if (enabled)
        {
            // Enabling close-all is reversible and requires no guardrail; persist immediately.
            SettingsRepo.SetInstallation("tenantChangeCloseAllTabs", "true");
            _tenantCloseAllTabs = true;
            Toasts.Info("Tenant changes will close all open tabs.");
            return Task.CompletedTask;
        }

        // Disabling requires the explicit acknowledgement dialog. Reset any stale checkboxes first.
        ResetTenantGuardrailAcknowledgements();
        // Disabling changes neither the field nor storage here; both change only in
        // ConfirmDisableCloseAllTabs, so the option stays on while the dialog is open.
        _disableCloseAllConfirmOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>Applies the secondary per-tenant warning preference immediately.</summary>
    private Task HandleWarnBeforeClosingTabsChanged(ChangeEventArgs args)
    {
        var enabled = args.Value is bool b && b;
        SettingsRepo.SetInstallation("tenantChangeWarnBeforeClosingTabs", enabled ? "true" : "false");
        _tenantWarnBeforeClosingTabs = enabled;
        Toasts.Info(enabled
            ? "Tenant-change tab warnings enabled."
            : "Tenant-change tab warnings disabled.");
        return Task.CompletedTask;
    }

    /// <summary>User confirmed the three guardrail checkboxes; record the audit acknowledgement and disable.</summary>
    private async Task ConfirmDisableCloseAllTabs()
    {
        // When the acknowledgement check fails, the call returns with the dialog still open and
        // nothing recorded.
        if (!AllTenantGuardrailAcknowledgementsAccepted)
        {
            return;
        }

        try
        {
            // The current user id is ensured first because the acknowledgement record carries it
            // with the user's email, display name, tenant, app version and a UTC timestamp.
            var userId = await Users.EnsureCurrentUserAsync();
            // Disabling goes through a dedicated repository call that takes the full
            // acknowledgement record, with version 1, rather than through a plain setting write.
            SettingsRepo.DisableTenantChangeTabClosure(new TenantDataGuardrailAcknowledgement(
                userId,
                Auth.UserEmail,
                Auth.UserDisplayName,
                Auth.EffectiveTenantId,
                AppVersion.Current,
                DateTimeOffset.UtcNow,
                AcknowledgementVersion: 1));
            // Local state changes only after the record is stored. On an exception the dialog
            // stays open and the option stays on.
            _tenantCloseAllTabs = false;
            _disableCloseAllConfirmOpen = false;
            ResetTenantGuardrailAcknowledgements();
            Toasts.Info("Close-all protection disabled. Inactive-tenant tabs will remain visible.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to record the tenant data guardrail acknowledgement");
            Toasts.Error("Close-all protection could not be disabled.");
        }
    }

    /// <summary>
    /// Closing the dialog leaves the close-all field untouched, so the protection stays enabled.
    /// </summary>
    private Task CancelDisableCloseAllTabs()
    {
        _disableCloseAllConfirmOpen = false;
        ResetTenantGuardrailAcknowledgements();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called before the dialog opens, after a confirmed disable and on cancel, so the three
    /// checkboxes always start unchecked.
    /// </summary>
    private void ResetTenantGuardrailAcknowledgements()
    {
        _ackMultipleTenantsVisible = false;
        _ackInactiveTabsMuted = false;
        _ackVerifyActiveTenant = false;
    }

    #endregion

    private async Task SetWorkspaceLayout(WorkspaceLayoutMode mode)
    {
        try
        {
            // The layout change is sent as a workspace command; any mode other than Tabbed is
            // reported as single-view.
            await Workspace.ExecuteAsync(new SetWorkspaceLayout(mode));
            Toasts.Info(mode == WorkspaceLayoutMode.Tabbed
                ? "Tabbed workspace enabled"
                : "Single-view workspace enabled");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to change File Manager workspace layout");
            Toasts.Error("Workspace layout could not be changed.");
        }
    }

    #region Preview

    /// <summary>
    /// Keeps the set of preview types that load automatically. Example: from {"All"}, toggling
    /// "PDF" gives {"PDF"}; toggling "PDF" again empties the set, which falls back to {"All"}.
    /// </summary>
    private void TogglePreviewCategory(string category)
    {
        if (category == "All")
        {
            // The "All" chip is mutually exclusive with every other toggle.
            _previewSelectedTypes = new HashSet<string> { "All" };
        }
        else
        {
            _previewSelectedTypes.Remove("All");
            // Add returns false when the category is already present, so the same click that would
            // add it removes it instead.
            if (!_previewSelectedTypes.Add(category))
            {
                _previewSelectedTypes.Remove(category);
            }

            // Never let the set go empty — fall back to "All".
            if (_previewSelectedTypes.Count == 0)
            {
                _previewSelectedTypes.Add("All");
            }
        }

        try
        {
            // "All" is stored as the single word "all"; otherwise the categories are comma-joined
            // in set enumeration order.
            var serialized = _previewSelectedTypes.Contains("All")
                ? "all"
                : string.Join(",", _previewSelectedTypes);
            SettingsRepo.Set("previewAutoLoadTypes", serialized);
            Toasts.Info("Preview types: " + serialized);
        }
        catch (Exception ex)
        {
            // A failed save is only logged; the selection shown stays as toggled and no error
            // toast appears.
            Log.Warning(ex, "Failed to save previewAutoLoadTypes");
        }
    }

    private void SavePreviewMaxSize()
    {
        // Negative entries are clamped to 0, and 0 means no limit.
        _previewMaxSizeMb = Math.Max(0, _previewMaxSizeMb);
        try
        {
            // 0 = no limit
            var bytes = _previewMaxSizeMb * 1024 * 1024;
            // Stored in bytes, so 5 MB is saved as 5 × 1024 × 1024 = 5242880.
            SettingsRepo.Set("previewMaxSizeBytes", bytes.ToString());
            Toasts.Info(_previewMaxSizeMb == 0
                ? "No size limit"
                : $"Max preview size: {_previewMaxSizeMb} MB");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save previewMaxSizeBytes");
            Toasts.Error("Failed to save size limit");
        }
    }
    #endregion

    private void Close()
    {
        // Returns to the root page without reloading the app.
        Nav.NavigateTo("/", forceLoad: false);
    }

    private async Task OpenDataPolicy()
    {
        // The launcher reports success as a bool; a false result is logged with the address and
        // shown as an error.
        var opened = await UrlLauncher.CallAsync(launcher => launcher.Open("https://fenneria.example/privacy"));
        if (!opened)
        {
            Log.Warning("Open data policy failed for {Url}", "https://fenneria.example/privacy");
            Toasts.Error("Could not open the data policy page.");
        }
    }
}
