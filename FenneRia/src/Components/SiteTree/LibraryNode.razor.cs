/*
 * Renders one library as a sidebar tree item whose folder icon colour, tooltip and scan ring
 * follow the drive's scan state, and whose click and context menu open, scan, clear or group it.
 * The drive's active indicator job in the jobs state drives the ring. Without one, the newest
 * history entry, LastScanned and IsStale resolve into an index state label. App state and job
 * changes are subscribed in OnInitialized, funnelled through a render coalescer and unsubscribed
 * in Dispose. While the label is Failed, the failure's cause is fetched once per drive after
 * render and fed into the tooltip.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Common.Models.Scan;
using FenneRia.Helpers;
using FenneRia.Components.Common;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.State;
using FenneRia.Async;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenneRia.Components.SiteTree;

public class LibraryNode : ComponentBase, IDisposable
{
    /// <summary>
    /// The radius matches the hardcoded 26×26 viewBox, centre 13 and r="13" in the markup, so
    /// changing it alone would make the dash length disagree with the drawn circle; 2π·13 gives a
    /// circumference of about 81.68.
    /// </summary>
    private const int RingRadius = 13;

    [Inject]
    private ISiteGroupService SiteGroupRepo { get; set; } = default!;

    [Inject]
    private SiteGroupsState SiteGroups { get; set; } = default!;

    [Inject]
    private IDriveIndexQueryService DriveIndex { get; set; } = default!;

    [Inject]
    private JobsState Jobs { get; set; } = default!;

    [Inject]
    private ToastService Toasts { get; set; } = default!;

    [Inject]
    private Microsoft.AspNetCore.Components.NavigationManager Nav { get; set; } = default!;

    [Inject]
    private ContextMenuState Menu { get; set; } = default!;

    [Inject]
    private ISiteScanService Scans { get; set; } = default!;

    [Inject]
    private AppState State { get; set; } = default!;

    [Parameter, EditorRequired]
    public LibrarySummaryRowData Library { get; set; } = default!;

    [Parameter, EditorRequired]
    public SiteWithAccess Site { get; set; } = default!;

    /// <summary>
    /// Drive IDs are compared case-sensitively here, while the history lookup in IndexState ignores
    /// case.
    /// </summary>
    private bool IsActive => State.CurrentLibrary?.DriveId == Library.DriveId;

    [Inject]
    private WorkspaceStore Workspace { get; set; } = default!;

    // Baked once — the circumference constant makes this invariant across the component's lifetime
    private static readonly double _circumference = 2.0 * Math.PI * RingRadius;
    /// <summary>
    /// "F2" gives two decimals, e.g. "81.68", used as stroke-dasharray and as the offset of an
    /// empty ring.
    /// </summary>
    private static readonly string _circumferenceStr = _circumference.ToString("F2");

    // Coalesces app state and job changes into one render per window
    private readonly RenderCoalescer _render;

    // A failed scan carries its cause, which LastScanned alone cannot say
    private ScanTargetErrorCategory? _failedCategory;
    /// <summary>
    /// Remembers which drive's health was requested, so the cause is fetched at most once per drive
    /// while failed and a late reply can be recognised as outdated.
    /// </summary>
    private string? _failedHealthDriveId;

    public LibraryNode()
    {
        // Built in the constructor because it needs this instance's InvokeAsync and
        // StateHasChanged, which a field initializer cannot reference.
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position for render diffing, so new entries need fresh
    /// numbers rather than reused or computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "library-node " + (IsActive ? "active" : ""));
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Select));
        builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, ShowLibraryContextMenu));
        // Suppresses the browser's own context menu so only the app menu from
        // ShowLibraryContextMenu appears.
        builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
        builder.AddAttribute(5, "role", "treeitem");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sidebar-icon-wrap " + ScanRingClass);
        builder.AddAttribute(8, "title", LibraryTooltip);
        builder.AddAttribute(9, "style", $"color:{IconColor};");
        builder.OpenComponent<Icons>(10);
        builder.AddComponentParameter(11, "Name", "folder");
        builder.CloseComponent();
        // Running or Indexing draws a progress arc, Queued a static pulsing circle, and any other
        // state no ring at all.
        if (IsScanning)
        {
            builder.OpenElement(12, "svg");
            builder.AddAttribute(13, "class", "scan-ring");
            builder.AddAttribute(14, "viewBox", "0 0 26 26");
            builder.AddMarkupContent(15, "<circle cx=\"13\" cy=\"13\" r=\"13\" fill=\"none\" stroke=\"var(--border-primary)\" stroke-width=\"2\" opacity=\"0.2\"></circle>");
            builder.OpenElement(16, "circle");
            builder.AddAttribute(17, "cx", "13");
            builder.AddAttribute(18, "cy", "13");
            builder.AddAttribute(19, "r", "13");
            builder.AddAttribute(20, "fill", "none");
            builder.AddAttribute(21, "stroke", "var(--accent)");
            builder.AddAttribute(22, "stroke-width", "2");
            // With the dash as long as the whole circumference, the offset hides the unfinished
            // part, so the visible arc equals progress. Rotating by -90 starts it at the top.
            builder.AddAttribute(23, "stroke-dasharray", _circumferenceStr);
            builder.AddAttribute(24, "stroke-dashoffset", DashOffsetStr);
            builder.AddAttribute(25, "transform", "rotate(-90 13 13)");
            builder.AddAttribute(26, "stroke-linecap", "round");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (IsQueued)
        {
            builder.AddMarkupContent(27, "<svg class=\"scan-ring\" viewBox=\"0 0 26 26\" style=\"animation: scanQueued 2s ease-in-out infinite;\"><circle cx=\"13\" cy=\"13\" r=\"13\" fill=\"none\" stroke=\"var(--border-primary)\" stroke-width=\"2\"></circle></svg>");
        }
        builder.CloseElement();

        builder.OpenElement(29, "span");
        builder.AddAttribute(30, "class", "library-name");
        builder.AddContent(31, Library.DisplayName);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The active indicator job for this drive's scan, if any; the single scan source.
    /// </summary>
    private ActiveJob? CurrentJob =>
        Jobs.GetActiveIndicatorJobForDrive(Library.DriveId);

    /// <summary>
    /// Statuses are matched as literal strings. A job with any other status shows no ring, yet
    /// ScanRingClass still returns "scan-scanning" for it.
    /// </summary>
    private bool IsScanning =>
        CurrentJob is { Status: "Running" or "Indexing" };

    private bool IsQueued =>
        CurrentJob is { Status: "Queued" };

    private string ScanRingClass
    {
        get
        {
            var job = CurrentJob;
            if (job != null)
            {
                // Every status except Queued, including Running, Indexing and unknown ones, maps
                // to "scan-scanning".
                return job.Status switch
                {
                    "Queued" => "scan-queued",
                    _ => "scan-scanning"
                };
            }
            return ScanStateColors.RingClassFor(IndexState);
        }
    }

    private IndexStateLabel IndexState
    {
        get
        {
            // Takes the drive's newest completion by CompletedAt, matching drive IDs without
            // regard to case. With no history, nulls are passed on. This is recomputed on every
            // read, and IconColor and LibraryTooltip each read it more than once per render.
            var completion = Jobs.History
                .Where(h => string.Equals(h.DriveId, Library.DriveId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(h => h.CompletedAt)
                .FirstOrDefault();
            return ScanStateColors.ResolveLibrary(
                Library.LastScanned, Library.IsStale, CurrentJob?.Status, completion?.Status, completion?.CompletedAt);
        }
    }

    private string IconColor
    {
        get
        {
            // A nudge toward the failure colour, so a folder that has waited unscanned clocks colder.
            var agingPercent = 0.0;
            // Aging applies only to a Fresh library with a known scan time; every other state gets
            // 0.
            if (IndexState == FenneRia.Models.IndexStateLabel.Fresh && Library.LastScanned is { } ls)
            {
                agingPercent = ScanStateColors.AgingPercent(DateTime.UtcNow - ls);
            }

            return ScanStateColors.IconColorFor(IndexState, agingPercent);
        }
    }

    /// <summary>
    /// For Assessing with a job, the text becomes e.g. "Scanning · 1,234 / 5,000", or omits the
    /// total without an estimate. Fresh and Indexed with no LastScanned end in an empty date.
    /// Failed shows the generic text for a null category until the health load lands.
    /// </summary>
    private string StateTooltip => IndexState switch
    {
        FenneRia.Models.IndexStateLabel.Assessing =>
            CurrentJob != null
                ? $"Scanning · {CurrentJob.Progress:N0}{(CurrentJob.EstimatedTotal is int total ? $" / {total:N0}" : "")}"
                : "Scanning",
        FenneRia.Models.IndexStateLabel.Queued => "Scan queued",
        FenneRia.Models.IndexStateLabel.Aging => Library.LastScanned is { } scanned ? $"Stale — last scanned {scanned:yyyy-MM-dd}" : "Stale",
        FenneRia.Models.IndexStateLabel.Fresh => $"Last scan {Library.LastScanned?.ToString("yyyy-MM-dd")}",
        FenneRia.Models.IndexStateLabel.Indexed => $"Fresh — scanned {Library.LastScanned?.ToString("yyyy-MM-dd")}",
        FenneRia.Models.IndexStateLabel.NotScanned => "Never scanned",
        FenneRia.Models.IndexStateLabel.Failed => ScanTargetErrorMessages.Explain(_failedCategory),
        _ => ""
    };

    private string LibraryTooltip
    {
        get
        {
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(StateTooltip))
                lines.Add(StateTooltip);
            // ItemCount is preferred over FileCount; null or non-positive counts are left out, and
            // exactly 1 reads "1 item".
            var fc = Library.ItemCount ?? Library.FileCount;
            if (fc > 0)
                lines.Add($"{fc:N0} item{(fc == 1 ? "" : "s")}");
            // Quota usage is preferred over TotalBytes, and a null or zero size is left out.
            var size = Library.QuotaUsedBytes ?? Library.TotalBytes;
            if (size > 0)
                lines.Add(FileSizeFormatter.FormatAllowZero(size));
            // Yields an empty tooltip when no line qualifies.
            return string.Join(" · ", lines);
        }
    }

    private string DashOffsetStr
    {
        get
        {
            var job = CurrentJob;
            // No job means an offset equal to the circumference, which hides the whole arc.
            if (job == null) return _circumferenceStr;

            // Without an estimate, Progress is read against 100. Progress 40 gives pct 0.4 and an
            // offset of 81.68 × 0.6 = 49.01. A total of zero or below gives an empty ring, and the
            // clamp keeps over-counting from going negative.
            var total = job.EstimatedTotal ?? 100;
            var pct = total > 0 ? Math.Clamp(job.Progress / (double)total, 0.0, 1.0) : 0.0;
            return (_circumference * (1.0 - pct)).ToString("F2");
        }
    }

    protected override void OnInitialized()
    {
        // Both sources share one handler. Dispose must remove both, or the singletons keep this
        // component alive.
        State.OnChange += OnStateChanged;
        Jobs.OnChange += OnStateChanged;
    }

    /// <summary>
    /// Loads the scan failure's cause once per drive, after a render that shows the failed state.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (IndexState != FenneRia.Models.IndexStateLabel.Failed)
        {
            // Ready again, so a recurring failure reloads its cause rather than holding the old one.
            _failedHealthDriveId = null;
            _failedCategory = null;
            return;
        }

        var driveId = Library.DriveId;
        // Covers every re-render while still failed, including the one StateHasChanged below
        // triggers, so the fetch is not repeated.
        if (_failedHealthDriveId == driveId)
        {
            return;
        }

        // Set before the await so renders during the call do not start a second request.
        _failedHealthDriveId = driveId;
        try
        {
            var health = await DriveIndex.CallAsync(d => d.GetDriveScanHealth(driveId));
            // By now the component may be gone, the state may have left Failed (which cleared the
            // ID), or the node may show another drive, so the reply is dropped.
            if (_disposed || _failedHealthDriveId != driveId)
            {
                return;
            }

            // A null health record leaves the category null for Explain.
            _failedCategory = health?.LastErrorCategory;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // The drive ID stays set, so a failed load is not retried until the state leaves
            // Failed and returns.
            Log.Debug(ex, "Scan health load failed for {DriveId}", driveId);
        }
    }

    private bool _disposed;

    private void OnStateChanged()
    {
        // Events can still arrive after Dispose has started; they are ignored rather than
        // scheduling a render.
        if (_disposed) return;
        _render.Notify();
    }

    private async Task Select()
    {
        // Also serves as the "Open in Explorer" menu action.
        await Workspace.ExecuteAsync(
            new OpenLibraryWorkspace(Site, Library, true));
    }

    private void ShowLibraryContextMenu(MouseEventArgs e)
    {
        // The list is rebuilt on every right-click, so the group submenu reflects
        // SiteGroups.Groups at that moment.
        var items = new List<ContextMenuItem>
        {
            new("Open in Explorer", Select),
            ContextMenuItem.Sep(),
            new("Scan Now", () => StartScanAsync(ScanDepth.Quick, "Scan")),
            new("Full Rescan", () => StartScanAsync(ScanDepth.Full, "Full rescan")),
            new("Clear Cache", ClearCacheAsync),
            BuildAddToGroupItem(),
        };
        Menu.Show(e.ClientX, e.ClientY, items);
    }

    // Adds the library to a group; existing memberships are left untouched.
    private ContextMenuItem BuildAddToGroupItem()
    {
        var children = new List<ContextMenuItem>();
        foreach (var group in SiteGroups.Groups)
        {
            // Each handler captures the group's ID and name as they were when the menu opened.
            var groupId = group.Id;
            var groupName = group.Name;
            children.Add(new ContextMenuItem(groupName, async () =>
            {
                try
                {
                    await SiteGroupRepo.AddMemberAsync(groupId, "library", Site.SiteId, Library.DriveId);
                    // Groups are reloaded before the success toast so the shared state reflects
                    // the new membership. A failure in either call lands in the error toast.
                    await SiteGroups.ReloadAsync();
                    Toasts.Success($"Added to “{groupName}”.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "AddMember failed (group {GroupId}, drive {DriveId})", groupId, Library.DriveId);
                    Toasts.Error("Add to group failed.");
                }
            }));
        }

        // The separator appears only when groups exist, so the submenu never starts with one.
        if (children.Count > 0)
        {
            children.Add(ContextMenuItem.Sep());
        }

        // Always offer creation; creating lands on the settings group manager rather than a modal
        children.Add(new ContextMenuItem("New group…", () =>
        {
            Nav.NavigateTo("/settings?tab=groups");
            return Task.CompletedTask;
        }));

        return ContextMenuItem.WithSubmenu("Add to group", children);
    }

    private async Task ClearCacheAsync()
    {
        var driveId = Library.DriveId;
        try
        {
            await DriveIndex.CallAsync(d => d.InvalidateDrive(driveId));
            Toasts.Success($"Cleared cache for {Library.DisplayName}");
            // Only when this library is the one open is a change notification raised, so its views
            // refresh. This node's own handler also receives it.
            if (State.CurrentLibrary?.DriveId == Library.DriveId)
                State.NotifyStateChanged();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to clear cache for {DriveId}", Library.DriveId);
            Toasts.Error("Clear cache failed");
        }
    }

    // A context-menu scan of this one library.
    private async Task StartScanAsync(ScanDepth depth, string fullLabel)
    {
        try
        {
            // AlreadyInProgress and UpToDate give info toasts, and Failed gives an error. Any
            // other outcome is silent, leaving the job state to show the ring. A thrown exception
            // is logged and shown with the same text as Failed.
            var outcome = await Scans.ScanLibraryAsync(Library.DriveId, depth);
            if (outcome == ScanDispatchOutcome.AlreadyInProgress)
            {
                Toasts.Info($"{fullLabel} is already in progress for {Library.DisplayName}");
                return;
            }
            if (outcome == ScanDispatchOutcome.UpToDate)
            {
                // A scan of an up-to-date library is not an error; say why nothing happened.
                Toasts.Info($"{Library.DisplayName} is already up to date");
                return;
            }
            if (outcome == ScanDispatchOutcome.Failed)
            {
                Toasts.Error($"{fullLabel} could not start");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Library scan failed to queue for {DriveId}", Library.DriveId);
            Toasts.Error($"{fullLabel} could not start");
        }
    }

    public void Dispose()
    {
        // Set first so a pending health load or late event sees the disposed flag.
        _disposed = true;
        State.OnChange -= OnStateChanged;
        Jobs.OnChange -= OnStateChanged;
        _render.Dispose();
    }
}
