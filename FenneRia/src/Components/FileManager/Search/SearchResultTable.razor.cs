using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenneRia.Async;
using FenneRia.Common.Models.Scan;
using FenneRia.Common.Models.Search;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

/// <summary>Tabular search results with multi-selection and selection-aware actions.</summary>
public partial class SearchResultTable
{
    [Parameter] [EditorRequired] public IReadOnlyList<SearchResultItem> Items { get; set; } = System.Array.Empty<SearchResultItem>();
    [Parameter] public string EmptyTitle { get; set; } = "No results";

    /// <summary>When true, the grid shows its loading state and the banner's Retry button is disabled.</summary>
    [Parameter] public bool Loading { get; set; }

    /// <summary>True when the search returned a partial result (one or more connectors errored). Drives
    /// the partial-results banner above the table; the table itself keeps whatever rows did succeed.</summary>
    [Parameter] public bool IsPartial { get; set; }

    /// <summary>True when the result set was truncated at the result cap; suppresses the generic
    /// partial-results banner.</summary>
    [Parameter] public bool ResultCapReached { get; set; }

    [Parameter] public string? PartialReason { get; set; }

    /// <summary>Per-target coverage problems. When present, a banner above the table lists the
    /// distinct reasons why some sites' indexes couldn't be refreshed.</summary>
    [Parameter] public IReadOnlyList<ScanTargetError>? CoverageWarnings { get; set; }
    /// <summary>
    /// Several targets can share a category. Ordinal Distinct joins each explained reason once. For
    /// example, three targets in two categories give "A; B".
    /// </summary>
    private string CoverageReasonSummary => CoverageWarnings is { Count: > 0 }
        ? string.Join("; ", CoverageWarnings.Select(w => ScanTargetErrorMessages.Explain(w.Category)).Distinct(StringComparer.Ordinal))
        : string.Empty;

    /// <summary>Optional retry hook fired from the banner (banner <b>Retry</b> button).</summary>
    [Parameter] public EventCallback OnRetry { get; set; }

    /// <summary>True when the live provider reported the query exceeded its result window/limit.
    /// Drives the "too many results" banner (named Advanced Search shortcut).</summary>
    [Parameter] public bool TooManyResults { get; set; }

    /// <summary>Optional hook fired from the "too many results" banner — callers wire this to
    /// flip into the Advanced Search tab (the result-count control lives there).</summary>
    [Parameter] public EventCallback OnNarrow { get; set; }

    /// <summary>Fired after an open/copy result action — callers wire this to dismiss the popover.</summary>
    [Parameter] public EventCallback OnResultAction { get; set; }

    private bool _detailsExpanded;

    private void ToggleDetails() => _detailsExpanded = !_detailsExpanded;

    private Task HandleRetryAsync() => OnRetry.InvokeAsync();
    private Task HandleNarrowAsync() => OnNarrow.InvokeAsync();

    /// <summary>When set, rendered in place of the table.</summary>
    [Parameter] public RenderFragment? BodyOverride { get; set; }

    /// <summary>Optional header content passed to the results grid.</summary>
    [Parameter] public RenderFragment? HeaderContent { get; set; }

    /// <summary>Optional empty-state subtitle under <see cref="EmptyTitle"/> (e.g. when the current
    /// search results are scoped to a library, prompt the user to switch to a broader scope).</summary>
    [Parameter] public string? EmptyBody { get; set; }

    private static readonly IReadOnlyList<GridColumn<SearchResultItem>> Columns =
        new List<GridColumn<SearchResultItem>>
        {
            new() { Key = "name", Header = "Name", Value = static i => i.Name },
            new() { Key = "location", Header = "Location", Value = static i => i.Location },
            new() { Key = "modified", Header = "Modified", Value = static i => i.ModifiedAt, Format = FormatModified, Monospace = true },
            new() { Key = "by", Header = "By", Value = static i => i.ModifiedBy },
            new() { Key = "size", Header = "Size", Value = static i => i.SizeBytes, Format = FormatSize, Monospace = true, Align = GridColumnAlign.Right },
            new() { Key = "type", Header = "Type", Value = static i => i.Extension ?? (i.IsFolder ? "Folder" : "") },
        };

    private IReadOnlyCollection<string> _selectedIds = System.Array.Empty<string>();
    private IReadOnlyList<SearchResultItem> _selection = System.Array.Empty<SearchResultItem>();

    /// <summary>Enables export in the grid; <see cref="OnExport"/> fires when export is requested.</summary>
    [Parameter] public bool CanExport { get; set; }
    [Parameter] public EventCallback<string> OnExport { get; set; }

    /// <summary>When true, row-action commands (Open, Copy link) are NOT registered as right-click
    /// context-menu entries.</summary>
    [Parameter] public bool SuppressContextMenu { get; set; }

    /// <summary>Bump whenever the result set is replaced but <see cref="Items"/> may be the same
    /// <see cref="IReadOnlyList{T}"/> instance (Retry re-runs in place). Clears grid + banner state so
    /// the previous result window cannot leak into the new attempt.</summary>
    [Parameter] public int Generation { get; set; }

    private int _lastGeneration;
    private bool _generationInitialized;

    /// <summary>
    /// The grid reports ids and items through separate callbacks. Both fields are kept so the ids
    /// can be passed back in and the items can drive the action label.
    /// </summary>
    private void HandleSelectedIdsChanged(IReadOnlyCollection<string> ids) => _selectedIds = ids;
    private void HandleSelectionChanged(IReadOnlyList<SearchResultItem> items) => _selection = items;

    // A single deleted (recycle bin) item gets the "Open in SharePoint" label.
    private string OpenActionLabel =>
        _selection.Count == 1 && _selection[0].IsDeleted ? "Open in SharePoint" : "Open";

    /// <summary>
    /// Visible and Disabled share this test, so both actions appear only for exactly one item with
    /// a non-empty WebUrl. Zero or several selected rows hide both.
    /// </summary>
    private static bool CanActOnSingleWebUrl(IReadOnlyList<SearchResultItem> items) =>
        items.Count == 1 && !string.IsNullOrEmpty(items[0].WebUrl);

    /// <summary>
    /// This is rebuilt on every read so the label follows the current _selection and InContextMenu
    /// follows SuppressContextMenu. A cached list would keep the label and the context-menu flag
    /// from the first render.
    /// </summary>
    private IReadOnlyList<GridAction<SearchResultItem>> ResultActions =>
        new List<GridAction<SearchResultItem>>
        {
            new()
            {
                Label = OpenActionLabel,
                Execute = OpenSelectedAsync,
                Visible = CanActOnSingleWebUrl,
                Disabled = items => !CanActOnSingleWebUrl(items),
                InContextMenu = !SuppressContextMenu,
            },
            new()
            {
                Label = "Copy link",
                Execute = CopySelectedLinkAsync,
                Visible = CanActOnSingleWebUrl,
                Disabled = items => !CanActOnSingleWebUrl(items),
                InContextMenu = !SuppressContextMenu,
            },
        };

    /// <summary>
    /// The single-item and WebUrl checks repeat those in Disabled and Visible, so a call that
    /// bypasses the grid's gating does nothing. OnResultAction fires before the launch, so the
    /// caller can dismiss the popover even if opening fails.
    /// </summary>
    private async Task OpenSelectedAsync(IReadOnlyList<SearchResultItem> items)
    {
        var url = items.Count == 1 ? items[0].WebUrl : null;
        if (string.IsNullOrEmpty(url)) return;
        await OnResultAction.InvokeAsync();
        var ok = await UrlLauncher.CallAsync(launcher => launcher.Open(url));
        if (!ok)
        {
            Serilog.Log.Warning("SearchResultTable: failed to open WebUrl in shell");
            Toasts.Error("Couldn't open the item.");
        }
    }

    /// <summary>
    /// Like OpenSelectedAsync, this returns silently when there is not exactly one item with a
    /// WebUrl. OnResultAction fires before the clipboard write, so the popover closes whatever the
    /// outcome.
    /// </summary>
    private async Task CopySelectedLinkAsync(IReadOnlyList<SearchResultItem> items)
    {
        var url = items.Count == 1 ? items[0].WebUrl : null;
        if (string.IsNullOrEmpty(url)) return;
        await OnResultAction.InvokeAsync();
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", url);
            Toasts.Info("Link copied");
        }
        catch (System.Exception ex)
        {
            Serilog.Log.Warning(ex, "SearchResultTable: clipboard copy failed");
            Toasts.Error("Copy failed");
        }
    }

    /// <summary>Human label for a search scope; empty for any other scope, which callers omit.</summary>
    internal static string DescribeScope(SearchScope scope, bool titleCase = false)
    {
        var raw = scope switch
        {
            SearchScope.Folder => "current folder",
            SearchScope.Library => "current library",
            SearchScope.Site => "current site",
            SearchScope.SelectedSites => "selected sites",
            SearchScope.AllSites => "all loaded sites",
            _ => "",
        };
        // The Length check keeps raw[0] from throwing for the empty default case. For example,
        // Site with titleCase gives "Current site".
        return titleCase && raw.Length > 0 ? char.ToUpperInvariant(raw[0]) + raw[1..] : raw;
    }

    /// <summary>
    /// Only DateTimeOffset values are formatted, as date only. Null or any other type renders as an
    /// empty cell.
    /// </summary>
    private static string FormatModified(object? v) =>
        v is System.DateTimeOffset dto ? dto.ToString("yyyy-MM-dd") : "";

    private static string FormatSize(object? v) =>
        FenneRia.Helpers.FileSizeFormatter.Format(v as long?);

    /// <summary>
    /// Generation starts a new result set, not Items identity, because Retry can reuse the same
    /// list. The first call only records the starting value, so an initial nonzero Generation never
    /// clears state. After that, any change clears the selected ids, the cached selection and the
    /// expanded details. Otherwise the selection and banner state from the previous attempt would
    /// carry into the new one.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Without this first-pass guard, _lastGeneration starts at 0, so a first Generation of 5
        // would look like a change on the very first render.
        if (!_generationInitialized)
        {
            _generationInitialized = true;
            _lastGeneration = Generation;
            return;
        }

        if (Generation == _lastGeneration) return;
        _lastGeneration = Generation;
        _selectedIds = System.Array.Empty<string>();
        _selection = System.Array.Empty<SearchResultItem>();
        _detailsExpanded = false;
    }
}
