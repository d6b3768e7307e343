/*
 * Renders the application footer: connection status and an update chip on the left, and job
 * activity with jobs and log buttons on the right. The center shows jobs counts, the last analysis
 * time, workspace comparison totals or browse statistics, depending on the current page and state.
 * OnInitialized subscribes to several state and service events. Each handler checks _disposed and
 * calls Notify on a RenderCoalescer that was built with InvokeAsync and UpdateAsync. UpdateAsync
 * reloads the last-scan timestamp only when a general change has set a flag, then re-renders, and
 * Dispose sets _disposed before removing the same handlers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.State;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Time;
using Serilog;

namespace FenneRia.Components.Chrome;

public class FooterBar : ComponentBase, IDisposable
{
    [Inject] IDisplayTimeService DisplayTime { get; set; } = default!;
    [Inject] IUpdateService Updates { get; set; } = default!;
    [Inject] IAnalysisService Analysis { get; set; } = default!;
    [Inject] FenneRia.State.WorkspaceStore Workspace { get; set; } = default!;
    [Inject] AppState State { get; set; } = default!;
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Inject] IAuthService Auth { get; set; } = default!;
    [Inject] JobsState Jobs { get; set; } = default!;
    [Inject] JobsDrawerState JobsDrawer { get; set; } = default!;
    [Inject] LogDrawerState LogDrawer { get; set; } = default!;
    [Inject] LogService Logs { get; set; } = default!;
    [Inject] BrowseStatsState Stats { get; set; } = default!;

    /// <summary>
    /// Set first thing in Dispose. Checked by every handler and again after each await, so no
    /// refresh or render is requested once teardown has begun.
    /// </summary>
    bool _disposed;
    /// <summary>
    /// Latest analytics timestamp for _lastScanDrive. It is null when there is no current library
    /// or the stored value could not be parsed.
    /// </summary>
    DateTime? _lastScan;
    string? _lastScanDrive;
    /// <summary>
    /// Drive whose analytics fetch is in flight. While it equals a requested drive, a second fetch
    /// for that drive is not started.
    /// </summary>
    string? _lastScanFetchDrive;
    /// <summary>
    /// Set when a request for the in-flight drive arrives during the fetch, so RefreshLastScanAsync
    /// runs once more after it ends.
    /// </summary>
    bool _lastScanRefetchRequested;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set it (1) and consume it (0)
    /// atomically. A value of 1 means OnChanged fired since the last UpdateAsync.
    /// </summary>
    int _lastScanRefreshRequested;
    /// <summary>
    /// Every event handler requests renders through this object rather than calling StateHasChanged
    /// directly. The actual render happens in UpdateAsync.
    /// </summary>
    readonly RenderCoalescer _render;
    /// <summary>
    /// Bound to the ConfirmModal IsOpen parameter. Set by the update chip, cleared by confirm or
    /// cancel.
    /// </summary>
    bool _updateConfirmOpen;

    public FooterBar()
    {
        // Built in the constructor because a field initializer cannot refer to the instance
        // methods InvokeAsync and UpdateAsync.
        _render = new RenderCoalescer(InvokeAsync, UpdateAsync);
    }

    /// <summary>
    /// Hand-written render tree: each sequence number is a fixed literal per call site so Blazor
    /// can diff. Any new element needs its own unique number, including inside the separate center
    /// branches.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Shared by the Jobs and Logs buttons so both look the same.
        const string toolButtonClass = "flex items-center gap-1.5 rounded text-[11px] text-white/50 hover:text-white/80 hover:bg-white/10 h-6 px-2 transition-colors";

        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "app-footer h-10 flex items-center px-4 flex-shrink-0 z-30");
        builder.AddAttribute(2, "style", "background-color: var(--bg-footer); border-top: 1px solid var(--footer-border);");

        // Left: connection state and update chip
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "flex items-center gap-2 text-[11px]");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex items-center gap-1.5");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "id", "connection-dot");
        builder.AddAttribute(9, "class", ConnectionDotClass);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n            ");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "id", "connection-text");
        builder.AddAttribute(13, "class", "text-white/50");
        builder.AddContent(14, ConnectionLabel);
        builder.CloseElement();
        builder.CloseElement();
        // UpdateReady is true for both the Ready and BlockedByApp phases, so the chip shows even
        // when the update cannot be applied right away.
        if (UpdateReady)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "footer-update-chip");
            // Clicking only opens the confirmation modal. The update itself starts in
            // ApplyUpdateAsync.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PromptUpdate));
            builder.AddAttribute(19, "title", "An update is available — click to update and restart");
            builder.AddMarkupContent(20, "<svg aria-hidden=\"true\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M12 4v12m0 0l-4-4m4 4l4-4M5 20h14\"></path></svg>\r\n                Update available\r\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n\r\n    ");

        // Center: page-specific statistics
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "flex-1 flex items-center justify-center gap-4 text-[11px]");
        // Branches are tried in order: jobs page, then analyze page only when a scan time is
        // loaded, then an active comparison, then browse stats. For example, on an assess page
        // before the fetch finishes, the comparison or stats branch shows instead.
        if (IsJobsPage)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "footer-stat");
            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "footer-stat-value font-mono");
            builder.AddContent(28, Jobs.ActiveCount);
            builder.AddContent(29, " running");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n                ");
            builder.AddMarkupContent(31, "<span class=\"footer-stat-label\">,</span>\r\n                ");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "footer-stat-value font-mono");
            builder.AddContent(34, Jobs.VisibleHistoryCount);
            builder.CloseElement();
            builder.AddMarkupContent(35, "\r\n                ");
            builder.AddMarkupContent(36, "<span class=\"footer-stat-label\">in history</span>");
            builder.CloseElement();
        }
        else if (IsAnalyzePage && _lastScan is { } lastScan)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "footer-stat");
            builder.AddMarkupContent(39, "<span class=\"footer-stat-label\">Last scan</span>\r\n                ");
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "footer-stat-value font-mono");
            // The time is converted by the display service. The date part uses the fixed pattern
            // yyyy-MM-dd and the time part uses the service's seconds pattern.
            var lastScanLocal = DisplayTime.ToDisplay(lastScan);
            builder.AddContent(42, lastScanLocal.ToString("yyyy-MM-dd " + DisplayTime.TimeWithSecondsPattern));
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Workspace.ActiveComparison is { } comparison)
        {
            var summary = comparison.Summary;
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "footer-comparison-summary");
            builder.AddAttribute(45, "role", "status");
            builder.AddAttribute(46, "aria-live", "polite");
            // Gives screen readers the same totals as one sentence; the aria-live region announces
            // changes politely.
            builder.AddAttribute(47, "aria-label", ComparisonSummaryLabel(comparison));
            builder.OpenElement(48, "span");
            builder.AddAttribute(49, "class", "footer-comparison-stage");
            builder.AddContent(50, ComparisonStageLabel(comparison));
            builder.CloseElement();
            builder.AddMarkupContent(51, "\r\n                <div class=\"footer-divider\"></div>\r\n                ");
            builder.OpenElement(52, "span");
            // N0 adds group separators with no decimals, e.g. 12345 becomes "12,345" under an
            // en-US culture.
            builder.AddContent(53, summary.Total.ToString("N0"));
            builder.AddContent(54, " aligned");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n                <div class=\"footer-divider\"></div>\r\n                ");
            builder.OpenElement(56, "span");
            builder.AddAttribute(57, "class", "match");
            builder.AddContent(58, summary.Equal.ToString("N0"));
            builder.AddContent(59, " matches");
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n                <div class=\"footer-divider\"></div>\r\n                ");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "different");
            builder.AddContent(63, summary.Different.ToString("N0"));
            builder.AddContent(64, " different");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n                <div class=\"footer-divider\"></div>\r\n                ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, "class", "left-only");
            builder.AddContent(68, summary.LeftOnly.ToString("N0"));
            builder.AddContent(69, " left only");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n                <div class=\"footer-divider\"></div>\r\n                ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "right-only");
            builder.AddContent(73, summary.RightOnly.ToString("N0"));
            builder.AddContent(74, " right only");
            builder.CloseElement();
            // The error segment and its divider appear only when at least one error was counted.
            if (summary.Errors > 0)
            {
                builder.AddMarkupContent(75, "<div class=\"footer-divider\"></div>\r\n                    ");
                builder.OpenElement(76, "span");
                builder.AddAttribute(77, "class", "error");
                builder.AddContent(78, summary.Errors.ToString("N0"));
                builder.AddContent(79, " errors");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "footer-stat");
            builder.OpenElement(82, "span");
            builder.AddAttribute(83, "class", "footer-stat-value font-mono");
            // Null counts render as "--" via FormatCount, so unknown stats are distinguishable
            // from zero.
            builder.AddContent(84, FormatCount(Stats.ItemCount));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                ");
            builder.AddMarkupContent(86, "<span class=\"footer-stat-label\">items</span>");
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n            <div class=\"footer-divider\"></div>\r\n            ");
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "footer-stat");
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "footer-stat-value font-mono");
            builder.AddContent(92, FormatCount(Stats.FolderCount));
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n                ");
            builder.AddMarkupContent(94, "<span class=\"footer-stat-label\">folders</span>");
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n            <div class=\"footer-divider\"></div>\r\n            ");
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "footer-stat");
            builder.OpenElement(98, "span");
            builder.AddAttribute(99, "class", "footer-stat-value font-mono");
            builder.AddContent(100, FormatCount(Stats.FileCount));
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n                ");
            builder.AddMarkupContent(102, "<span class=\"footer-stat-label\">files</span>");
            builder.CloseElement();
            builder.AddMarkupContent(103, "\r\n            <div class=\"footer-divider\"></div>\r\n            ");
            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "footer-stat");
            builder.OpenElement(106, "span");
            builder.AddAttribute(107, "class", "footer-stat-value font-mono");
            builder.AddContent(108, FileSizeFormatter.Format(Stats.TotalSize));
            builder.CloseElement();
            builder.AddMarkupContent(109, "\r\n                ");
            builder.AddMarkupContent(110, "<span class=\"footer-stat-label\">total</span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(111, "\r\n\r\n    \r\n    ");

        // Right: activity indicator, jobs and logs buttons
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "flex items-center gap-2");
        // The activity indicator needs both a positive ActiveCount and a non-empty ActiveJobs
        // list. Only the first listed job is described in detail.
        if (Jobs.ActiveCount > 0)
        {
            var activeJobs = Jobs.ActiveJobs;
            if (activeJobs.Count > 0)
            {
                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "footer-stat");
                builder.AddMarkupContent(116, "<span class=\"footer-activity-dot\"></span>");
                // When two or more distinct sites are being indexed, one generic label replaces
                // the per-job description.
                if (MultipleSitesScanning(activeJobs))
                {
                    builder.AddMarkupContent(117, "<span class=\"footer-activity-label\">Indexing multiple sites...</span>");
                }
                else
                {
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "class", "footer-activity-label");
                    builder.AddContent(120, FormatJobIndicator(activeJobs[0]));
                    builder.CloseElement();
                    // The remaining jobs are summarised as a count, e.g. three active jobs show
                    // the first job's label followed by "(+2 more)".
                    if (activeJobs.Count > 1)
                    {
                        builder.OpenElement(121, "span");
                        builder.AddAttribute(122, "class", "footer-stat-label");
                        builder.AddContent(123, "(+");
                        builder.AddContent(124, activeJobs.Count - 1);
                        builder.AddContent(125, " more)");
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(126, "\r\n                <div class=\"w-px h-4 bg-white/10\"></div>");
            }
        }
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "id", "btn-jobs");
        builder.AddAttribute(129, "class", toolButtonClass);
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenJobs));
        builder.AddAttribute(131, "title", "Jobs");
        builder.AddAttribute(132, "aria-label", "Jobs");
        builder.AddMarkupContent(133, "<svg aria-hidden=\"true\" class=\"w-3.5 h-3.5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M19 11H5m14 0a2 2 0 012 2v6a2 2 0 01-2 2H5a2 2 0 01-2-2v-6a2 2 0 012-2m14 0V9a2 2 0 00-2-2M5 11V9a2 2 0 012-2m0 0V5a2 2 0 012-2h6a2 2 0 012 2v2M7 7h10\"></path></svg>\r\n            Jobs\r\n");
        // The count badge is omitted entirely at zero instead of showing "(0)".
        if (Jobs.ActiveCount > 0)
        {
            builder.OpenElement(134, "span");
            builder.AddAttribute(135, "id", "jobs-count");
            builder.AddAttribute(136, "class", "text-white/80 font-mono");
            builder.AddContent(137, "(");
            builder.AddContent(138, Jobs.ActiveCount);
            builder.AddContent(139, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(140, "\r\n        <div class=\"w-px h-4 bg-white/10\"></div>\r\n        ");
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", toolButtonClass);
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLogs));
        builder.AddAttribute(144, "title", "Toggle log drawer");
        builder.AddAttribute(145, "aria-label", "Toggle log drawer");
        builder.AddMarkupContent(146, "<svg aria-hidden=\"true\" class=\"w-3.5 h-3.5\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M9 12h6m-6 4h6m2 5H7a2 2 0 01-2-2V5a2 2 0 012-2h5.586a1 1 0 01.707.293l5.414 5.414a1 1 0 01.293.707V19a2 2 0 01-2 2z\"></path></svg>\r\n            Logs ");
        builder.OpenElement(147, "span");
        builder.AddAttribute(148, "id", "log-count");
        builder.AddAttribute(149, "class", "text-white/30 font-mono");
        builder.AddContent(150, "(");
        // Recomputed on every render by scanning all log entries against the drawer's current
        // minimum level.
        builder.AddContent(151, FilteredLogCount);
        builder.AddContent(152, ")");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(153, "\r\n\r\n");

        // The modal is always part of the tree; its visibility comes only from _updateConfirmOpen.
        builder.OpenComponent<ConfirmModal>(154);
        builder.AddComponentParameter(155, "IsOpen", _updateConfirmOpen);
        builder.AddComponentParameter(156, "Title", "Update FenneRia?");
        builder.AddComponentParameter(157, "Body", "FenneRia will download the update if needed and restart. If a job is still running, the restart waits until it finishes.");
        builder.AddComponentParameter(158, "ConfirmLabel", "Update & restart");
        builder.AddComponentParameter(159, "OnConfirm", EventCallback.Factory.Create(this, ApplyUpdateAsync));
        // Cancel just clears the flag. An EventCallback bound to this component re-renders it
        // after the handler, which hides the modal.
        builder.AddComponentParameter(160, "OnCancel", EventCallback.Factory.Create(this, () => { _updateConfirmOpen = false; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each subscription here has a matching removal in Dispose. Workspace changes use their own
    /// handler so they do not trigger a last-scan refresh.
    /// </summary>
    protected override void OnInitialized()
    {
        Stats.OnChange += OnChanged;
        Logs.OnChange += OnChanged;
        Jobs.OnChange += OnChanged;
        State.OnChange += OnChanged;
        Workspace.OnChange += OnWorkspaceChanged;
        LogDrawer.OnChange += OnChanged;
        Nav.LocationChanged += OnLocationChanged;
        Updates.StateChanged += OnUpdateChanged;
    }

    /// <summary>
    /// Update-state changes only request a render; they never set the last-scan refresh flag.
    /// </summary>
    void OnUpdateChanged(UpdateSnapshot _)
    {
        if (_disposed) return;
        _render.Notify();
    }

    bool UpdateReady => Updates.CurrentState.Phase is UpdatePhase.Ready or UpdatePhase.BlockedByApp;

    void PromptUpdate()
    {
        _updateConfirmOpen = true;
    }

    /// <summary>
    /// The flag is cleared before awaiting, so the modal can close at the first yield instead of
    /// staying open for the whole check cycle.
    /// </summary>
    async Task ApplyUpdateAsync()
    {
        _updateConfirmOpen = false;
        // forceApply asks the cycle to apply the update. CancellationToken.None means the run is
        // not cancelled by anything in this component.
        await Updates.RunCheckCycleAsync(forceApply: true, CancellationToken.None);
    }

    /// <summary>
    /// Navigation goes through OnChanged so the page checks are re-evaluated and the last-scan
    /// value is refreshed for the new route.
    /// </summary>
    void OnLocationChanged(object? _, LocationChangedEventArgs __)
    {
        OnChanged();
    }

    /// <summary>
    /// Workspace changes only affect the comparison section, so they skip the last-scan refresh
    /// flag.
    /// </summary>
    void OnWorkspaceChanged()
    {
        if (_disposed) return;
        _render.Notify();
    }

    void OnChanged()
    {
        if (_disposed) return;
        Interlocked.Exchange(ref _lastScanRefreshRequested, 1);
        _render.Notify();
    }

    /// <summary>
    /// Runs when the coalescer invokes it. It consumes the refresh flag atomically so one fetch
    /// serves every OnChanged call made before it, and re-checks _disposed after awaiting the
    /// fetch.
    /// </summary>
    async Task UpdateAsync()
    {
        if (_disposed) return;
        if (Interlocked.Exchange(ref _lastScanRefreshRequested, 0) == 1)
        {
            await RefreshLastScanAsync();
            if (_disposed) return;
        }
        StateHasChanged();
    }

    /// <summary>
    /// Loads the latest analytics time for the current library's drive. A cached non-null value for
    /// the same drive short-circuits. A null result is not cached, so that drive is fetched again
    /// on the next change.
    /// </summary>
    async Task RefreshLastScanAsync()
    {
        var driveId = State.CurrentLibrary?.DriveId;
        // With no library or drive id, both cached values are reset so the analyze-page stat
        // disappears.
        if (string.IsNullOrEmpty(driveId))
        {
            _lastScan = null;
            _lastScanDrive = null;
            return;
        }

        if (driveId == _lastScanDrive && _lastScan != null) return;

        // Collapse concurrent requests for the same drive (OnChanged fan-out).
        if (driveId == _lastScanFetchDrive)
        {
            _lastScanRefetchRequested = true;
            return;
        }

        // Marks the fetch as in flight and clears any stale refetch request before the await opens
        // a window for re-entry.
        _lastScanFetchDrive = driveId;
        _lastScanRefetchRequested = false;
        try
        {
            // Task.Run moves the synchronous analytics lookup off the calling thread.
            var row = await Task.Run(() => Analysis.GetLatestAnalytics(driveId));
            DateTime? ts = null;
            // RoundtripKind keeps the kind written in the string, e.g. a trailing Z yields a UTC
            // value. A missing row, empty text or a failed parse leaves ts null.
            if (row != null && !string.IsNullOrEmpty(row.ComputedAt) &&
                DateTime.TryParse(row.ComputedAt, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
            {
                ts = dt;
            }

            // If the current library changed during the fetch, the result is dropped and the
            // cached drive stays as it was.
            if (State.CurrentLibrary?.DriveId != driveId) return;

            _lastScan = ts;
            _lastScanDrive = driveId;
        }
        catch (Exception ex)
        {
            // Failures are logged at debug level only and the previously cached values are kept.
            Log.Debug(ex, "FooterBar last-scan fetch failed for {DriveId}", driveId);
        }
        finally
        {
            // Clears the in-flight marker only if it still names this drive.
            if (_lastScanFetchDrive == driveId)
                _lastScanFetchDrive = null;
        }

        // Replays a request that was collapsed during the fetch. If a non-null time was just
        // cached, the replay returns at the cache check.
        if (_lastScanRefetchRequested && !_disposed)
            await RefreshLastScanAsync();
    }

    bool IsAnalyzePage
    {
        get
        {
            // The base-relative path is matched by case-insensitive prefix, so "Remediate/x"
            // matches and so would "assessment".
            var path = Nav.ToBaseRelativePath(Nav.Uri).TrimStart('/');
            return path.StartsWith("assess", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("remediate", StringComparison.OrdinalIgnoreCase);
        }
    }

    void OpenJobs()
    {
        JobsDrawer.Toggle();
    }

    /// <summary>
    /// Counts entries at or above the drawer's minimum display level, so the badge tracks the
    /// drawer's filter.
    /// </summary>
    int FilteredLogCount => Logs.Entries.Count(e => e.Level >= LogDrawer.MinDisplayLevel);

    void ToggleLogs()
    {
        LogDrawer.Toggle();
    }

    static string FormatCount(int? n) => n.HasValue ? n.Value.ToString() : "--";

    /// <summary>
    /// Staleness is only reported after a completed run. For example, stale results with no
    /// completion time still read "Ready".
    /// </summary>
    string ComparisonStageLabel(FenneRia.State.WorkspaceCompareState comparison)
    {
        if (comparison.ResultsAreStale && comparison.LastCompletedUtc != null)
            return "Results need refresh";

        if (comparison.LastCompletedUtc is not { } completedUtc)
            return "Ready";

        var completedLocal = DisplayTime.ToDisplay(completedUtc);
        // The date uses the fixed M/d/yyyy pattern while the time follows the display service's
        // pattern.
        return $"Completed {completedLocal:M/d/yyyy} {completedLocal.ToString(DisplayTime.TimePattern)}";
    }

    string ComparisonSummaryLabel(FenneRia.State.WorkspaceCompareState comparison)
    {
        var s = comparison.Summary;
        var stage = ComparisonStageLabel(comparison);
        // Mirrors the visible segments in the same order. The errors part is appended only when
        // Errors is positive.
        return $"{stage}; {s.Total:N0} aligned; {s.Equal:N0} matches; {s.Different:N0} different; {s.LeftOnly:N0} left only; {s.RightOnly:N0} right only"
            + (s.Errors > 0 ? $"; {s.Errors:N0} errors" : "");
    }

    /// <summary>
    /// Maps known job types to a verb and shows unknown types by their raw name. Detail is chosen
    /// in order: byte progress, then file count, then site or library name, then the bare verb.
    /// </summary>
    static string FormatJobIndicator(ActiveJob job)
    {
        var action = job.JobType switch
        {
            "Scan" or "IndexBackground" or "TenantQuickScan" or "MultiSiteScan" => "Indexing",
            "MetadataScan" => "Metadata scan",
            "Analysis" or "AnalysisRecovery" => "Analyzing",
            "Export" => "Exporting",
            "Cleanup" => "Cleaning up",
            "Copy" => "Copying",
            "Compare" => "Comparing",
            "Reconcile" => "Reconciling",
            "Upload" => "Uploading",
            "Download" => "Downloading",
            _ => job.JobType
        };

        // Upload/Download: show bytes progress (used when total size is known)
        if (job.JobType is "Upload" or "Download" && job.TotalBytes is > 0)
        {
            return $"{action}... {FormatBytes(job.BytesTransferred ?? 0)}/{FormatBytes(job.TotalBytes.Value)}";
        }

        // Export/transfer: show file count
        if (job.JobType is "Export" or "Upload" or "Download" && job.Progress > 0)
        {
            return job.EstimatedTotal is > 0
                ? $"{action}... {job.Progress:N0}/{job.EstimatedTotal:N0} files"
                : $"{action}... {job.Progress:N0} files";
        }

        // Prefer the site name, fall back to the library name
        var target = !string.IsNullOrEmpty(job.SiteName) ? job.SiteName : job.LibraryName;
        if (!string.IsNullOrEmpty(target))
        {
            return $"{action} {target}...";
        }

        return $"{action}...";
    }

    /// <summary>
    /// Take(2) stops enumeration after two distinct non-empty site names, which is all the answer
    /// needs. Names that differ only by case count as one site.
    /// </summary>
    static bool MultipleSitesScanning(IReadOnlyList<ActiveJob> jobs)
    {
        var distinctSites = jobs
            .Where(j => j.JobType is "Scan" or "IndexBackground" or "TenantQuickScan" or "MultiSiteScan")
            .Select(j => j.SiteName)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(2)
            .Count();
        return distinctSites > 1;
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or TB is reached. For example, 1536 gives "1.5 KB", while
    /// 1023 stays in bytes as "1,023 B" with no decimals.
    /// </summary>
    static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        double d = bytes;
        int i = 0;
        while (d >= 1024 && i < sizes.Length - 1)
        {
            d /= 1024;
            i++;
        }
        return i == 0 ? $"{d:N0} {sizes[i]}" : $"{d:N1} {sizes[i]}";
    }

    /// <summary>
    /// Case-insensitive prefix match on the base-relative path, like IsAnalyzePage.
    /// </summary>
    bool IsJobsPage
    {
        get
        {
            var path = Nav.ToBaseRelativePath(Nav.Uri).TrimStart('/');
            return path.StartsWith("jobs", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Any auth mode other than None counts as connected for the label and the dot.
    /// </summary>
    bool IsConnected => Auth.CurrentMode != AuthMode.None;
    string ConnectionLabel => IsConnected ? "Connected" : "Disconnected";
    string ConnectionDotClass => IsConnected ? "status-dot-connected" : "status-dot-disconnected";

    /// <summary>
    /// _disposed is set before unsubscribing, so a handler already running while this executes
    /// returns early.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        Stats.OnChange -= OnChanged;
        Logs.OnChange -= OnChanged;
        Jobs.OnChange -= OnChanged;
        State.OnChange -= OnChanged;
        Workspace.OnChange -= OnWorkspaceChanged;
        LogDrawer.OnChange -= OnChanged;
        Nav.LocationChanged -= OnLocationChanged;
        Updates.StateChanged -= OnUpdateChanged;
        _render.Dispose();
    }
}
