using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Charts;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;
using FenneRia.State;
using Serilog;

namespace FenneRia.Components.Intelligence;

/// <summary>
/// The Storage page (/analysis): totals, file types, largest folders, duplicate groups and empty
/// folders of the active Storage tab's library and scope, read from the local index. Selecting a
/// folder shows its figures in the <see cref="StorageDetailPane"/> beside the lists. Loads are
/// keyed per tab and cancelled when the scope changes or the view is disposed.
/// </summary>
public class StorageView : ComponentBase, IDisposable
{
    private const int ListLimit = 10;
    private const int TypeSegments = 6;
    private static readonly string[] SegmentColors =
        ["#5c70e5", "#5ad07a", "#df654c", "#6c57d1", "#e0a43a", "#4abd6c", "#7d8594"];

    [Inject] private IAnalysisService Analysis { get; set; } = default!;
    [Inject] private AppState State { get; set; } = default!;
    [Inject] private WorkspaceRequestCoordinator Requests { get; set; } = default!;
    [Inject] private WorkspaceStore Workspace { get; set; } = default!;

    private DriveAnalyticsRow? _analytics;
    private (long TotalSize, int FileCount, int FolderCount) _summary;
    private List<ExtensionBreakdown> _extensions = [];
    private List<LargestFolder> _folders = [];
    private List<DuplicateGroup> _duplicates = [];
    private List<EmptyFolderInfo> _emptyFolders = [];
    private LargestFolder? _selected;
    private bool _loading;
    private string? _error;
    private string? _lastDriveId;
    private string? _lastScopePath;
    private Guid _requestOwnerTabId;
    /// <summary>
    /// Used as the owner key when no tab is active, so loads outside a tab still have an owner for
    /// the coordinator.
    /// </summary>
    private readonly Guid _componentRequestId = Guid.NewGuid();
    private readonly RenderCoalescer _render;

    public StorageView()
    {
        // Store and state notifications are coalesced into one RefreshAsync on the renderer's
        // dispatcher.
        _render = new RenderCoalescer(InvokeAsync, RefreshAsync);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "storage-view");

        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "storage-view-main");
        builder.AddAttribute(4, "aria-live", "polite");

        builder.OpenElement(5, "header");
        builder.AddAttribute(6, "class", "storage-view-header");
        builder.OpenElement(7, "h2");
        builder.AddContent(8, ContextLibraryName ?? "Storage");
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "storage-view-scope");
        // An empty scope shows as "/", and any other scope as "/" followed by its normalized path.
        builder.AddContent(11, string.IsNullOrEmpty(ContextScopePath) ? "/" : "/" + StorageSummaryPanel.NormalizePath(ContextScopePath));
        builder.CloseElement();
        // Shown only when ComputedAt is non-empty. A parsable time is shown in local time,
        // culture-formatted. An unparsable one is shown as stored.
        if (_analytics is { ComputedAt.Length: > 0 } analytics)
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "storage-view-scope");
            builder.AddContent(14, "Snapshot " + (DateTimeOffset.TryParse(analytics.ComputedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
                ? at.ToLocalTime().ToString("g")
                : analytics.ComputedAt));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Branch order matters: no drive, then loading, then error, then empty snapshot, then the
        // analysis.
        if (string.IsNullOrWhiteSpace(ContextDriveId))
        {
            builder.OpenComponent<EmptyState>(15);
            builder.AddComponentParameter(16, nameof(EmptyState.Title), "No library selected");
            builder.AddComponentParameter(17, nameof(EmptyState.Body), "Choose a library in the sidebar to see how its storage is used.");
            builder.CloseComponent();
        }
        else if (_loading)
        {
            builder.OpenComponent<LoadingPlaceholder>(18);
            builder.AddComponentParameter(19, nameof(LoadingPlaceholder.Label), "Loading storage analysis…");
            builder.CloseComponent();
        }
        else if (_error is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "workspace-panel-error");
            builder.AddAttribute(22, "role", "alert");
            builder.OpenElement(23, "p");
            builder.AddContent(24, _error);
            builder.CloseElement();
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            builder.AddContent(28, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_analytics is null && _summary.FileCount == 0 && _summary.FolderCount == 0)
        {
            builder.OpenComponent<EmptyState>(29);
            builder.AddComponentParameter(30, nameof(EmptyState.Title), "No storage snapshot");
            builder.AddComponentParameter(31, nameof(EmptyState.Body), "Scan this library to populate its storage analysis.");
            builder.CloseComponent();
        }
        else
        {
            // The region lets BuildAnalysis number its own frames from 0.
            builder.OpenRegion(32);
            BuildAnalysis(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();

        // The detail pane shows whenever a drive is set, even while loading or after an error.
        if (!string.IsNullOrWhiteSpace(ContextDriveId))
        {
            builder.OpenElement(33, "aside");
            builder.AddAttribute(34, "class", "storage-view-detail");
            builder.AddAttribute(35, "aria-label", "Folder details");
            builder.OpenComponent<StorageDetailPane>(36);
            builder.AddComponentParameter(37, nameof(StorageDetailPane.DriveId), ContextDriveId!);
            // With nothing selected, the pane covers the whole scope.
            builder.AddComponentParameter(38, nameof(StorageDetailPane.ScopePath), _selected?.Path ?? ContextScopePath);
            builder.AddComponentParameter(39, nameof(StorageDetailPane.FolderName), _selected?.Name ?? LastSegment(ContextScopePath));
            builder.AddComponentParameter(40, nameof(StorageDetailPane.SiteUrl), ContextSiteUrl);
            builder.AddComponentParameter(41, nameof(StorageDetailPane.LibraryName), ContextLibraryName);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildAnalysis(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "storage-overview-facts storage-view-facts");
        StorageSummaryPanel.AddFact(builder, 2, "Total size", FileSizeFormatter.FormatAllowZero(_summary.TotalSize));
        StorageSummaryPanel.AddFact(builder, 3, "Files", _summary.FileCount.ToString("N0"));
        StorageSummaryPanel.AddFact(builder, 4, "Folders", _summary.FolderCount.ToString("N0"));
        // Quota shows only when a total is known, which also keeps "of 0 B" off the page.
        if (_analytics is { QuotaTotalBytes: > 0 } quota)
            StorageSummaryPanel.AddFact(builder, 5, "Quota used", FileSizeFormatter.FormatAllowZero(quota.QuotaUsedBytes) + " of " + FileSizeFormatter.FormatAllowZero(quota.QuotaTotalBytes));
        builder.CloseElement();

        // No segments when the breakdown totals zero, and then the whole File Types section is
        // omitted.
        var segments = BuildTypeSegments();
        if (segments.Count > 0)
        {
            builder.OpenElement(6, "section");
            builder.AddAttribute(7, "class", "storage-overview-section");
            builder.AddMarkupContent(8, "<h3>File Types</h3>");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "storage-overview-chart-row");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "storage-overview-donut");
            builder.AddAttribute(13, "style", DonutStyle(segments));
            builder.AddAttribute(14, "role", "img");
            // Reads like "File types by size: .pdf 62.5 percent, Other 37.5 percent".
            builder.AddAttribute(15, "aria-label", "File types by size: " + string.Join(", ", segments.Select(s => $"{s.Label} {s.Percentage:0.#} percent")));
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "storage-overview-donut-center");
            builder.OpenElement(18, "strong");
            builder.AddContent(19, FileSizeFormatter.FormatAllowZero(_extensions.Sum(e => e.TotalSize)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(20, "ul");
            builder.AddAttribute(21, "class", "storage-overview-legend");
            foreach (var segment in segments)
            {
                builder.OpenElement(22, "li");
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "storage-overview-dot");
                builder.AddAttribute(25, "style", "background:" + segment.Color);
                builder.CloseElement();
                builder.OpenElement(26, "span");
                builder.AddAttribute(27, "class", "storage-overview-legend-label");
                builder.AddContent(28, segment.Label);
                builder.CloseElement();
                builder.OpenElement(29, "strong");
                builder.AddContent(30, segment.Percentage.ToString("0.#") + "%");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_folders.Count > 0)
        {
            builder.OpenElement(31, "section");
            builder.AddAttribute(32, "class", "storage-overview-section");
            builder.AddMarkupContent(33, "<h3>Largest Folders</h3>");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "storage-overview-list");
            foreach (var folder in _folders)
            {
                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                // Rows are the list's own objects, so reference equality marks the selected row
                // until a reload replaces the list.
                builder.AddAttribute(38, "class", "storage-overview-row" + (ReferenceEquals(folder, _selected) ? " selected" : ""));
                builder.AddAttribute(39, "aria-pressed", ReferenceEquals(folder, _selected) ? "true" : "false");
                builder.AddAttribute(40, "title", folder.Path);
                // A second click on the selected folder returns the detail pane to the whole scope.
                builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _selected = ReferenceEquals(folder, _selected) ? null : folder));
                AddRowContent(builder, 42, "folder", folder.Name, FileSizeFormatter.FormatAllowZero(folder.TotalSize) + " · " + folder.FileCount.ToString("N0") + " files");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(43, "section");
        builder.AddAttribute(44, "class", "storage-overview-section");
        builder.AddMarkupContent(45, "<h3>Duplicates</h3>");
        builder.OpenElement(46, "p");
        builder.AddAttribute(47, "class", "storage-view-note");
        builder.AddContent(48, _duplicates.Count == 0
            ? "No duplicate files found."
            : $"{_duplicates.Count:N0} groups, {_duplicates.Sum(g => g.Files.Count):N0} files, {FileSizeFormatter.FormatAllowZero(ReclaimableBytes)} reclaimable");
        builder.CloseElement();
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "storage-overview-list");
        // Ranked by reclaimable bytes, for example 5 MB × 3 files frees 10 MB. Only the top
        // ListLimit are listed, while the note above counts every group.
        foreach (var group in _duplicates.OrderByDescending(g => g.Size * Math.Max(0, g.Files.Count - 1)).Take(ListLimit))
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "storage-overview-row");
            builder.AddAttribute(53, "title", string.Join("\n", group.Files.Select(f => f.Path)));
            // A group with no files falls back to its key.
            AddRowContent(builder, 54, "document", group.Files.FirstOrDefault()?.Name ?? group.Key,
                group.Files.Count.ToString("N0") + " × " + FileSizeFormatter.FormatAllowZero(group.Size));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "section");
        builder.AddAttribute(56, "class", "storage-overview-section");
        builder.AddMarkupContent(57, "<h3>Empty Folders</h3>");
        builder.OpenElement(58, "p");
        builder.AddAttribute(59, "class", "storage-view-note");
        builder.AddContent(60, _emptyFolders.Count == 0 ? "No empty folders found." : $"{_emptyFolders.Count:N0} empty folders");
        builder.CloseElement();
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "storage-overview-list");
        // Only the first ListLimit entries, in the query's order.
        foreach (var folder in _emptyFolders.Take(ListLimit))
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "storage-overview-row");
            builder.AddAttribute(65, "title", folder.Path);
            AddRowContent(builder, 66, "folder", folder.Path, folder.HasEmptySubfolders ? folder.EmptySubfolderCount.ToString("N0") + " empty below" : "");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The region restarts sequence numbering for each row.</summary>
    private static void AddRowContent(RenderTreeBuilder builder, int sequence, string icon, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "storage-overview-row-icon" + (icon == "folder" ? " folder" : ""));
        builder.OpenComponent<Icons>(2);
        builder.AddComponentParameter(3, nameof(Icons.Name), icon);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "storage-overview-row-label");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.OpenElement(7, "strong");
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The largest extensions by size each get a segment; the rest share "Other". Percentages are
    /// of the breakdown's total, so together they make 100.
    /// </summary>
    private List<DonutSegment> BuildTypeSegments()
    {
        // Example: a total of 200 where the top six sum to 150 gives six segments plus "Other" at
        // 25%.
        var total = _extensions.Sum(e => e.TotalSize);
        // Guards the division below against a zero total.
        if (total <= 0) return [];
        var ordered = _extensions.OrderByDescending(e => e.TotalSize).ToList();
        // SegmentColors needs one entry per segment plus a last one for "Other", so TypeSegments
        // must stay below its length.
        var segments = ordered.Take(TypeSegments)
            .Select((e, i) => new DonutSegment(StorageSummaryPanel.DisplayExtension(e.Extension), e.TotalSize * 100.0 / total, SegmentColors[i]))
            .ToList();
        var rest = ordered.Skip(TypeSegments).Sum(e => e.TotalSize);
        // "Other" always takes the last colour.
        if (rest > 0) segments.Add(new DonutSegment("Other", rest * 100.0 / total, SegmentColors[^1]));
        return segments;
    }

    /// <summary>Cumulative conic-gradient stops, written with '.' decimals whatever the culture.</summary>
    private static string DonutStyle(IReadOnlyList<DonutSegment> segments)
    {
        var start = 0d;
        var stops = new List<string>();
        foreach (var segment in segments)
        {
            // Stops are cumulative. For example, 60 and 40 give "c1 0% 60%,c2 60% 100%".
            var end = start + segment.Percentage;
            stops.Add($"{segment.Color} {start.ToString("0.###", CultureInfo.InvariantCulture)}% {end.ToString("0.###", CultureInfo.InvariantCulture)}%");
            start = end;
        }
        return "background:conic-gradient(" + string.Join(",", stops) + ")";
    }

    /// <summary>One copy of each group is kept, so a group frees Size × (files − 1).</summary>
    private long ReclaimableBytes => _duplicates.Sum(g => g.Size * Math.Max(0, g.Files.Count - 1));

    /// <summary>
    /// Storage, file and folder tabs carry their own location; any other tab falls back to the
    /// app's current library and path.
    /// </summary>
    private WorkspaceTabState? ContextTab => Workspace.ActiveTab?.Kind is WorkspaceSurfaceKind.Storage or WorkspaceSurfaceKind.Files or WorkspaceSurfaceKind.Folder
        ? Workspace.ActiveTab
        : null;

    private string? ContextDriveId => ContextTab is { } tab ? tab.DriveId : State.CurrentLibrary?.DriveId;
    private string? ContextScopePath => ContextTab is { } tab ? tab.Navigation.CurrentPath : State.CurrentPath;
    private string? ContextLibraryName => ContextTab is { } tab ? tab.LibraryName : State.CurrentLibrary?.DisplayName;
    private string? ContextSiteUrl => ContextTab is { } tab ? tab.SiteUrl : State.CurrentSite?.SiteUrl;

    /// <summary>
    /// The part after the last '/' of the normalized path.
    /// </summary>
    private static string LastSegment(string? path) => StorageSummaryPanel.NormalizePath(path).Split('/').Last();

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load, so context changes made during it are still seen.
        State.OnChange += OnContextChanged;
        Workspace.OnChange += OnContextChanged;
        await LoadAsync();
    }

    private void OnContextChanged() => _render.Notify();

    /// <summary>Only a new tab, drive or scope reloads; any other change just re-renders.</summary>
    private Task RefreshAsync()
    {
        // Reloads when the active tab's id, or the component's own key if no tab is active,
        // differs from the owner of the last load, or when the drive or scope differs.
        if ((Workspace.ActiveTab?.TabId ?? _componentRequestId) != _requestOwnerTabId ||
            !string.Equals(ContextDriveId, _lastDriveId, StringComparison.Ordinal) ||
            !string.Equals(ContextScopePath, _lastScopePath, StringComparison.Ordinal))
        {
            return LoadAsync();
        }
        // Same tab, drive and scope: the change only re-renders and keeps the selection.
        StateHasChanged();
        return Task.CompletedTask;
    }

    private async Task LoadAsync()
    {
        // The owner is set before the request begins, so RefreshAsync and Dispose refer to the
        // load that is running.
        _requestOwnerTabId = Workspace.ActiveTab?.TabId ?? _componentRequestId;
        // Disposed when this load ends, on every return path.
        using var request = Requests.Begin(_requestOwnerTabId, "storage-view");
        var ct = request.Token;
        var driveId = ContextDriveId;
        var scopePath = ContextScopePath;
        // Recorded before querying, so a notification during the load does not start the same load
        // again.
        _lastDriveId = driveId;
        _lastScopePath = ContextScopePath;
        _error = null;
        // The folder lists are about to be replaced. Selection is matched by reference, so an old
        // selection could never match again.
        _selected = null;

        // No drive: everything is cleared and "No library selected" renders without querying.
        if (string.IsNullOrWhiteSpace(driveId))
        {
            _analytics = null;
            _summary = default;
            _extensions = [];
            _folders = [];
            _duplicates = [];
            _emptyFolders = [];
            _loading = false;
            StateHasChanged();
            return;
        }

        _loading = true;
        StateHasChanged();
        try
        {
            // The six queries run off the renderer's dispatcher in one task, against the driveId
            // and scopePath captured above, so they describe one scope. The token is checked once
            // before they start, and the queries themselves are not given it.
            var result = await Task.Run(() =>
            {
                ct.ThrowIfCancellationRequested();
                return (
                    Analysis.GetLatestAnalytics(driveId),
                    Analysis.QuerySummary(driveId, scopePath),
                    Analysis.QueryExtensionBreakdown(driveId, scopePath),
                    Analysis.QueryLargestFolders(driveId, ListLimit, scopePath),
                    Analysis.QueryDuplicates(driveId, scopePath),
                    Analysis.QueryEmptyFolders(driveId, scopePath));
            }, ct);
            // A newer scope may have taken over after the queries finished; its load publishes.
            if (ct.IsCancellationRequested) return;
            (_analytics, _summary, _extensions, _folders, _duplicates, _emptyFolders) = result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The error branch offers Retry, which runs LoadAsync again.
            Log.Warning(ex, "Failed to load storage analysis for {DriveId}", driveId);
            _error = "Couldn't load the storage analysis.";
        }
        finally
        {
            // A cancelled load leaves the flag to the load that replaced it.
            if (!ct.IsCancellationRequested)
            {
                _loading = false;
                StateHasChanged();
            }
        }
    }

    public void Dispose()
    {
        // Unsubscribed before the coalescer is disposed, so no later notification reaches it.
        State.OnChange -= OnContextChanged;
        Workspace.OnChange -= OnContextChanged;
        _render.Dispose();
        // Guid.Empty means no load was ever started, so there is nothing to cancel.
        if (_requestOwnerTabId != Guid.Empty)
            Requests.CancelKind(_requestOwnerTabId, "storage-view");
    }
}
