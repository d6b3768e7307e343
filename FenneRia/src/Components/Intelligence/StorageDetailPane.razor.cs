/*
 * Shows a storage summary for one drive and folder scope: total size, file count, duplicate groups
 * and files, reclaimable bytes and empty folders. When the drive or scope parameter changes, the
 * component runs three analysis queries on background threads under a token obtained from the
 * request coordinator. Results are written to the stat fields only if that load is still the
 * newest and the component is not disposed; the render tree reads those fields. Dispose cancels
 * requests of the same kind for the tab id the last load used.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Helpers;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.Intelligence;

public class StorageDetailPane : ComponentBase, IDisposable
{
    /// <summary>
    /// Inserted with AddMarkupContent, so this string is emitted as raw markup rather than escaped
    /// text; its trailing newline and spaces become part of the rendered output.
    /// </summary>
    private const string FolderIconMarkup =
        "<svg class=\"w-5 h-5\" style=\"color:var(--accent);flex-shrink:0;\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M3 7v10a2 2 0 002 2h14a2 2 0 002-2V9a2 2 0 00-2-2h-6l-2-2H5a2 2 0 00-2 2z\"></path></svg>\r\n        ";

    private const string ExternalLinkIconMarkup =
        "<svg class=\"w-2.5 h-2.5\" style=\"display:inline;margin-left:4px;vertical-align:middle;color:var(--accent);\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M10 6H6a2 2 0 00-2 2v10a2 2 0 002 2h10a2 2 0 002-2v-4M14 4h6m0 0v6m0-6L10 14\"></path></svg>";

    /// <summary>
    /// Applied to a stat value only when that value is above zero; otherwise the style attribute is
    /// given an empty string.
    /// </summary>
    private const string DangerStyle = "color:var(--danger);";

    /// <summary>
    /// Slash-separated folder path inside the library; null or empty means the library root, shown
    /// as "/" and passed to the queries as null.
    /// </summary>
    [Parameter] public string? ScopePath { get; set; }

    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;
    [Inject] private IAnalysisService Analysis { get; set; } = default!;
    [Parameter] public string? SiteUrl { get; set; }
    [Parameter] public string? LibraryName { get; set; }
    [Parameter] public string DriveId { get; set; } = "";
    [Parameter] public string FolderName { get; set; } = "";

    /// <summary>
    /// Fallback request owner id, used when the workspace has no active tab.
    /// </summary>
    private readonly Guid _componentRequestId = Guid.NewGuid();

    /// <summary>
    /// Stat fields start at zero and keep their last committed values until a newer load completes.
    /// </summary>
    private long _totalSize;
    private int _fileCount;
    private int _dupGroupCount;
    private int _dupFileCount;
    private long _reclaimableBytes;
    private int _emptyFolderCount;
    private bool _disposed;
    /// <summary>
    /// Bumped by each LoadAsync; a load commits only if its captured value still matches, so a
    /// slower older load that finishes after a newer one is discarded.
    /// </summary>
    private int _loadGen;
    /// <summary>
    /// Stays Guid.Empty until a load with a non-empty DriveId runs, which lets Dispose skip
    /// cancelling when nothing was ever requested.
    /// </summary>
    private Guid _requestOwnerTabId;

    /// <summary>
    /// Empty path segments are dropped and each remaining segment is escaped separately. For
    /// example, with LibraryName "Shared Docs" and ScopePath "/A B//c", the result is SiteUrl +
    /// "/Shared%20Docs/A%20B/c". A scope made only of slashes yields the library URL.
    /// </summary>
    private string? SharePointUrl
    {
        get
        {
            if (string.IsNullOrEmpty(SiteUrl) || string.IsNullOrEmpty(LibraryName)) return null;
            var scope = ScopePath ?? "";
            var encoded = string.Join("/", scope.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.EscapeDataString));
            return string.IsNullOrEmpty(encoded)
                ? $"{SiteUrl}/{Uri.EscapeDataString(LibraryName)}"
                : $"{SiteUrl}/{Uri.EscapeDataString(LibraryName)}/{encoded}";
        }
    }

    /// <summary>
    /// ScopePath is not escaped or trimmed here, so a value that already starts with "/" shows as
    /// "//...".
    /// </summary>
    private string DisplayPath => string.IsNullOrEmpty(ScopePath) ? "/" : "/" + ScopePath;

    /// <summary>
    /// The last drive and scope that OnParametersSetAsync acted on, compared on each parameter set.
    /// </summary>
    private string? _lastDriveId;
    private string? _lastScopePath;

    /// <summary>
    /// Sequence numbers are fixed constants used by Blazor's diffing. The link branch (13–21) and
    /// the plain-text branch (22–25) use distinct numbers so a switch between them replaces the
    /// element instead of patching it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "intel-detail-section");
        builder.AddAttribute(2, "style", "padding-bottom:12px;");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "intel-detail-node-header");
        builder.AddAttribute(5, "style", "display:flex;align-items:flex-start;gap:8px;margin-bottom:12px;");
        builder.AddMarkupContent(6, FolderIconMarkup);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "min-width:0;");

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "intel-detail-node-name");
        builder.AddAttribute(11, "style", "font-size:13px;font-weight:600;color:var(--text-primary);");
        builder.AddContent(12, string.IsNullOrEmpty(FolderName) ? "Library Root" : FolderName);
        builder.CloseElement();

        // A link is rendered only when both SiteUrl and LibraryName are non-empty; otherwise the
        // path is plain text.
        var url = SharePointUrl;
        if (!string.IsNullOrEmpty(url))
        {
            builder.OpenElement(13, "a");
            builder.AddAttribute(14, "href", url);
            builder.AddAttribute(15, "target", "_blank");
            builder.AddAttribute(16, "class", "intel-detail-node-path");
            builder.AddAttribute(17, "style", "display:block;text-decoration:none;font-size:11px;color:var(--text-muted);");
            builder.AddAttribute(18, "title", "Open in SharePoint");
            builder.AddContent(19, DisplayPath);
            builder.AddMarkupContent(20, "\r\n                    ");
            builder.AddMarkupContent(21, ExternalLinkIconMarkup);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "intel-detail-node-path");
            builder.AddAttribute(24, "style", "font-size:11px;color:var(--text-muted);");
            builder.AddContent(25, DisplayPath);
            builder.CloseElement();
        }

        // Closes the name/path column, then the header row.
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n\r\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(29, "<span>Total Size</span>\r\n        ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "intel-detail-stat-value");
        // Reads zero until a load commits, and stays zero if the summary query failed.
        builder.AddContent(32, FileSizeFormatter.FormatAllowZero(_totalSize));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n    ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(36, "<span>Files</span>\r\n        ");
        builder.OpenElement(37, "span");
        builder.AddAttribute(38, "class", "intel-detail-stat-value");
        builder.AddContent(39, _fileCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n    ");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(43, "<span>Duplicate Groups</span>\r\n        ");
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "intel-detail-stat-value");
        // The style attribute is always added, empty when there are no duplicate groups.
        builder.AddAttribute(46, "style", _dupGroupCount > 0 ? DangerStyle : "");
        builder.AddContent(47, _dupGroupCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n    ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(51, "<span>Duplicate Files</span>\r\n        ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "intel-detail-stat-value");
        builder.AddAttribute(54, "style", _dupFileCount > 0 ? DangerStyle : "");
        builder.AddContent(55, _dupFileCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n    ");

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(59, "<span>Reclaimable Space</span>\r\n        ");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "intel-detail-stat-value");
        builder.AddAttribute(62, "style", _reclaimableBytes > 0 ? DangerStyle : "");
        builder.AddContent(63, FileSizeFormatter.FormatAllowZero(_reclaimableBytes));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n    ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "intel-detail-stat-row");
        builder.AddMarkupContent(67, "<span>Empty Folders</span>\r\n        ");
        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "intel-detail-stat-value");
        builder.AddContent(70, _emptyFolderCount.ToString("N0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Early-out when the caller re-renders (selection, right-pane toggle,
        // etc.) with the same target — LoadAsync otherwise cancels its own
        // in-flight request via Requests.Begin and re-queries every time.
        if (DriveId == _lastDriveId && ScopePath == _lastScopePath) return;
        // Recorded before loading, so an empty DriveId is remembered too and is not retried until
        // the drive or scope changes.
        _lastDriveId = DriveId;
        _lastScopePath = ScopePath;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Without a drive, nothing is queried and the stats from the previous drive stay on
        // screen.
        if (string.IsNullOrEmpty(DriveId)) return;

        // Interlocked gives each load a distinct generation number.
        var gen = Interlocked.Increment(ref _loadGen);
        // Parameters are copied into locals so the background lambdas query the target that was
        // current when this load started.
        var driveId = DriveId;
        var scope = string.IsNullOrEmpty(ScopePath) ? null : ScopePath;
        // The owner id is fixed at load start and is reused by Dispose for cancellation.
        _requestOwnerTabId = Workspace.ActiveTab?.TabId ?? _componentRequestId;
        var request = Requests.Begin(_requestOwnerTabId, "storage-detail");

        try
        {
            var requestToken = request.Token;

            long total = 0;
            int files = 0, dupGroups = 0, dupFiles = 0, empties = 0;
            long reclaim = 0;

            // Each query has its own try so that one failure only logs a warning and leaves its
            // own stats at zero while the others still run. Cancellation observed on this token
            // exits without touching any field. The summary's third tuple element is discarded.
            try
            {
                (total, files, _) = await Task.Run(() => Analysis.QuerySummary(driveId, scope), requestToken);
            }
            catch (OperationCanceledException) when (requestToken.IsCancellationRequested) { return; }
            catch (Exception ex) { Log.Warning(ex, "Detail pane summary failed"); }

            try
            {
                var groups = await Task.Run(() => Analysis.QueryDuplicates(driveId, scope), requestToken);
                dupGroups = groups.Count;
                dupFiles = groups.Sum(g => g.Files.Count);
                // Every copy beyond the first counts as reclaimable. For example, a 1,000-byte
                // group with 3 files adds 2,000; Math.Max keeps a group with no files from adding
                // a negative amount.
                reclaim = groups.Sum(g => g.Size * Math.Max(0, g.Files.Count - 1));
            }
            catch (OperationCanceledException) when (requestToken.IsCancellationRequested) { return; }
            catch (Exception ex) { Log.Warning(ex, "Detail pane duplicates failed"); }

            try
            {
                var emptyFolders = await Task.Run(() => Analysis.QueryEmptyFolders(driveId, scope), requestToken);
                empties = emptyFolders.Count;
            }
            catch (OperationCanceledException) when (requestToken.IsCancellationRequested) { return; }
            catch (Exception ex) { Log.Warning(ex, "Detail pane empty folders failed"); }

            // Drops results if a newer load has started or the component was disposed while the
            // queries ran.
            if (gen != _loadGen || _disposed) return;
            _totalSize = total;
            _fileCount = files;
            _dupGroupCount = dupGroups;
            _dupFileCount = dupFiles;
            _reclaimableBytes = reclaim;
            _emptyFolderCount = empties;
            if (!_disposed) StateHasChanged();
        }
        finally
        {
            // Runs on every path, including the early returns for cancellation and for a
            // superseded load.
            request?.Dispose();
        }
    }

    public void Dispose()
    {
        _disposed = true;
        // Cancels using the same owner id and kind string that LoadAsync passed to Begin.
        if (_requestOwnerTabId != Guid.Empty)
            Requests.CancelKind(_requestOwnerTabId, "storage-detail");
    }
}
