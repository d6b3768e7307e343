/*
 * Shows the detail drawer for whichever drive item SelectionState holds, either as a sliding
 * overlay or docked inside a card. Selection change events go through a RenderCoalescer into
 * ApplySelectionAsync. That method resets the per-item fields, starts a thumbnail or CSV preview
 * plus a concurrent duplicate/activity/permission fetch, and drives the open and close animation.
 * Each asynchronous load captures the item identity (and, for details, a generation counter)
 * before awaiting, and publishes only if that identity still matches, so late results from an
 * earlier selection are dropped. Download, rename, delete, copy and open-externally act on the
 * rendered item, while Dispose cancels outstanding work and unhooks the selection event.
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
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Time;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

public partial class FileDetailPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// When true, ApplySelectionAsync sets the drawer open in the same render as the new item, with
    /// no yield before the open class is applied.
    /// </summary>
    [Parameter]
    public bool Docked { get; set; }

    /// <summary>
    /// When non-empty, this id is the owner under which load requests are registered with the
    /// request coordinator; see RequestOwner.
    /// </summary>
    [Parameter]
    public Guid TabId { get; set; }

    [Parameter]
    public bool ShowPanelControls { get; set; }

    /// <summary>
    /// If a handler is bound, CloseDrawer delegates to it instead of clearing the selection itself.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// How long a deselected item stays rendered after _isOpen goes false, so the close transition
    /// plays with the old content still visible.
    /// </summary>
    private const int AnimationMs = 280;

    /// <summary>
    /// Set first in Dispose and checked after awaits so no state write or render follows teardown.
    /// </summary>
    private bool _disposed;

    // Coalesces rapid selection changes (e.g. arrow-key nav) into one render.
    private readonly RenderCoalescer _render;
    /// <summary>
    /// Fixed for the instance's lifetime; used as the request owner whenever TabId is empty.
    /// </summary>
    private readonly Guid _componentRequestId = Guid.NewGuid();

    // Two independent state groups:
    //  - _renderItem tracks whatever Selection.SelectedItem last was, so the
    //    drawer can finish its close animation before disappearing.
    //  - _isOpen drives the .open CSS class — set true on selection (after the
    //    transform has a frame to animate from), false on deselection.
    private bool _isOpen;
    /// <summary>
    /// True while a rename or delete call is in flight; download, rename and delete all refuse to
    /// start while it is set.
    /// </summary>
    private bool _busy;
    private bool _deleteConfirmOpen;
    private bool _renamePromptOpen;
    /// <summary>
    /// Reset to false by every selection change, so a preview never stays open for a different
    /// item.
    /// </summary>
    private bool _previewOpen;

    private DriveItemInfo? _renderItem;
    /// <summary>
    /// Cancels the pending close-animation delay; replaced on each deselection, and cancelled when
    /// a new item is selected or on dispose.
    /// </summary>
    private CancellationTokenSource? _closeCts;
    /// <summary>
    /// Token for the current supplemental detail load; CancelSelectionLoads cancels, disposes and
    /// clears it.
    /// </summary>
    private CancellationTokenSource? _detailsCts;
    /// <summary>
    /// Incremented on every cancel; a load captures it at start and publishes only if it is
    /// unchanged, which tells apart two successive selections of the same item.
    /// </summary>
    private int _detailsGeneration;
    /// <summary>
    /// Drive and item ids the detail results belong to; DuplicatePeers also uses them to leave the
    /// selected file out of the peer list.
    /// </summary>
    private string _detailsDriveId = "";
    private string _detailsItemId = "";
    /// <summary>
    /// Set when OnInitialized seeds a selection; consumed once by the first OnAfterRenderAsync.
    /// </summary>
    private bool _initialDetailsPending;
    private List<ActivityInfo> _activities = new();
    private List<PermissionInfo> _permissions = new();
    private string? _thumbnailUrl;
    /// <summary>
    /// Key of the last thumbnail request (tenant|drive|item|modified time); a repeat with the same
    /// key is skipped, and a result whose key no longer matches is discarded.
    /// </summary>
    private string? _thumbnailLoadedFor;
    /// <summary>
    /// Parsed CSV preview, at most 50 rows of at most 7 cells each; null until loaded.
    /// </summary>
    private List<string[]>? _csvRows;
    private bool _csvTruncated;
    private int _csvTotalRows;
    /// <summary>
    /// Key of the last CSV preview request (drive|item), used the same way as _thumbnailLoadedFor.
    /// </summary>
    private string? _csvLoadedFor;
    private bool _activitiesLoading;
    private bool _permissionsLoading;
    /// <summary>
    /// Error text shown in place of permissions; null means no error.
    /// </summary>
    private string? _permissionsError;

    // Duplicate + metadata state, wired to the index and a real column
    // picker. Tags are session-scoped until the Graph writer lands.
    private DuplicateGroup? _duplicateGroup;
    private bool _duplicatesLoading;
    private string? _duplicatesError;
    /// <summary>
    /// Files of the duplicate group other than the selected one; a file is kept when its drive id
    /// or its item id differs. Empty when no group is loaded.
    /// </summary>
    private IReadOnlyList<DuplicateFile> DuplicatePeers => _duplicateGroup?.Files
        .Where(file => !string.Equals(file.DriveId, _detailsDriveId, StringComparison.Ordinal)
            || !string.Equals(file.Id, _detailsItemId, StringComparison.Ordinal))
        .ToArray()
        ?? Array.Empty<DuplicateFile>();
    /// <summary>
    /// One peer gives "1 other copy"; 1200 peers give "1,200 other copies", with the group
    /// separator taken from the current culture.
    /// </summary>
    private string DuplicateCopyLabel => $"{DuplicatePeers.Count:N0} other {(DuplicatePeers.Count == 1 ? "copy" : "copies")}";
    /// <summary>
    /// Reclaimable bytes are the group size times the extra copies, so a 10 MB group of 3 files
    /// gives 20 MB; Math.Max keeps an empty file list from going negative.
    /// </summary>
    private string DuplicateReclaimableLabel => _duplicateGroup is null ? FileSizeFormatter.FormatAllowZero(0) : FileSizeFormatter.FormatAllowZero(_duplicateGroup.Size * Math.Max(0, _duplicateGroup.Files.Count - 1));

    private bool _metadataEditorOpen;
    /// <summary>
    /// Column names added through the metadata editor; held only in memory and cleared on every
    /// selection change.
    /// </summary>
    private List<string> _metadataColumns = new();
    /// <summary>
    /// Display names of the current library's custom columns, filled each time the editor opens.
    /// </summary>
    private List<string> _availableColumns = new();
    private string _newMetaColumn = "";
    private string _newMetaValue = "";

    public FileDetailPanel()
    {
        // Built in the constructor because a field initializer cannot reference instance methods;
        // InvokeAsync lets ApplySelectionAsync run on the renderer's dispatcher.
        _render = new RenderCoalescer(InvokeAsync, ApplySelectionAsync);
    }

    /// <summary>
    /// Empty when nothing is rendered, so the dialog never shows a stale name.
    /// </summary>
    private string DeleteConfirmBody => _renderItem is { } r
        ? $"Are you sure you want to delete \"{r.Name}\"? It will be sent to the recycle bin."
        : "";

    private string RenameBody => _renderItem is { } r ? $"Rename \"{r.Name}\" to:" : "";

    /// <summary>
    /// Returns an error message, or null when the name is acceptable. Blank or whitespace-only
    /// names fail, any '/' or '\' fails, and a 256-character name fails while a 255-character one
    /// passes.
    /// </summary>
    private static string? ValidateRename(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Name is required";
        if (name.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return "Name cannot contain / or \\";
        if (name.Length > 255)
            return "Name is too long";
        return null;
    }

    protected override void OnInitialized()
    {
        // Removed again in Dispose.
        Selection.OnChange += OnSelectionChanged;

        // Seed synchronously: a selection restored before this component's
        // first render may never raise a change event, so without this the
        // panel would show an empty drawer.
        if (Selection.SelectedItem is { } seed)
        {
            _renderItem = seed;
            // The seeded item is rendered already open on the first render, with no closed frame
            // to animate from.
            _isOpen = true;
            ResetSelectionBoundState(seed);
            // The detail loads are deferred to OnAfterRenderAsync instead of starting here.
            _initialDetailsPending = true;
        }
    }

    // Start the detail loads for a seeded selection only after the first render.
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only on the first render and only when a seed was set; the flag is cleared before
        // loading so the loads start exactly once.
        if (firstRender && _initialDetailsPending && _renderItem is { } seed)
        {
            _initialDetailsPending = false;
            BeginSelectionLoads(seed);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Events only notify the coalescer, so a burst of changes collapses into one
    /// ApplySelectionAsync call that reads whatever the selection is at that moment.
    /// </summary>
    private void OnSelectionChanged() { if (!_disposed) _render.Notify(); }

    /// <summary>
    /// Selecting: shows the new item, resets and reloads its details, then opens the drawer.
    /// Deselecting: cancels loads, closes the drawer and, after AnimationMs, clears the rendered
    /// item.
    /// </summary>
    private async Task ApplySelectionAsync()
    {
        if (_disposed) return;

        var sel = Selection.SelectedItem;
        if (sel is not null)
        {
            // Cancel any pending close-animation timer from a prior deselect.
            _closeCts?.Cancel();
            _closeCts = null;

            // _renderItem must be set before loads start, because IsCurrentSelection compares
            // results against it.
            _renderItem = sel;
            // The reset cancels the previous item's loads and bumps the generation before
            // BeginSelectionLoads captures it.
            ResetSelectionBoundState(sel);
            BeginSelectionLoads(sel);

            // Docked (in-card) mode: no open/close animation, defer nothing.
            _isOpen = Docked;
            StateHasChanged();

            if (!Docked)
            {
                // Hand the closed transform to the compositor before
                // promoting it.
                await Task.Yield();
                // A newer selection or disposal during the yield owns the drawer now, so this call
                // stops without opening.
                if (_disposed || !ReferenceEquals(Selection.SelectedItem, sel)) return;
                _isOpen = true;
                StateHasChanged();
            }
        }
        else
        {
            // Cancelling bumps the generation, so any in-flight result for the deselected item is
            // not applied.
            CancelSelectionLoads();
            _isOpen = false;
            StateHasChanged();

            // Wait out the close animation before we finally unmount; any
            // new selection cancels this timer and re-renders with the new item.
            _closeCts?.Cancel();
            _closeCts = new CancellationTokenSource();
            var token = _closeCts.Token;
            try
            {
                // If a new selection cancels this delay, the method returns without clearing
                // _renderItem.
                await Task.Delay(AnimationMs, token);
            }
            catch (TaskCanceledException)
            {
                return;
            }

            // The token check also covers cancellation that arrives just after the delay
            // completes.
            if (_disposed || token.IsCancellationRequested) return;
            // Clearing _renderItem is what finally removes the drawer content.
            _renderItem = null;
            StateHasChanged();
        }
    }

    private async Task CloseDrawer()
    {
        // Without a bound handler, the clear flows back through OnSelectionChanged and closes the
        // drawer.
        if (OnClose.HasDelegate)
            await OnClose.InvokeAsync();
        else
            Selection.Clear();
    }

    /// <summary>
    /// Either timestamp is enough to show the activity section.
    /// </summary>
    private static bool HasActivity(DriveItemInfo item)
        => item.LastModified.HasValue || item.CreatedDateTime.HasValue;

    // -------------------------------------------------------------------
    // Actions
    // -------------------------------------------------------------------

    // Opens the item's WebUrl externally through IExternalUrlLauncher rather
    // than navigating this window.
    private async Task OpenInSharePoint(DriveItemInfo item)
    {
        // Items without a WebUrl do nothing.
        if (string.IsNullOrEmpty(item.WebUrl)) return;
        var url = item.WebUrl;
        // A false result from the launcher is only logged; no toast is shown.
        if (!await UrlLauncher.CallAsync(launcher => launcher.Open(url)))
            Serilog.Log.Warning("Failed to open WebUrl in shell");
    }

    // Downloads use the same route as the browser context-menu download:
    // IFileTransferService.
    // Single file -> flat-save dialog; folder -> pick a destination root and
    // let the transfer recreate the folder inside it. On any dialog/path failure
    // fall back to ~/Downloads (never lose the download attempt).
    private async Task DownloadAsync(DriveItemInfo item)
    {
        // The transfer uses the current library's drive id, so with no library selected nothing
        // happens.
        if (_busy) return;
        var driveId = AppState.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        // Invalid file-name characters are removed by splitting on them and joining the pieces; on
        // Windows "a:b?.txt" becomes "ab.txt".
        var safeName = string.Concat(item.Name.Split(Path.GetInvalidFileNameChars()));
        var singleFile = !item.IsFolder;
        string? destPath = null;
        string? destDirectory = null;

        try
        {
            // Files go to an exact chosen path; folders go under a chosen directory.
            if (singleFile)
            {
                destPath = await LocalFiles.ShowSaveFileDialogAsync(safeName, null, $"Save {safeName}");
                if (string.IsNullOrEmpty(destPath)) return; // cancelled
            }
            else
            {
                var picked = await LocalFiles.ShowOpenFolderDialogAsync($"Save {safeName} to…", null, false);
                // Only the first picked folder is used.
                destDirectory = picked?.FirstOrDefault();
                if (string.IsNullOrEmpty(destDirectory)) return; // cancelled
            }
        }
        catch (Exception ex)
        {
            // Dialog unavailable on this platform → fall back to ~/Downloads.
            Serilog.Log.Warning(ex, "Save dialog failed, falling back to ~/Downloads");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var dlDir = Path.Combine(home, "Downloads");
            // The existence check runs on the thread pool; if Downloads is missing the home folder
            // itself is used.
            if (!await Task.Run(() => Directory.Exists(dlDir))) dlDir = home;
            destDirectory = dlDir;
            // For a folder only destDirectory is set and destPath stays null.
            if (singleFile) destPath = Path.Combine(dlDir, safeName);
        }

        try
        {
            // A file saved through the dialog sets only destPath, a folder only destDirectory, and
            // the fallback sets the directory and, for a file, the path too.
            await Transfer.StartDownloadAsync(
                driveId,
                new[] { item },
                singleFile,
                destPath,
                destDirectory);
        }
        catch (Exception ex)
        {
            // A failure to start is logged and toasted, and the chosen destination is not kept.
            Serilog.Log.Warning(ex, "Download could not start for {Name}", item.Name);
            Toasts.Error($"Couldn't start download: {item.Name}");
        }
    }

    private async Task CopyPathAsync(DriveItemInfo item)
    {
        // Joined with '/': ParentPath "/Docs" and Name "a.txt" give "/Docs/a.txt", and an empty
        // parent gives just the name.
        var path = string.IsNullOrEmpty(item.ParentPath)
            ? item.Name
            : item.ParentPath + "/" + item.Name;
        await CopyToClipboardAsync(path, "Path copied");
    }

    private async Task CopyLinkAsync(DriveItemInfo item)
    {
        if (string.IsNullOrEmpty(item.WebUrl)) return;
        await CopyToClipboardAsync(item.WebUrl, "Link copied");
    }

    private async Task CopyToClipboardAsync(string text, string successMessage)
    {
        try
        {
            // Writes through the browser clipboard API over JS interop; any exception from that
            // call becomes an error toast.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            Toasts.Info(successMessage);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Clipboard copy failed");
            Toasts.Error("Copy failed");
        }
    }

    private void ShowRenamePrompt()
    {
        // Refused while busy or when nothing is rendered.
        if (_busy || _renderItem is null) return;
        _renamePromptOpen = true;
    }

    private void CancelRenamePrompt()
    {
        _renamePromptOpen = false;
    }

    private async Task RenameAsync(string newName)
    {
        // The item is captured up front, so a selection change during the await does not redirect
        // the success toast.
        var item = _renderItem;
        if (_busy || item is null) return;
        var driveId = AppState.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        // _busy is set and rendered before the request so the action buttons disable for its
        // duration.
        _busy = true;
        StateHasChanged();
        var success = false;
        try
        {
            // CancellationToken.None: neither a selection change nor disposal aborts a rename
            // already sent.
            await DriveService.RenameItemAsync(driveId, item.Id, newName, CancellationToken.None);
            Serilog.Log.Debug("Renamed {Id} to {New}", item.Id, newName);
            _renamePromptOpen = false;
            // The state notification lets listings pick up the new name, and clearing the
            // selection closes the drawer.
            AppState.NotifyStateChanged();
            Selection.Clear();
            success = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Rename failed for {Name}", item.Name);
        }
        finally
        {
            // After disposal neither the flag nor the render is touched.
            if (!_disposed)
            {
                _busy = false;
                StateHasChanged();
            }
        }

        // Emit after teardown so no phantom refreshes follow.
        if (success) Toasts.Success($"Renamed to \"{newName}\"");
        else Toasts.Error("Rename failed");
    }

    private void ShowDeleteConfirm()
    {
        // Refused while busy or when nothing is rendered.
        if (_busy || _renderItem is null) return;
        _deleteConfirmOpen = true;
    }

    private void CancelDeleteConfirm()
    {
        _deleteConfirmOpen = false;
    }

    private async Task DeleteAsync()
    {
        var item = _renderItem;
        // The same guards and busy pattern as RenameAsync; the item captured here supplies the
        // name for the toast.
        if (_busy || item is null) return;
        var driveId = AppState.CurrentLibrary?.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        _busy = true;
        StateHasChanged();
        var success = false;
        try
        {
            // CancellationToken.None: neither a selection change nor disposal aborts a delete
            // already sent.
            await DriveService.DeleteItemAsync(driveId, item.Id, CancellationToken.None);
            Serilog.Log.Debug("Deleted {Name} ({Id})", item.Name, item.Id);
            _deleteConfirmOpen = false;
            Selection.Clear();
            // Clearing the selection closes the drawer; listings refresh
            // from the state change.
            AppState.NotifyStateChanged();
            success = true;
        }
        catch (Exception ex)
        {
            // Row stays in the grid; the failure toast follows below.
            Serilog.Log.Warning(ex, "Delete failed for {Name}", item.Name);
        }
        finally
        {
            if (!_disposed)
            {
                _busy = false;
                StateHasChanged();
            }
        }

        // Emit after teardown so no phantom refreshes follow.
        if (success) Toasts.Success($"Deleted \"{item.Name}\"");
        else Toasts.Error("Delete failed");
    }

    // -------------------------------------------------------------------
    // Presentation helpers (kind → icon tint / label).
    // Class names match the legacy dd-section/dd-header markup.
    // -------------------------------------------------------------------

    private static string GetFileExt(string name)
        => ((name ?? "").Split('.')
            .LastOrDefault()?.ToLowerInvariant()) ?? "";

    /// <summary>
    /// Expects a lowercase extension without the dot, as GetFileExt returns; unlisted extensions
    /// get the default color.
    /// </summary>
    private static string GetFileIconColor(string ext) => ext switch
    {
        "pdf" => "#ef4444",
        "doc" or "docx" => "#2563eb",
        "xls" or "csv" or "xlsx" => "#16a34a",
        "ppt" or "pptx" => "#ea580c",
        "png" or "jpg" or "gif" or "svg" or "jpeg" => "#8b5cf6",
        "mp4" or "mp3" => "#ec4899",
        "zip" or "rar" => "#64748b",
        "json" or "js" => "#f59e0b",
        _ => "#94a3b8",
    };

    /// <summary>
    /// GetFileExt returns the text after the last dot, lowercased, so "archive.tar.gz" gives "gz"
    /// and a dotless "README" yields ".readme File" from the default arm.
    /// </summary>
    private static string GetFileTypeLabel(string name)
    {
        var ext = GetFileExt(name);
        return ext switch
        {
            "pdf" => "PDF Document",
            "doc" or "docx" => "Word Document",
            "xls" or "xlsx" => "Excel Spreadsheet",
            "csv" => "CSV / Data",
            "ppt" or "pptx" => "PowerPoint",
            "txt" => "Plain Text",
            "md" => "Markdown",
            "jpg" or "jpeg" => "JPEG Image",
            "png" => "PNG Image",
            "gif" => "Animated Image",
            "svg" => "Vector Graphic",
            "mp4" or "mov" => "Video",
            "mp3" or "wav" => "Audio",
            "zip" or "rar" => "Archive",
            "json" => "JSON Data",
            "js" => "JavaScript",
            "ts" => "TypeScript",
            "py" => "Python",
            "cs" => "C# Source",
            "sql" => "SQL",
            _ => $".{ext} File",
        };
    }

    // -------------------------------------------------------------------
    // Selection-bound state. Activity/create dates come from DriveItemInfo.
    // Permissions need an extra Graph call; we query lazily on selection
    // change.
    // -------------------------------------------------------------------
    private void ResetSelectionBoundState(DriveItemInfo item)
    {
        // Cancelling first bumps the generation, so any result from the previous item fails
        // IsCurrentSelection.
        CancelSelectionLoads();
        // Items without their own drive id take the current library's; if neither exists the id is
        // empty and the loads below are skipped.
        _detailsDriveId = string.IsNullOrWhiteSpace(item.DriveId)
            ? AppState.CurrentLibrary?.DriveId ?? ""
            : item.DriveId;
        _detailsItemId = item.Id;
        _duplicateGroup = null;
        _duplicatesError = null;
        // Loading flags are preset so spinners show from the first render; folders never load
        // duplicates or permissions, but activities load for folders too.
        _duplicatesLoading = !item.IsFolder && !string.IsNullOrWhiteSpace(_detailsDriveId);
        _activities = new List<ActivityInfo>();
        _activitiesLoading = !string.IsNullOrWhiteSpace(_detailsDriveId);
        _permissions = new List<PermissionInfo>();
        _permissionsError = null;
        _permissionsLoading = !item.IsFolder && !string.IsNullOrWhiteSpace(_detailsDriveId);
        // Clearing the preview keys lets a later reselection of the same item load its preview
        // again.
        _thumbnailLoadedFor = null;
        // Cancels any thumbnail or CSV request still running for the previous item.
        Requests.CancelKind(RequestOwner, "properties-preview");
        _thumbnailUrl = null;
        _metadataColumns = new List<string>();
        _metadataEditorOpen = false;
        _newMetaColumn = "";
        _newMetaValue = "";
        _availableColumns = new List<string>();
        _csvRows = null;
        _csvTruncated = false;
        _csvLoadedFor = null;
        _previewOpen = false;
    }

    // -------------------------------------------------------------------
    // Start the supplemental detail work for the selection immediately and
    // settle the spinners when there is nothing to load.
    // -------------------------------------------------------------------
    private void BeginSelectionLoads(DriveItemInfo item)
    {
        // Preview loading follows the user settings; CSV files get a table preview and every other
        // allowed type a thumbnail request.
        if (ShouldAutoLoadPreview(item))
        {
            if (GetFileExt(item.Name) == "csv")
                _ = LoadCsvPreviewAsync(item);
            else
                _ = LoadThumbnailAsync(item);
        }

        // Ids and generation are captured now and compared with the fields again when results are
        // published.
        var driveId = _detailsDriveId;
        var itemId = _detailsItemId;
        var generation = _detailsGeneration;
        // With no drive or item id there is nothing to fetch, so the spinners are settled and a
        // render is queued without waiting for it.
        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(itemId))
        {
            _duplicatesLoading = false;
            _activitiesLoading = false;
            _permissionsLoading = false;
            _ = InvokeAsync(StateHasChanged);
            return;
        }

        // A fresh source is created here because ResetSelectionBoundState disposed the old one.
        _detailsCts = new CancellationTokenSource();
        // The current library's drive id is passed separately so the duplicate lookup can detect a
        // selection from another drive.
        _ = LoadSelectionDetailsAsync(item, driveId, AppState.CurrentLibrary?.DriveId, itemId, generation, _detailsCts.Token);
    }

    private async Task LoadSelectionDetailsAsync(
        DriveItemInfo item,
        string driveId,
        string? libraryDriveId,
        string itemId,
        int generation,
        CancellationToken cancellationToken)
    {
        try
        {
            // All three loads use this request's token; the request is registered under
            // "properties-details", the kind that CancelSelectionLoads and Dispose cancel.
            using var request = Requests.Begin(RequestOwner, "properties-details", itemId, cancellationToken);
            var ct = request.Token;

            // Independent Graph/index operations may complete in any order, but
            // the panel publishes one coherent result group for the selected
            // item. Fetch the groups concurrently, then publish their union once.
            var duplicateTask = LoadSelectionDuplicateDetailsAsync(item, driveId, libraryDriveId, itemId, ct);
            var activityTask = LoadSelectionActivityDetailsAsync(driveId, itemId, ct);
            var permissionsTask = LoadSelectionPermissionDetailsAsync(item, driveId, itemId, ct);
            // Each sub-load turns its own non-cancellation failure into a fallback result, so one
            // failed group does not discard the others.
            await Task.WhenAll(duplicateTask, activityTask, permissionsTask);
            if (ct.IsCancellationRequested) return;
            // The tasks have already completed; these awaits only unwrap their results.
            var duplicates = await duplicateTask;
            var activities = await activityTask;
            var permissions = await permissionsTask;

            await InvokeAsync(() =>
            {
                // Checked again on the dispatcher because the selection may change between the
                // loads finishing and this callback running.
                if (!IsCurrentSelection(generation, driveId, itemId, ct)) return;
                _duplicateGroup = duplicates.Group;
                _duplicatesError = duplicates.Error;
                _duplicatesLoading = false;
                _activities = activities;
                _activitiesLoading = false;
                _permissions = permissions.Items;
                _permissionsError = permissions.Error;
                _permissionsLoading = false;
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
            // New selection, close, dispose, or tab exit replaced this request.
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Properties supplemental details failed for {ItemId}", itemId);
            await InvokeAsync(() =>
            {
                // The outer token is used here because the request token is out of scope in this
                // handler.
                if (!IsCurrentSelection(generation, driveId, itemId, cancellationToken)) return;
                _duplicatesError ??= "Duplicate information is unavailable.";
                _permissionsError ??= "Failed to load permissions.";
                _duplicatesLoading = false;
                _activitiesLoading = false;
                _permissionsLoading = false;
                StateHasChanged();
            });
        }
    }

    private async Task<DuplicateDetailsResult> LoadSelectionDuplicateDetailsAsync(
        DriveItemInfo item,
        string driveId,
        string? libraryDriveId,
        string itemId,
        CancellationToken ct)
    {
        // Folders get neither duplicate data nor an error.
        if (item.IsFolder)
            return new DuplicateDetailsResult(null, null);
        // An item from a different drive than the current library gets an explanatory message
        // without a query; an empty library id skips this check.
        if (!string.IsNullOrWhiteSpace(libraryDriveId)
            && !string.Equals(libraryDriveId, driveId, StringComparison.Ordinal))
            return new DuplicateDetailsResult(
                null,
                "Duplicate information is unavailable for this selection.");

        try
        {
            // Duplicates come from the local index; remote search results are
            // deliberately kept out of this section.
            var groups = await Task.Run(() => Analysis.QueryDuplicates(driveId, null), ct);
            ct.ThrowIfCancellationRequested();
            // Finds the group containing this exact drive and item id; a null group with no error
            // means the file has no known duplicates.
            var group = (groups ?? new List<DuplicateGroup>()).FirstOrDefault(candidate =>
                candidate.Files.Any(file =>
                    string.Equals(file.DriveId, driveId, StringComparison.Ordinal)
                    && string.Equals(file.Id, itemId, StringComparison.Ordinal)));
            return new DuplicateDetailsResult(group, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to query duplicates for {ItemId}", itemId);
            return new DuplicateDetailsResult(null, "Duplicate information is unavailable.");
        }
    }

    private async Task<List<ActivityInfo>> LoadSelectionActivityDetailsAsync(
        string driveId,
        string itemId,
        CancellationToken ct)
    {
        try
        {
            var result = await Browsing.GetItemActivitiesAsync(driveId, itemId, ct);
            // A null result or any failure yields an empty list, so the activity section shows
            // nothing instead of an error.
            return result ?? new List<ActivityInfo>();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to load activities for {ItemId}", itemId);
            return new List<ActivityInfo>();
        }
    }

    private async Task<PermissionDetailsResult> LoadSelectionPermissionDetailsAsync(
        DriveItemInfo item,
        string driveId,
        string itemId,
        CancellationToken ct)
    {
        // Folders skip the permission lookup and report no error.
        if (item.IsFolder)
            return new PermissionDetailsResult(new List<PermissionInfo>(), null);

        try
        {
            var perms = await Browsing.GetPermissionsAsync(driveId, itemId, ct);
            return new PermissionDetailsResult(perms ?? new List<PermissionInfo>(), null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Failed to load permissions for {ItemId}", itemId);
            return new PermissionDetailsResult(new List<PermissionInfo>(), "Failed to load permissions.");
        }
    }

    /// <summary>
    /// A result counts as current only if the component is alive, its token is uncancelled, the
    /// generation is unchanged, both ids still match and the rendered item has the same id.
    /// </summary>
    private bool IsCurrentSelection(int generation, string driveId, string itemId, CancellationToken ct)
        => !_disposed
            && !ct.IsCancellationRequested
            && generation == _detailsGeneration
            && string.Equals(driveId, _detailsDriveId, StringComparison.Ordinal)
            && string.Equals(itemId, _detailsItemId, StringComparison.Ordinal)
            && _renderItem is { } rendered
            && string.Equals(rendered.Id, itemId, StringComparison.Ordinal);

    private void CancelSelectionLoads()
    {
        // Incremented before cancelling, so any callback racing with this cancel already sees the
        // new generation.
        Interlocked.Increment(ref _detailsGeneration);
        _detailsCts?.Cancel();
        _detailsCts?.Dispose();
        _detailsCts = null;
        Requests.CancelKind(RequestOwner, "properties-details");
    }

    /// <summary>
    /// "edit", "modify", "create" and "upload" (any case) get "accent"; every other value, null
    /// included, gets an empty class.
    /// </summary>
    private static string ActivityDotClass(string? action) => action?.ToLowerInvariant() switch
    {
        "edit" or "modify" => "accent",
        "create" or "upload" => "accent",
        "move" or "rename" => "",
        "delete" => "",
        _ => "",
    };

    // Load thumbnail for the selected item. Only thumbnail URLs are fetched;
    // no file bytes are transferred.
    private async Task LoadThumbnailAsync(DriveItemInfo item)
    {
        // Folders have no thumbnail.
        if (item.IsFolder) return;

        // The tenant comes from the active workspace tab when a WorkspaceStore is registered and
        // has one; otherwise it is empty.
        var tenantId = (ServiceProvider.GetService(typeof(WorkspaceStore)) as WorkspaceStore)
            ?.ActiveTab?.Identity.TenantId ?? "";
        // The modification time in round-trip UTC form is part of the key, so an edited file gets
        // a new thumbnail; a missing time becomes "unknown".
        var modifiedToken = item.LastModified?.ToUniversalTime().ToString("O") ?? "unknown";
        var cacheKey = new WorkspaceThumbnailCache.ThumbnailCacheKey(
            tenantId,
            item.DriveId,
            item.Id,
            modifiedToken);
        // The same four parts joined with '|' form the guard key for repeat requests.
        var key = string.Join('|', tenantId, item.DriveId, item.Id, modifiedToken);
        if (key == _thumbnailLoadedFor) return;
        _thumbnailLoadedFor = key;

        // Registered under "properties-preview" so ResetSelectionBoundState and Dispose can cancel
        // it; the default token means only the coordinator cancels it.
        using var request = Requests.Begin(RequestOwner, "properties-preview", item.Id, default);
        var ct = request.Token;
        try
        {
            // The cache is used only when the item has a modification time, because otherwise
            // every version would share the "unknown" key; without it the URLs are fetched
            // directly.
            var cache = item.LastModified.HasValue
                ? ServiceProvider.GetService(typeof(WorkspaceThumbnailCache)) as WorkspaceThumbnailCache
                : null;
            // Both branches convert the three-part result from DriveService into ThumbnailUrls, or
            // null when it returns none.
            var thumbnails = cache is null
                ? await DriveService.GetThumbnailUrlsAsync(item.DriveId, item.Id, ct) is { } direct
                    ? new WorkspaceThumbnailCache.ThumbnailUrls(direct.Item1, direct.Item2, direct.Item3)
                    : null
                : await cache.GetOrLoadAsync(cacheKey, async token =>
                      await DriveService.GetThumbnailUrlsAsync(item.DriveId, item.Id, token) is { } urls
                          ? new WorkspaceThumbnailCache.ThumbnailUrls(urls.Item1, urls.Item2, urls.Item3)
                          : null, ct);
            // The result is dropped if the component was disposed, the request was cancelled or a
            // newer item changed the key.
            if (_disposed || ct.IsCancellationRequested || _thumbnailLoadedFor != key) return;
            // Prefer the medium thumbnail; fall back to small, or to null if
            // neither is available.
            _thumbnailUrl = thumbnails?.Medium ?? thumbnails?.Small;
            // A render is requested only when there is a URL to show.
            if (_thumbnailUrl is not null)
                await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Selection/display changed; drop this preview result.
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Thumbnail load failed for {ItemId}", item.Id);
        }
    }

    private async Task ToggleMetadataEditor()
    {
        _metadataEditorOpen = !_metadataEditorOpen;
        // Columns are reloaded every time the editor opens.
        if (_metadataEditorOpen)
            await LoadAvailableColumnsAsync();
    }

    private async Task LoadAvailableColumnsAsync()
    {
        var driveId = AppState.CurrentLibrary?.DriveId;
        // Without a current library the column list keeps its previous contents.
        if (string.IsNullOrEmpty(driveId)) return;

        try
        {
            // Only custom columns are offered, named by display name or, failing that, by column
            // name.
            var cols = await DriveIndex.CallAsync(index => index.GetListColumns(driveId));
            _availableColumns = cols
                .Where(c => c.IsCustom)
                .Select(c => c.DisplayName ?? c.ColumnName)
                .ToList();
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "Failed to load columns for metadata editor");
        }
    }

    /// <summary>
    /// Adds the column name once, clears the inputs and closes the editor; the value appears only
    /// in the toast and is not stored. An empty column name does nothing.
    /// </summary>
    private void SaveMetadataAsync()
    {
        if (string.IsNullOrEmpty(_newMetaColumn)) return;

        if (!_metadataColumns.Contains(_newMetaColumn))
            _metadataColumns.Add(_newMetaColumn);

        var saved = _newMetaColumn;
        var value = _newMetaValue;
        _newMetaColumn = "";
        _newMetaValue = "";
        _metadataEditorOpen = false;
        Toasts.Info(string.IsNullOrEmpty(value)
            ? $"Added \"{saved}\" tag"
            : $"Added \"{saved}: {value}\" (local only — Graph write coming soon)");
    }

    // Preview settings from user config
    private bool ShouldAutoLoadPreview(DriveItemInfo item)
    {
        // Auto-load can be switched off; a size limit of zero or less means no limit, so a limit
        // of 1000000 skips a 1500000-byte file.
        if (!SettingsRepo.GetBool("previewAutoLoad", true)) return false;
        int maxSize = SettingsRepo.GetInt("previewMaxSizeBytes", 0);
        if (maxSize > 0 && item.Size > maxSize) return false;

        // The setting is "all" or a comma list of categories; "images, csv" allows png and csv but
        // not json, and unknown categories match nothing.
        var types = SettingsRepo.Get("previewAutoLoadTypes") ?? "all";
        if (types.Equals("all", StringComparison.OrdinalIgnoreCase)) return true;

        var ext = GetFileExt(item.Name).ToLowerInvariant();
        var allowed = types.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var category in allowed)
        {
            var cat = category.Trim().ToLowerInvariant();
            string[] extensions = cat switch
            {
                "images" => ["png", "jpg", "jpeg", "gif", "webp", "bmp", "svg", "ico", "tiff", "tif", "avif"],
                "csv" => ["csv"],
                "code" => ["js", "ts", "jsx", "tsx", "py", "rb", "go", "rs", "java", "kt", "swift", "cs", "c", "cpp", "h", "sql"],
                "config" => ["json", "xml", "yml", "yaml", "toml", "ini", "cfg", "conf", "env"],
                "text" => ["txt", "log", "md", "markdown"],
                _ => Array.Empty<string>()
            };
            if (extensions.Contains(ext)) return true;
        }
        return false;
    }

    private async Task LoadCsvPreviewAsync(DriveItemInfo item)
    {
        // The guard key is set before the first await, so a second call for the same item is
        // skipped while this one runs.
        var key = item.DriveId + "|" + item.Id;
        if (key == _csvLoadedFor) return;
        _csvLoadedFor = key;

        // The current library's drive is preferred over the item's own drive id.
        var driveId = AppState.CurrentLibrary?.DriveId ?? item.DriveId;
        if (string.IsNullOrEmpty(driveId)) return;

        using var request = Requests.Begin(RequestOwner, "properties-preview", item.Id, default);
        var ct = request.Token;

        try
        {
            using var stream = await DriveService.GetItemContentAsync(driveId, item.Id, ct);
            // A null stream leaves no preview.
            if (stream is null || _disposed || ct.IsCancellationRequested || _csvLoadedFor != key) return;

            // UTF-8 with byte-order-mark detection, so a UTF-16 file with a BOM is still decoded.
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
            var rows = new List<string[]>();
            const int maxRows = 50;
            const int maxCols = 7;
            int totalLines = 0;
            string? line;

            // Every line is read so the total can be counted, but only the first 50 are parsed.
            while ((line = await reader.ReadLineAsync(ct)) is not null)
            {
                totalLines++;
                if (rows.Count >= maxRows) continue;

                var cells = ParseCsvLine(line);
                // A row of 10 cells keeps its first 7.
                if (cells.Length > maxCols)
                    cells = cells[..maxCols]; // truncate columns

                rows.Add(cells);
            }

            if (_disposed || ct.IsCancellationRequested || _csvLoadedFor != key) return;
            _csvRows = rows;
            // For 120 lines the preview holds 50 rows, is marked truncated and _csvTotalRows is
            // 70, the number of lines not shown.
            _csvTruncated = totalLines > maxRows;
            _csvTotalRows = totalLines - maxRows;
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Selection/display changed; drop this preview result.
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug(ex, "CSV preview load failed for {ItemId}", item.Id);
        }
    }

    // Simple CSV line parser that handles quoted fields with embedded commas
    private static string[] ParseCsvLine(string line)
    {
        // Splits one line on commas outside quotes; quote characters are not kept, so a,"b,c","say
        // ""hi""" gives a | b,c | say "hi". An empty line gives one empty cell.
        var cells = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // A doubled quote is an escape only inside a quoted field; elsewhere each quote
                // just toggles the quoted state.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // Escaped quote ("" → ")
                    current.Append('"');
                    i++; // skip next quote
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last cell is added after the loop, so "a,b," yields three cells, the last one empty.
        cells.Add(current.ToString());
        return cells.ToArray();
    }

    /// <summary>
    /// The file counts as previewable whenever the preview modal knows a kind for it.
    /// </summary>
    private static bool IsPreviewable(DriveItemInfo item)
        => FilePreviewModal.KindFor(item) != FilePreviewModal.PreviewKind.Unsupported;

    private void OpenPreview()
    {
        // Folders never open the preview.
        if (_renderItem is null || _renderItem.IsFolder) return;
        _previewOpen = true;
    }

    private void ClosePreview()
    {
        _previewOpen = false;
    }

    public void Dispose()
    {
        _disposed = true;     // set first — pending awaits check this before more renders
        // Stops a pending close delay so it cannot clear _renderItem later.
        _closeCts?.Cancel();
        _closeCts?.Dispose();
        // Bumps the generation and cancels the detail request, so loads still running cannot
        // publish.
        CancelSelectionLoads();
        Requests.CancelKind(RequestOwner, "properties-preview");
        // Unsubscribing stops later selection changes from reaching this instance.
        Selection.OnChange -= OnSelectionChanged;
        // Disposing the coalescer drops any queued ApplySelectionAsync run.
        _render.Dispose();    // cancel pending coalescing work before the drawer tears down
    }

    // Docked callers pass their workspace TabId; otherwise one owner id fixed
    // for the component's lifetime is used.
    private Guid RequestOwner => TabId == Guid.Empty ? _componentRequestId : TabId;

    /// <summary>
    /// Used for optional lookups of WorkspaceStore and WorkspaceThumbnailCache; GetService returns
    /// null when a type is not registered, and both call sites handle that.
    /// </summary>
    [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = default!;
    [Inject] private IDisplayTimeService DisplayTime { get; set; } = default!;
    [Inject] private ISettingsService SettingsRepo { get; set; } = default!;
    [Inject] private IAnalysisService Analysis { get; set; } = default!;
    [Inject] private IExternalUrlLauncher UrlLauncher { get; set; } = default!;
    [Inject] private IDriveIndexQueryService DriveIndex { get; set; } = default!;
    [Inject] private LocalFileService LocalFiles { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IFileTransferService Transfer { get; set; } = default!;
    [Inject] private IGraphBrowsingService Browsing { get; set; } = default!;
    [Inject] private IGraphDriveService DriveService { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;
    [Inject] private SelectionState Selection { get; set; } = default!;
    /// <summary>
    /// Each result carries its data plus optional error text, so one group's failure still lets the
    /// other groups publish.
    /// </summary>
    private sealed record DuplicateDetailsResult(DuplicateGroup? Group, string? Error);

    private sealed record PermissionDetailsResult(List<PermissionInfo> Items, string? Error);
}
