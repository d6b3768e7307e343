/*
 * Renders the jobs drawer from JobsState. Active jobs appear as card rows and paused or finished
 * jobs as table rows, each narrowed first by the job-type dropdown and then by the selected status
 * tab. JobsState.OnChange notifications go through a RenderCoalescer, whose Update callback prunes
 * stale report-button refs and re-renders. Row buttons call IJobService to pause, resume or cancel
 * (cancel only after the confirm modal), ISiteScanService to retry a failed scan, and
 * FeedbackUiState to open a failure report. Per-job busy sets block repeat clicks until each call
 * settles. Dispose sets a flag that in-flight handlers check before re-rendering.
 */
using System.Collections.Concurrent;
using FenneRia.Components.Common;
using FenneRia.Feedback.Common;
using FenneRia.Models;
using FenneRia.Services;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Time;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Serilog;

namespace FenneRia.Components.Jobs;

/// <summary>
/// Drawer for jobs, split into status tabs: Active, Queued, Paused, Completed,
/// Failed and Cancelled. The "BG" badge marks silent background jobs that the
/// user didn't explicitly trigger.
/// </summary>
public class JobsPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Tab ids: these must match the Id values in JobTabs, because every switch below compares
    /// _activeTab and tab.Id against these constants.
    /// </summary>
    private const string TabActive = "active";
    private const string TabQueued = "queued";
    private const string TabPaused = "paused";
    private const string TabCompleted = "completed";
    private const string TabFailed = "failed";
    private const string TabCancelled = "cancelled";

    /// <summary>
    /// Passed as the limit argument to JobSvc.GetJobDetailItems when a history row is expanded.
    /// </summary>
    private const int DetailItemCap = 500;

    [Inject] private IDisplayTimeService DisplayTime { get; set; } = default!;
    [Inject] private IPrivacySanitizer Sanitizer { get; set; } = default!;
    [Inject] private FeedbackUiState Feedback { get; set; } = default!;
    [Inject] private ISiteScanService Scans { get; set; } = default!;
    [Inject] private ToastService Toasts { get; set; } = default!;
    [Inject] private IJobService JobSvc { get; set; } = default!;
    [Inject] private JobsState Jobs { get; set; } = default!;

    /// <summary>
    /// Set first thing in Dispose; every async handler checks it after its await so that it never
    /// calls StateHasChanged on a disposed component.
    /// </summary>
    private bool                  _disposed;
    /// <summary>
    /// Holds one of the TypeFilterOptions values; "all" turns the type filter off in
    /// MatchesTypeFilter.
    /// </summary>
    private string                _filterType = "all";
    /// <summary>
    /// Decides which list the body shows: the Active and Queued tabs draw from ActiveJobs, the
    /// other four from VisibleHistory.
    /// </summary>
    private string                _activeTab = TabActive;
    /// <summary>
    /// Bound to the ConfirmModal's IsOpen. OpenCancelConfirm sets it, and ConfirmCancelAsync and
    /// CancelConfirmDismissed clear it.
    /// </summary>
    private bool                  _cancelConfirmOpen;
    /// <summary>
    /// Id of the job the confirm modal is asking about. It is snapshotted and nulled before the
    /// cancel call so that a later open cannot mix with this one.
    /// </summary>
    private string?               _pendingCancelJobId;
    /// <summary>
    /// The four busy maps are used as sets keyed by JobId, and the byte value is never read. TryAdd
    /// failing means a call for that job is already in flight. ContainsKey drives the matching
    /// button's Disabled state. _cancelBusy is shared by active rows and paused history rows.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _cancelBusy = new();
    private readonly ConcurrentDictionary<string, byte> _retryBusy  = new();
    private readonly ConcurrentDictionary<string, byte> _pauseBusy  = new();
    private readonly ConcurrentDictionary<string, byte> _resumeBusy = new();
    // Report-button element refs, keyed by JobId, captured per history row so the
    // report session can return keyboard focus to the invoking button.
    private readonly Dictionary<string, Button> _reportButtons = new();
    /// <summary>
    /// Label and type of the job pending cancel, read by CancelNoun and CancelConfirmBody when
    /// building the modal text. They are not cleared on close, which is harmless because the modal
    /// is hidden then.
    /// </summary>
    private string? _pendingCancelLabel = "";
    private string? _pendingCancelType = "";
    /// <summary>
    /// JobIds whose history row is expanded. Switching tabs leaves this set alone, so a row is
    /// still open when its tab comes back.
    /// </summary>
    private readonly HashSet<string> _expandedJobs = new();
    /// <summary>
    /// Per-job cache of detail records. A missing key renders "Loading…", and an empty list renders
    /// the "no per-item failures" message. Entries are never refetched while this component lives.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<JobDetailItemRecord>> _detailItems = new();
    /// <summary>
    /// Collapses bursts of JobsState change events into single Update calls; see OnJobsChanged.
    /// </summary>
    private readonly RenderCoalescer _render;

    /// <summary>
    /// The coalescer is built in the constructor so that it exists before OnInitialized subscribes
    /// to JobsState.
    /// </summary>
    public JobsPanel()
    {
        // InvokeAsync is handed over so the coalescer can run Update on the component's render
        // context rather than on the thread that raised the change.
        _render = new RenderCoalescer(InvokeAsync, Update);
    }

    /// <summary>
    /// Value is compared against the job's JobType in MatchesTypeFilter, and Label is the text in
    /// the dropdown. Only "Cleanup" is widened to related types, so "Export" does not match
    /// "Upload" jobs even though TypeClass styles both alike.
    /// </summary>
    private static readonly (string Value, string Label)[] TypeFilterOptions =
    [
        ("all", "All Types"),
        ("Scan", "Scan"),
        ("IndexBackground", "Index"),
        ("Analysis", "Analysis"),
        ("Cleanup", "Cleanup"),
        ("Export", "Export"),
        ("Copy", "Copy"),
        ("MetadataScan", "Metadata"),
        ("Upload", "Upload"),
        ("Download", "Download")
    ];

    /// <summary>
    /// Noun for the cancel modal's title and button. Any type other than Download, Upload or Copy,
    /// including null, reads as "scan".
    /// </summary>
    private string CancelNoun() => _pendingCancelType switch
    {
        "Download" => "download",
        "Upload"   => "upload",
        "Copy"     => "copy",
        _          => "scan",
    };

    /// <summary>
    /// Picks the transfer wording for Download, Upload and Copy and the scan wording for everything
    /// else, then inserts the job's display label at {0}.
    /// </summary>
    private string CancelConfirmBody()
    {
        const string ScanBody =
            "Cancelling \"{0}\" will discard all scan progress for this library. The next scan will start fresh.\n\n" +
            "If you want to stop the scan and resume it later, use Pause instead.";
        const string TransferBody =
            "Cancelling \"{0}\" will stop the transfer and discard its progress.\n\n" +
            "If you want to stop it and resume later, use Pause instead.";

        // The label is passed as a format argument, not as part of the format string, so braces in
        // a library name cannot break string.Format.
        return _pendingCancelType is "Download" or "Upload" or "Copy"
            ? string.Format(TransferBody, _pendingCancelLabel)
            : string.Format(ScanBody,     _pendingCancelLabel);
    }

    /// <summary>
    /// Order here is the left-to-right order of the tab buttons in RenderHeader.
    /// </summary>
    private static readonly JobTab[] JobTabs =
    [
        new("active", "Active"),
        new("queued", "Queued"),
        new("paused", "Paused"),
        new("completed", "Completed"),
        new("failed", "Failed"),
        new("cancelled", "Cancelled")
    ];

    /// <summary>
    /// Id is one of the Tab* constants and Label is the visible tab text.
    /// </summary>
    private sealed record JobTab(string Id, string Label);

    /// <summary>Active jobs (including queued ones) that pass the job-type filter.</summary>
    private IReadOnlyList<ActiveJob> TypeFilteredActive =>
        Jobs.ActiveJobs.Where(j => MatchesTypeFilter(j.JobType)).ToList();

    /// <summary>
    /// History that already passes the job-type filter.
    /// </summary>
    private IReadOnlyList<CompletedJob> TypeFilteredHistory =>
        Jobs.VisibleHistory
            .Where(j => MatchesTypeFilter(j.JobType))
            .ToList();

    /// <summary>
    /// Everything that is not Queued lands on the Active tab, including Pausing jobs, which
    /// RenderActiveJob then draws in amber.
    /// </summary>
    private IReadOnlyList<ActiveJob> ActiveTabJobs =>
        TypeFilteredActive.Where(j => !StatusEquals(j.Status, "Queued")).ToList();

    /// <summary>
    /// Status is compared case-insensitively through StatusEquals, so "queued" and "Queued" both
    /// land here.
    /// </summary>
    private IReadOnlyList<ActiveJob> QueuedTabJobs =>
        TypeFilteredActive.Where(j => StatusEquals(j.Status, "Queued")).ToList();

    /// <summary>
    /// History tabs return an empty list here, so BuildRenderTree shows either active cards or
    /// history rows, never both.
    /// </summary>
    private IReadOnlyList<ActiveJob> CurrentActiveJobs => _activeTab switch
    {
        TabQueued => QueuedTabJobs,
        TabActive => ActiveTabJobs,
        _ => []
    };

    /// <summary>
    /// Mirror of CurrentActiveJobs: Active and Queued return empty, and each history tab filters
    /// VisibleHistory by its status.
    /// </summary>
    private IReadOnlyList<CompletedJob> CurrentHistoryJobs => _activeTab switch
    {
        TabPaused => HistoryByStatus("Paused"),
        TabCompleted => HistoryByStatus("Completed"),
        TabFailed => HistoryByStatus("Failed"),
        TabCancelled => HistoryByStatus("Cancelled"),
        _ => []
    };

    /// <summary>
    /// Counts every type-filtered job across all tabs, not only the current tab. Each access
    /// rebuilds both filtered lists, because these properties do not cache.
    /// </summary>
    private int FilteredTotal => TypeFilteredActive.Count + TypeFilteredHistory.Count;
    /// <summary>
    /// Title for the EmptyState shown when the current tab has neither active nor history rows.
    /// Unknown ids fall back to the Active wording.
    /// </summary>
    private string EmptyTitle => _activeTab switch
    {
        TabQueued => "No queued jobs",
        TabPaused => "No paused jobs",
        TabCompleted => "No completed jobs",
        TabFailed => "No failed jobs",
        TabCancelled => "No cancelled jobs",
        _ => "No active jobs"
    };

    /// <summary>
    /// Body text for that EmptyState, chosen per tab in the same way as EmptyTitle.
    /// </summary>
    private string EmptyBody => _activeTab switch
    {
        TabQueued => "Jobs waiting for a worker will appear here.",
        TabPaused => "Paused scans and transfers will appear here.",
        TabCompleted => "Completed jobs will appear here as operations finish.",
        TabFailed => "Failed jobs will appear here if an operation cannot finish.",
        TabCancelled => "Cancelled jobs will appear here after a user request.",
        _ => "Jobs will appear here when scans or operations are running."
    };

    /// <summary>
    /// Called from the tab button's EventCallback; Blazor re-renders after the handler, so setting
    /// the field is enough.
    /// </summary>
    private void SelectTab(string tab)
    {
        // Clicking the tab that is already selected changes nothing.
        if (_activeTab == tab) return;
        _activeTab = tab;
    }

    /// <summary>
    /// Badge number for each tab. Each call runs the type filter again over the full lists, so each
    /// header render does this once per tab.
    /// </summary>
    private int CountForTab(string tab) => tab switch
    {
        TabActive => ActiveTabJobs.Count,
        TabQueued => QueuedTabJobs.Count,
        TabPaused => HistoryByStatus("Paused").Count,
        TabCompleted => HistoryByStatus("Completed").Count,
        TabFailed => HistoryByStatus("Failed").Count,
        TabCancelled => HistoryByStatus("Cancelled").Count,
        _ => 0
    };

    /// <summary>
    /// Case-insensitive status match over the type-filtered visible history.
    /// </summary>
    private IReadOnlyList<CompletedJob> HistoryByStatus(string status) =>
        TypeFilteredHistory
            .Where(j => StatusEquals(j.Status, status))
            .ToList();

    /// <summary>
    /// OrdinalIgnoreCase, and two nulls compare equal; a null status never equals a literal
    /// expected value.
    /// </summary>
    private static bool StatusEquals(string? actual, string expected) =>
        string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);

    // ----- rendering --------------------------------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source location so Blazor's diff can match frames between
        // renders. The header uses 4–77, the body 78–157, and the rows and footer continue up to
        // 316. A new frame needs an unused number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "jobs-full-panel");
        builder.AddAttribute(2, "class", "jobs-panel");
        builder.AddAttribute(3, "aria-label", "Job queue");

        // The header renders the tab strip, the type dropdown and the optional Clear Finished
        // button.
        RenderHeader(builder);

        // Wraps the list for the current tab: active cards for Active and Queued, a history table
        // for the rest.
        builder.AddMarkupContent(78, " ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "jobs-records-pane");

        // Read once per render, because each property access rebuilds its list.
        var activeJobs = CurrentActiveJobs;
        var historyJobs = CurrentHistoryJobs;

        // Active cards win the body. The empty state appears only when both lists are empty, and
        // the history table is a separate check.
        if (activeJobs.Any())
        {
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "jobs-list");
            builder.AddAttribute(83, "role", "list");
            builder.AddAttribute(84, "style", "display:flex;flex-direction:column;gap:8px;");
            foreach (var job in activeJobs)
                RenderActiveJob(builder, job);
            builder.CloseElement();
        }
        else if (!historyJobs.Any())
        {
            // For example, the Failed tab with no failed jobs gets "No failed jobs" and its body
            // line.
            builder.OpenComponent<EmptyState>(151);
            builder.AddComponentParameter(152, "Title", EmptyTitle);
            builder.AddComponentParameter(153, "Body", EmptyBody);
            builder.CloseComponent();
        }

        // Eight header cells; RenderDetailRow's colspan of 8 depends on this count.
        if (historyJobs.Any())
        {
            builder.OpenElement(154, "table");
            builder.AddAttribute(155, "class", "jobs-table");
            builder.AddMarkupContent(156,
                "<thead><tr><th>Type</th> <th>Site / Library</th> <th>Status</th> <th>Progress</th> " +
                "<th>Message</th> <th>Started</th> <th>Duration</th> <th></th></tr></thead> ");
            builder.OpenElement(157, "tbody");
            foreach (var done in historyJobs)
                RenderHistoryRow(builder, done);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // FilteredTotal honours the type filter. The active and history counts are read straight
        // from JobsState and do not pass through it.
        builder.AddMarkupContent(299, " ");
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "jobs-drawer-footer");
        // For example, with the filter on Scan, 3 active scans, 10 history scans and 25 history
        // jobs overall, this reads "13 jobs in current type filter · … · 25 in history" when
        // JobsState reports those totals.
        builder.AddContent(302, FilteredTotal);
        builder.AddMarkupContent(303, " jobs in current type filter · ");
        builder.AddContent(304, Jobs.ActiveCount);
        builder.AddMarkupContent(305, " active · ");
        builder.AddContent(306, Jobs.VisibleHistoryCount);
        builder.AddMarkupContent(307, " in history ");
        builder.CloseElement();

        builder.CloseElement();

        // The confirm modal is always in the tree and shown or hidden through IsOpen, so its text
        // is rebuilt from the pending cancel fields on every render.
        builder.AddMarkupContent(308, " ");
        builder.OpenComponent<ConfirmModal>(309);
        builder.AddComponentParameter(310, "IsOpen", _cancelConfirmOpen);
        builder.AddComponentParameter(311, "Title", "Cancel " + CancelNoun() + "?");
        builder.AddComponentParameter(312, "Body", CancelConfirmBody());
        builder.AddComponentParameter(313, "ConfirmLabel", "Cancel " + CancelNoun());
        builder.AddComponentParameter(314, "Danger", true);
        // Passed as a method group so the modal's confirm awaits the async cancel through an
        // EventCallback.
        builder.AddComponentParameter(315, "OnConfirm", EventCallback.Factory.Create(this, ConfirmCancelAsync));
        builder.AddComponentParameter(316, "OnCancel", EventCallback.Factory.Create(this, CancelConfirmDismissed));
        builder.CloseComponent();
    }

    /// <summary>
    /// Draws the status tablist with a count badge per tab, the job-type select and, when there is
    /// visible history, the Clear Finished button.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "intel-panel-header");
        builder.AddAttribute(6, "style", "display:flex;align-items:center;justify-content:space-between;padding:8px 16px;border-bottom:1px solid var(--border-primary);flex-shrink:0;gap:12px;");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "intel-seg-control jobs-status-tabs");
        builder.AddAttribute(9, "role", "tablist");
        builder.AddAttribute(10, "aria-label", "Job statuses");
        // A loop reuses the same sequence numbers each iteration, which Blazor allows for repeated
        // siblings.
        foreach (var tab in JobTabs)
        {
            var selected = _activeTab == tab.Id;
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "class", "intel-seg-btn " + (selected ? "active" : ""));
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "role", "tab");
            builder.AddAttribute(15, "aria-selected", selected ? "true" : "false");
            // The lambda captures the loop variable tab; foreach gives each iteration its own
            // variable, so each button selects its own tab.
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(tab.Id)));
            builder.OpenElement(17, "span");
            builder.AddContent(18, tab.Label);
            builder.CloseElement();
            builder.AddMarkupContent(19, " ");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "jobs-tab-badge");
            // CountForTab filters the lists again for every tab, so the badges follow the type
            // filter as well.
            builder.AddContent(22, CountForTab(tab.Id));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "style", "display:flex;align-items:center;gap:8px;");

        // Manual two-way binding: value is written out as the current filter, and onchange writes
        // the chosen option back into _filterType.
        builder.OpenElement(26, "select");
        builder.AddAttribute(27, "class", "settings-input jobs-type-filter");
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_filterType));
        // CreateBinder assigns the new string and triggers a re-render, which runs every list
        // through the new filter.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, value => _filterType = value!, _filterType));
        // Tells the renderer that this handler updates the value attribute, so the diff keeps the
        // DOM select in step with _filterType.
        builder.SetUpdatesAttributeName("value");
        foreach (var (value, label) in TypeFilterOptions)
        {
            builder.OpenElement(30, "option");
            builder.AddAttribute(31, "value", value);
            builder.AddContent(32, label);
            builder.CloseElement();
        }
        builder.CloseElement();

        // The button is hidden when there is no visible history, which is also all that
        // ClearFinished clears.
        if (Jobs.VisibleHistory.Any())
        {
            builder.OpenComponent<Button>(69);
            builder.AddComponentParameter(70, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(71, "Size", Button.ButtonSize.Large);
            builder.AddComponentParameter(72, "Class", "jobs-clear-finished");
            builder.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFinished));
            builder.AddComponentParameter(74, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(75,
                "<svg aria-hidden=\"true\" class=\"w-3 h-3\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\" style=\"margin-right:4px;\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M19 7l-.867 12.142A2 2 0 0116.138 21H7.862a2 2 0 01-1.995-1.858L5 7m5 4v6m4-6v6m1-10V4a1 1 0 00-1-1h-4a1 1 0 00-1 1v3M4 7h16\"></path></svg>")));
            builder.AddComponentParameter(76, "ChildContent", (RenderFragment)(content => content.AddContent(77, "Clear Finished")));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One card per active or queued job: type badge, BG badge for silent jobs, display name,
    /// status, elapsed time, pause and cancel buttons, optional message, progress bar and progress
    /// label with ETA.
    /// </summary>
    private void RenderActiveJob(RenderTreeBuilder builder, ActiveJob job)
    {
        // A Pausing job keeps its card but shows an amber dot, "Pausing…" text and a disabled
        // pause button.
        var pausing = IsPausing(job.Status);

        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "jobs-row");
        builder.AddAttribute(87, "role", "listitem");
        builder.AddAttribute(88, "data-job-id", job.JobId);
        builder.AddAttribute(89, "style", "padding:10px 12px;background:var(--bg-surface);border:1px solid var(--border-primary);border-radius:8px;");
        // Keys the card by JobId so reordering or removal moves the right DOM and Button instances
        // instead of reusing a neighbour's.
        builder.SetKey(job.JobId);

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "style", "display:flex;justify-content:space-between;align-items:center;gap:8px;");

        builder.OpenElement(92, "span");
        builder.AddAttribute(93, "style", "display:flex;align-items:center;gap:6px;flex:1;min-width:0;");
        builder.OpenElement(94, "span");
        builder.AddAttribute(95, "class", "job-type-badge job-type-" + TypeClass(job.JobType));
        builder.AddContent(96, JobTypeLabel(job.JobType));
        builder.CloseElement();
        // Silent is the job's own flag; the BG badge only reflects it.
        if (job.Silent)
            builder.AddMarkupContent(97, "<span class=\"job-silent-badge\">BG</span>");
        builder.OpenElement(98, "span");
        builder.AddAttribute(99, "style", "font-size:12px;color:var(--text-secondary);overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
        builder.AddContent(100, DisplayName(job));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(101, " ");
        builder.OpenElement(102, "span");
        builder.AddAttribute(103, "class", "job-status-badge");
        builder.OpenElement(104, "span");
        builder.AddAttribute(105, "class", "job-status-dot");
        // Any other status gets the accent colour; StatusDotColor is not used for active cards.
        builder.AddAttribute(106, "style", "background:" + (pausing ? "var(--warning, #fbbf24)" : "var(--accent)") + ";");
        builder.CloseElement();
        builder.AddMarkupContent(107, " ");
        builder.OpenElement(108, "span");
        builder.AddContent(109, pausing ? "Pausing…" : job.Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(110, " ");
        builder.OpenElement(111, "span");
        builder.AddAttribute(112, "style", "font-family:'JetBrains Mono',monospace;font-size:10px;color:var(--text-muted);min-width:40px;text-align:right;");
        // Passing null as the end makes FormatDuration measure up to DateTime.UtcNow, so the time
        // grows on each re-render.
        builder.AddContent(113, FormatDuration(job.StartedAt, null));
        builder.CloseElement();

        builder.AddMarkupContent(114, " ");
        builder.OpenComponent<Button>(115);
        builder.AddComponentParameter(116, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(117, "Size", Button.ButtonSize.Tiny);
        // Disabled while this job's pause call is in flight or while the job already reports
        // Pausing.
        builder.AddComponentParameter(118, "Disabled", _pauseBusy.ContainsKey(job.JobId) || pausing);
        builder.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PauseJobAsync(job.JobId)));
        builder.AddComponentParameter(120, "Title", pausing ? "Pausing…" : "Pause");
        builder.AddComponentParameter(121, "AriaLabel", pausing ? "Pausing…" : "Pause");
        builder.AddComponentParameter(122, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(123,
            "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" viewBox=\"0 0 24 24\"><rect x=\"6\" y=\"4\" width=\"4\" height=\"16\"></rect><rect x=\"14\" y=\"4\" width=\"4\" height=\"16\"></rect></svg>")));
        builder.CloseComponent();

        builder.AddMarkupContent(124, " ");
        builder.OpenComponent<Button>(125);
        builder.AddComponentParameter(126, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(127, "Size", Button.ButtonSize.Tiny);
        // Cancel opens the confirm modal and does not cancel directly; the button is disabled only
        // while a confirmed cancel is in flight.
        builder.AddComponentParameter(128, "Disabled", _cancelBusy.ContainsKey(job.JobId));
        builder.AddComponentParameter(129, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestCancelJob(job)));
        builder.AddComponentParameter(130, "Title", "Cancel");
        builder.AddComponentParameter(131, "AriaLabel", "Cancel");
        builder.AddComponentParameter(132, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(133,
            "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" viewBox=\"0 0 24 24\"><line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line><line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line></svg>")));
        builder.CloseComponent();
        builder.CloseElement();

        // The message row is left out when the message is null or empty.
        if (!string.IsNullOrEmpty(job.Message))
        {
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "style", "font-size:11px;color:var(--text-muted);margin-top:4px;");
            builder.AddContent(136, job.Message);
            builder.CloseElement();
        }

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "style", "height:4px;background:var(--bg-hover);border-radius:2px;margin-top:8px;overflow:hidden;");
        // A determinate bar only when EstimatedTotal is positive; its width still comes from
        // ProgressPct, which prefers byte totals when TotalBytes is set.
        if (job.EstimatedTotal is > 0)
        {
            builder.OpenElement(139, "div");
            // For example, EstimatedTotal 400 and Progress 100 give "width:25%".
            builder.AddAttribute(140, "style", "height:100%;background:var(--accent);width:" + ProgressPct(job) + "%;transition:width 200ms ease;");
            builder.CloseElement();
        }
        else
        {
            // With no positive EstimatedTotal, a fixed 30% gradient marked
            // job-progress-indeterminate is drawn in place of a real fraction.
            builder.AddMarkupContent(141, "<div class=\"job-progress-indeterminate\" style=\"height:100%;background:linear-gradient(90deg,transparent 0%,var(--accent) 50%,transparent 100%);width:30%;\"></div>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(142, " ");
        builder.OpenElement(143, "div");
        builder.AddAttribute(144, "style", "font-size:10px;color:var(--text-muted);font-family:'JetBrains Mono',monospace;margin-top:4px;display:flex;justify-content:space-between;");
        builder.OpenElement(145, "span");
        builder.AddContent(146, ProgressLabel(job));
        builder.CloseElement();
        // The ETA span appears only when EtaSeconds has a value; FormatEta formats it.
        if (job.EtaSeconds is { } eta)
        {
            builder.OpenElement(147, "span");
            builder.AddContent(148, "~");
            builder.AddContent(149, FormatEta(eta));
            builder.AddContent(150, " remaining");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// One table row per paused or finished job. The Resume and Cancel, Retry and Report buttons
    /// depend on status and type, and when the row is expanded it adds a detail row.
    /// </summary>
    private void RenderHistoryRow(RenderTreeBuilder builder, CompletedJob done)
    {
        // Resumable means an exact-case "Paused" status, one of five job types and a non-empty
        // JobId. The `is … or …` pattern binds tighter than `&&`, so it applies to JobType alone.
        var canResume = done.Status == "Paused"
            && done.JobType is "Scan" or "Download" or "Upload" or "Copy" or "Export"
            && !string.IsNullOrEmpty(done.JobId);
        // Retry is offered only for failed Scan jobs that carry a DriveId, because RetryScanAsync
        // re-scans by DriveId.
        var canRetry = done.Status == "Failed" && done.JobType == "Scan" && !string.IsNullOrEmpty(done.DriveId);
        // Reporting is offered for any failed job, regardless of type, and can sit beside the
        // Retry button.
        var canReport = done.Status == "Failed";
        // Read once here for the button text; the chevron's rotation checks IsExpanded again
        // inside its render fragment.
        var expanded = IsExpanded(done.JobId);

        builder.OpenElement(158, "tr");
        // Keys both this row and any detail row that follows by position in the table body; the
        // detail row itself carries no key.
        builder.SetKey(done.JobId);

        builder.OpenElement(159, "td");
        builder.AddAttribute(160, "style", "white-space:nowrap;");
        builder.OpenComponent<Button>(161);
        builder.AddComponentParameter(162, "Variant", Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(163, "Size", Button.ButtonSize.Tiny);
        builder.AddComponentParameter(164, "Title", expanded ? "Hide item details" : "Show item details");
        builder.AddComponentParameter(165, "AriaLabel", expanded ? "Hide item details" : "Show item details");
        builder.AddComponentParameter(166, "aria-expanded", expanded ? "true" : "false");
        builder.AddComponentParameter(167, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleDetailsAsync(done.JobId)));
        builder.AddComponentParameter(168, "Icon", (RenderFragment)(icon =>
        {
            icon.OpenElement(169, "svg");
            icon.AddAttribute(170, "aria-hidden", "true");
            icon.AddAttribute(171, "width", "12");
            icon.AddAttribute(172, "height", "12");
            icon.AddAttribute(173, "fill", "none");
            icon.AddAttribute(174, "stroke", "currentColor");
            icon.AddAttribute(175, "stroke-width", "2");
            icon.AddAttribute(176, "stroke-linecap", "round");
            icon.AddAttribute(177, "stroke-linejoin", "round");
            icon.AddAttribute(178, "viewBox", "0 0 24 24");
            // Rotates the chevron 90 degrees while expanded. The 120 ms transition animates the
            // change between renders.
            icon.AddAttribute(179, "style", "transition:transform 120ms ease;transform:rotate(" + (IsExpanded(done.JobId) ? "90deg" : "0deg") + ");");
            icon.AddMarkupContent(180, "<polyline points=\"9 18 15 12 9 6\"></polyline>");
            icon.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(181, " ");
        builder.OpenElement(182, "span");
        builder.AddAttribute(183, "class", "job-type-badge job-type-" + TypeClass(done.JobType));
        builder.AddContent(184, JobTypeLabel(done.JobType));
        builder.CloseElement();
        if (done.Silent)
            builder.AddMarkupContent(185, "<span class=\"job-silent-badge\">BG</span>");
        builder.CloseElement();

        builder.AddMarkupContent(186, " ");
        builder.OpenElement(187, "td");
        builder.AddContent(188, DisplayName(done));
        builder.CloseElement();

        builder.AddMarkupContent(189, " ");
        builder.OpenElement(190, "td");
        builder.OpenElement(191, "span");
        builder.AddAttribute(192, "class", "job-status-badge");
        builder.OpenElement(193, "span");
        builder.AddAttribute(194, "class", "job-status-dot");
        builder.AddAttribute(195, "style", "background:" + StatusDotColor(done.Status) + ";");
        builder.CloseElement();
        builder.AddMarkupContent(196, " ");
        builder.OpenElement(197, "span");
        builder.AddAttribute(198, "style", "color:" + StatusColor(done.Status) + ";");
        builder.AddContent(199, done.Status);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(200, " ");
        builder.OpenElement(201, "td");
        builder.AddAttribute(202, "style", "font-family:'JetBrains Mono',monospace;");
        builder.AddContent(203, done.FinalCount?.ToString("N0") ?? "");
        builder.CloseElement();

        builder.AddMarkupContent(204, " ");
        builder.OpenElement(205, "td");
        builder.AddAttribute(206, "style", "max-width:200px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
        // The error cell is clipped to 200px with an ellipsis, so the full text goes into the
        // title tooltip.
        builder.AddAttribute(207, "title", done.Error ?? "");
        if (!string.IsNullOrEmpty(done.Error))
        {
            builder.OpenElement(208, "span");
            builder.AddAttribute(209, "style", "color:var(--danger);");
            builder.AddContent(210, done.Error);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(211, " ");
        builder.OpenElement(212, "td");
        builder.AddAttribute(213, "style", "font-family:'JetBrains Mono',monospace;white-space:nowrap;");
        // Shows StartedAt, or CompletedAt when StartedAt was never set (still default), so every
        // row gets a time.
        var shownAt = done.StartedAt != default
            ? DisplayTime.ToDisplay(done.StartedAt)
            : DisplayTime.ToDisplay(done.CompletedAt);
        // Month/day plus the display service's time pattern, after DisplayTime has converted the
        // stored value.
        builder.AddContent(214, shownAt.ToString("MM/dd, " + DisplayTime.TimePattern));
        builder.CloseElement();

        builder.AddMarkupContent(215, " ");
        builder.OpenElement(216, "td");
        builder.AddAttribute(217, "style", "font-family:'JetBrains Mono',monospace;");
        // Completed rows measure StartedAt to CompletedAt. A row without StartedAt shows an empty
        // duration even though its Started column falls back to CompletedAt.
        builder.AddContent(218, FormatDuration(done.StartedAt, done.CompletedAt));
        builder.CloseElement();

        builder.AddMarkupContent(219, " ");
        builder.OpenElement(220, "td");
        // Resume and Cancel, or Retry; a row can never show both, because canResume needs Paused
        // and canRetry needs Failed.
        if (canResume)
        {
            builder.OpenComponent<Button>(221);
            builder.AddComponentParameter(222, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(223, "Size", Button.ButtonSize.Tiny);
            builder.AddComponentParameter(224, "Disabled", _resumeBusy.ContainsKey(done.JobId));
            builder.AddComponentParameter(225, "Title", "Resume");
            builder.AddComponentParameter(226, "AriaLabel", "Resume");
            builder.AddComponentParameter(227, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeJobAsync(done.JobId)));
            builder.AddComponentParameter(228, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(229,
                "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"currentColor\" viewBox=\"0 0 24 24\"><polygon points=\"6 4 20 12 6 20 6 4\"></polygon></svg>")));
            builder.CloseComponent();
            builder.AddMarkupContent(230, " ");
            builder.OpenComponent<Button>(231);
            builder.AddComponentParameter(232, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(233, "Size", Button.ButtonSize.Tiny);
            builder.AddComponentParameter(234, "Disabled", _cancelBusy.ContainsKey(done.JobId));
            builder.AddComponentParameter(235, "Title", "Cancel");
            builder.AddComponentParameter(236, "AriaLabel", "Cancel");
            builder.AddComponentParameter(237, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RequestCancelDone(done)));
            builder.AddComponentParameter(238, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(239,
                "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" viewBox=\"0 0 24 24\"><line x1=\"18\" y1=\"6\" x2=\"6\" y2=\"18\"></line><line x1=\"6\" y1=\"6\" x2=\"18\" y2=\"18\"></line></svg>")));
            builder.CloseComponent();
        }
        else if (canRetry)
        {
            // Disabled while a retry for this JobId is in flight.
            builder.OpenComponent<Button>(240);
            builder.AddComponentParameter(241, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(242, "Size", Button.ButtonSize.Tiny);
            builder.AddComponentParameter(243, "Disabled", _retryBusy.ContainsKey(done.JobId));
            builder.AddComponentParameter(244, "Title", "Retry");
            builder.AddComponentParameter(245, "AriaLabel", "Retry");
            builder.AddComponentParameter(246, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RetryScanAsync(done)));
            builder.AddComponentParameter(247, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(248,
                "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><polyline points=\"23 4 23 10 17 10\"></polyline><polyline points=\"1 20 1 14 7 14\"></polyline><path d=\"M3.51 9a9 9 0 0 1 14.85-3.36L23 10M1 14l4.64 4.36A9 9 0 0 0 20.49 15\"></path></svg>")));
            builder.CloseComponent();
        }
        // Evaluated on its own, so a failed scan shows both Retry and Report.
        if (canReport)
        {
            builder.OpenComponent<Button>(249);
            builder.AddComponentParameter(250, "Variant", Button.ButtonVariant.Secondary);
            builder.AddComponentParameter(251, "Size", Button.ButtonSize.Tiny);
            builder.AddComponentParameter(252, "Title", "Report this issue");
            builder.AddComponentParameter(253, "AriaLabel", "Report this issue");
            builder.AddComponentParameter(254, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReportJobFailure(done)));
            builder.AddComponentParameter(255, "Icon", (RenderFragment)(icon => icon.AddMarkupContent(256,
                "<svg aria-hidden=\"true\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" viewBox=\"0 0 24 24\"><path d=\"M4 15s1-1 4-1 5 2 8 2 4-1 4-1V3s-1 1-4 1-5-2-8-2-4 1-4 1z\"></path><line x1=\"4\" y1=\"22\" x2=\"4\" y2=\"15\"></line></svg>")));
            // Captures the Button instance per JobId so ReportJobFailure can hand its element back
            // as the focus target. PruneReportButtonRefs removes entries for jobs that leave
            // History.
            builder.AddComponentReferenceCapture(257, value => _reportButtons[done.JobId] = (Button)value);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();

        // The detail row renders right after its parent so it reads as part of it in the table.
        if (expanded)
            RenderDetailRow(builder, done.JobId);
    }

    /// <summary>
    /// Renders a full-width row under an expanded history job in one of three states: loading, no
    /// records, or a table of per-item results.
    /// </summary>
    private void RenderDetailRow(RenderTreeBuilder builder, string jobId)
    {
        builder.OpenElement(258, "tr");
        builder.AddAttribute(259, "class", "jobs-detail-row");
        builder.AddAttribute(260, "data-detail-for", jobId);
        builder.OpenElement(261, "td");
        // Spans all eight columns of the history table header.
        builder.AddAttribute(262, "colspan", "8");
        builder.AddAttribute(263, "style", "padding:0 12px 10px 34px;background:var(--bg-panel-inset, var(--bg-hover));");

        // No cache entry means ToggleDetailsAsync is still loading; a failed load stores an empty
        // list, so it lands in the next branch.
        if (!_detailItems.TryGetValue(jobId, out var items))
        {
            builder.AddMarkupContent(264, "<div style=\"font-size:11px;color:var(--text-muted);padding:8px 0;\">Loading…</div>");
        }
        else if (items.Count == 0)
        {
            // Shown both when the query returned nothing and when it threw, since both cache an
            // empty list.
            builder.AddMarkupContent(265, "<div style=\"font-size:11px;color:var(--text-muted);padding:8px 0;\">No per-item failures recorded for this job.</div>");
        }
        else
        {
            builder.OpenElement(266, "table");
            builder.AddAttribute(267, "class", "jobs-table");
            builder.AddAttribute(268, "style", "margin:0;");
            builder.AddMarkupContent(269,
                "<thead><tr><th style=\"width:70px;\">Result</th> <th>Item</th> <th>Path</th> <th>Error</th> " +
                "<th style=\"width:90px;\">At</th></tr></thead> ");
            builder.OpenElement(270, "tbody");
            foreach (var item in items)
            {
                builder.OpenElement(271, "tr");
                builder.SetKey(item.Id);

                builder.OpenElement(272, "td");
                builder.OpenElement(273, "span");
                builder.AddAttribute(274, "class", "job-status-badge");
                builder.OpenElement(275, "span");
                builder.AddAttribute(276, "class", "job-status-dot");
                // Skipped items get a muted dot; any other status gets the danger colour.
                builder.AddAttribute(277, "style", "background:" + (item.Status == JobDetailItemStatus.Skipped ? "var(--text-muted)" : "var(--danger, #f87171)") + ";");
                builder.CloseElement();
                builder.AddMarkupContent(278, " ");
                builder.OpenElement(279, "span");
                // Adds the enum value directly, so the badge text is its ToString name.
                builder.AddContent(280, item.Status);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(281, " ");
                builder.OpenElement(282, "td");
                builder.AddAttribute(283, "style", "max-width:160px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                builder.AddContent(284, item.ItemName ?? "");
                builder.CloseElement();

                builder.AddMarkupContent(285, " ");
                builder.OpenElement(286, "td");
                builder.AddAttribute(287, "style", "max-width:220px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;font-family:'JetBrains Mono',monospace;font-size:10px;");
                builder.AddAttribute(288, "title", item.ItemKey);
                builder.AddContent(289, item.ItemKey);
                builder.CloseElement();

                builder.AddMarkupContent(290, " ");
                builder.OpenElement(291, "td");
                builder.AddAttribute(292, "style", "max-width:260px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap;color:var(--danger);");
                builder.AddAttribute(293, "title", item.ErrorMessage ?? "");
                builder.AddContent(294, item.ErrorMessage ?? "");
                builder.CloseElement();

                builder.AddMarkupContent(295, " ");
                builder.OpenElement(296, "td");
                builder.AddAttribute(297, "style", "font-family:'JetBrains Mono',monospace;white-space:nowrap;");
                // Only the time of day is shown, formatted with the display service's pattern
                // after conversion.
                builder.AddContent(298, DisplayTime.ToDisplay(item.OccurredAt).ToString(DisplayTime.TimePattern));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    // ----- helpers ----------------------------------------------------------

    private static bool IsPausing(string? status) => StatusEquals(status, "Pausing");

    /// <summary>
    /// Drives the chevron, the button labels and whether RenderDetailRow runs for a row.
    /// </summary>
    private bool IsExpanded(string jobId) => _expandedJobs.Contains(jobId);

    /// <summary>
    /// Toggles a history row open or shut and, on the first open, loads its detail items off the
    /// render thread and caches them.
    /// </summary>
    private async Task ToggleDetailsAsync(string jobId)
    {
        // HashSet.Add returns false when the id is already present, so a second click collapses
        // the row and returns without touching the cache.
        if (!_expandedJobs.Add(jobId))
        {
            _expandedJobs.Remove(jobId);
            return;
        }
        // Items were already loaded, so reopening is instant and issues no second query.
        if (_detailItems.ContainsKey(jobId)) return;

        // Paint the loading row before the (potentially slow) query.
        StateHasChanged();
        // Between here and the assignment the row shows "Loading…", because the cache has no entry
        // yet.
        try
        {
            // Task.Run moves the call to the thread pool so a slow query does not block rendering;
            // at most DetailItemCap is asked for.
            _detailItems[jobId] = await Task.Run(() => JobSvc.GetJobDetailItems(jobId, DetailItemCap));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to load job detail items for {JobId}", jobId);
            // An empty list on failure stops the row from spinning on "Loading…"; it then shows
            // the no-failures message until the component is rebuilt.
            _detailItems[jobId] = [];
        }
        // The component may have been disposed during the query, so the render is skipped then.
        if (!_disposed) StateHasChanged();
    }

    /// <summary>
    /// With the filter at "all" every job passes, including ones with a null type. Otherwise the
    /// match is exact, for example filter "Scan" matches only "Scan".
    /// </summary>
    private bool MatchesTypeFilter(string? jobType) =>
        _filterType == "all"
            || jobType == _filterType
            // "Cleanup" also covers all the per-kind cleanup job types.
            || (_filterType == "Cleanup" && TypeClass(jobType) == "Cleanup");

    /// <summary>
    /// CSS suffix for the type badge and the grouping key for the Cleanup filter. For example,
    /// "CleanupNoise" maps to "Cleanup", Upload takes the Export style and Download the Copy style.
    /// Any unlisted or null type falls back to "IndexBackground".
    /// </summary>
    private static string TypeClass(string? jobType) => jobType switch
    {
        "Scan" => "Scan",
        "IndexBackground" => "IndexBackground",
        "Analysis" or "AnalysisRecovery" => "Analysis",
        "Cleanup" => "Cleanup",
        "CleanupMetadata" or "CleanupFreshness" or "CleanupDuplicates" or "CleanupNaming" or "CleanupNoise" => "Cleanup",
        "Export" => "Export",
        "Copy" => "Copy",
        "Compare" => "Compare",
        "Reconcile" => "Reconcile",
        "MetadataScan" => "MetadataScan",
        "Upload" => "Export",
        "Download" => "Copy",
        "TenantQuickScan" or "MultiSiteScan" => "IndexBackground",
        _ => "IndexBackground"
    };

    /// <summary>
    /// Badge text. An unlisted type is shown as its raw name, and null or empty shows "Job".
    /// </summary>
    private static string JobTypeLabel(string? jobType) => jobType switch
    {
        "Scan" => "Scan",
        "IndexBackground" => "Index",
        "Analysis" or "AnalysisRecovery" => "Analysis",
        "Cleanup" => "Cleanup Scan",
        "CleanupDuplicates" => "Duplicates",
        "CleanupFreshness" => "Freshness",
        "CleanupMetadata" => "Metadata Fix",
        "CleanupNaming" => "Naming",
        "CleanupNoise" => "Index Noise",
        "Export" => "Export",
        "Copy" => "Copy",
        "Compare" => "Compare",
        "Reconcile" => "Reconcile",
        "MetadataScan" => "Metadata",
        "Upload" => "Upload",
        "Download" => "Download",
        "TenantQuickScan" => "Quick Scan",
        "MultiSiteScan" => "Multi-Site",
        _ => string.IsNullOrEmpty(jobType) ? "Job" : jobType
    };

    /// <summary>
    /// Text colour for the status word in history rows; any unlisted status uses the secondary text
    /// colour.
    /// </summary>
    private static string StatusColor(string? status) => status switch
    {
        "Completed" => "var(--accent, #4ade80)",
        "Failed" => "var(--danger, #f87171)",
        "Cancelled" => "var(--text-muted)",
        "Paused" => "var(--warning, #fbbf24)",
        "Pausing" => "var(--warning, #fbbf24)",
        _ => "var(--text-secondary)"
    };

    /// <summary>
    /// Dot colour for history rows. It differs from StatusColor only in its fallback: the dot uses
    /// muted where the text uses secondary.
    /// </summary>
    private static string StatusDotColor(string? status) => status switch
    {
        "Completed" => "var(--accent, #4ade80)",
        "Failed"    => "var(--danger, #f87171)",
        "Paused"    => "var(--warning, #fbbf24)",
        "Pausing"   => "var(--warning, #fbbf24)",
        _           => "var(--text-muted)",            // Running + Cancelled both use muted
    };

    /// <summary>
    /// Formats elapsed whole seconds in three bands: 45 gives "45s", 125 gives "2m 5s", and 3725
    /// gives "1h 2m", dropping seconds once past an hour.
    /// </summary>
    private static string FormatDuration(DateTime startedAt, DateTime? completedAt)
    {
        // An unset start time yields an empty cell rather than a duration counted from year 1.
        if (startedAt == default) return "";
        // A null end means the job is still running, so the duration runs to the current UTC time.
        var end = completedAt ?? DateTime.UtcNow;
        // Math.Max stops a start later than the end from showing a negative duration; the cast
        // truncates fractional seconds.
        var total = Math.Max(0, (int)(end - startedAt).TotalSeconds);
        if (total < 60) return $"{total}s";
        if (total < 3600) return $"{total / 60}m {total % 60}s";
        return $"{total / 3600}h {total % 3600 / 60}m";
    }

    /// <summary>
    /// "Sales / Documents" if both pieces known; falls back to whichever piece we have.
    /// </summary>
    private static string DisplayName(ActiveJob job) =>
        BuildDisplay(job.SiteName, job.LibraryName, job.DriveId);

    /// <summary>
    /// History rows use the same naming rule as active cards.
    /// </summary>
    private static string DisplayName(CompletedJob job) =>
        BuildDisplay(job.SiteName, job.LibraryName, job.DriveId);

    /// <summary>
    /// Builds the best available name: "Sales" and "Documents" give "Sales / Documents". With only
    /// a library or only a site, that part alone is shown; with neither, the drive id; with none of
    /// the three, "(no library)".
    /// </summary>
    private static string BuildDisplay(string? siteName, string? libraryName, string? driveId)
    {
        var hasSite = !string.IsNullOrEmpty(siteName);
        var hasLib  = !string.IsNullOrEmpty(libraryName);
        if (hasSite && hasLib) return $"{siteName} / {libraryName}";
        if (hasLib)            return libraryName!;
        if (hasSite)           return siteName!;
        // Empty strings count as missing, just like null, at every step.
        if (!string.IsNullOrEmpty(driveId)) return driveId!;
        return "(no library)";
    }

    /// <summary>
    /// Bar width from 0 to 100. Byte counts win when TotalBytes is positive, then item counts
    /// against EstimatedTotal.
    /// </summary>
    private static int ProgressPct(ActiveJob job)
    {
        // For example, 500,000 of 2,000,000 bytes gives 25. A null BytesTransferred counts as 0,
        // and the clamp holds the result within 0–100 if the transferred count runs past the
        // total.
        if (job.TotalBytes is > 0 and var total)
            return Math.Clamp((int)(100.0 * (job.BytesTransferred ?? 0) / total), 0, 100);
        // For example, Progress 100 with EstimatedTotal 400 gives 25, and 450 of 400 clamps to
        // 100.
        if (job.EstimatedTotal is > 0 and var est)
            return Math.Clamp((int)(100.0 * job.Progress / est), 0, 100);
        // No total known — clamp the raw count to 100 so a long scan of
        // > 100 items can't render a 4-digit "98123%" label. UI uses this
        // pct as a width fraction for the progress bar; a missed estimate
        // silently rendered as 100% is preferable to a runaway number.
        return Math.Clamp(job.Progress, 0, 100);
    }

    /// <summary>
    /// Text under the progress bar: bytes for transfers, with a file count when there is more than
    /// one file, otherwise a count with an optional total, unit and rate.
    /// </summary>
    private string ProgressLabel(ActiveJob job)
    {
        // Transfers with a known byte total always take this branch and never show the rate
        // suffix.
        if (job.TotalBytes is > 0 and var total)
        {
            var text = $"{FormatBytes(job.BytesTransferred ?? 0)} / {FormatBytes(total)}";
            // EstimatedTotal must exceed 1, so a single-file transfer shows only bytes, for
            // example "5.0 MB / 10.0 MB · 5/12 files" for a 12-file transfer.
            return job.EstimatedTotal is > 1 and var est
                ? $"{text} · {job.Progress:N0}/{est:N0} files"
                : text;
        }
        // The rate is appended only when it is present and positive, for example " · 42/s".
        var rateSuffix = job.Rate is { } r && r > 0 ? $" · {r:N0}/s" : "";
        // For example, Progress 1234, EstimatedTotal 5000 and Rate 42 give "1,234 / 5,000 · 42/s"
        // with the N0 grouping of the current culture.
        if (job.EstimatedTotal is > 0 and var max)
            return $"{job.Progress:N0} / {max:N0}{rateSuffix}";
        // With no total, the unit text follows the count if there is one, for example "87 items".
        var unit = string.IsNullOrEmpty(job.Unit) ? "" : $" {job.Unit}";
        return $"{job.Progress:N0}{unit}{rateSuffix}";
    }

    /// <summary>
    /// Scales by 1024 up to TB at most: 500 gives "500 B", 1536 gives "1.5 KB", and 5,242,880 gives
    /// "5.0 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] u = { "B", "KB", "MB", "GB", "TB" };
        double d = bytes;
        int i = 0;
        // The bound on i stops the loop at TB, so huge values show as thousands of TB instead of
        // indexing past the array.
        while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
        // Plain bytes show no decimals and every larger unit shows one.
        return i == 0 ? $"{d:N0} {u[i]}" : $"{d:N1} {u[i]}";
    }

    /// <summary>
    /// Same banding as FormatDuration but with no clamp: 59 gives "59s", 61 gives "1m 1s", and 7260
    /// gives "2h 1m".
    /// </summary>
    private static string FormatEta(int seconds)
    {
        // A negative value falls into this first band and prints as a negative number of seconds.
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m {seconds % 60}s";
        return $"{seconds / 3600}h {seconds % 3600 / 60}m";
    }

    // ----- lifecycle --------------------------------------------------------

    protected override void OnInitialized()
    {
        // Paired with the unsubscribe in Dispose; without it, JobsState would keep this component
        // alive and keep calling it.
        Jobs.OnChange += OnJobsChanged;
    }

    /// <summary>
    /// Handler for JobsState.OnChange, which may fire from any thread and in quick bursts.
    /// </summary>
    private void OnJobsChanged()
    {
        // Events that arrive after Dispose are dropped before they reach the disposed coalescer.
        if (_disposed) return;
        // Coalesce bursts of job-change notifications into one render pass.
        _render.Notify();
    }

    /// <summary>Coalesced job-change updates, marshalled onto the render context.</summary>
    private void Update()
    {
        // Prunes before rendering so the refs dictionary only tracks jobs that JobsState still
        // holds.
        PruneReportButtonRefs();
        StateHasChanged();
    }

    /// <summary>
    /// Drop element refs for history jobs that are no longer retained — they can
    /// never be reported again, and keeping them would leak over a long session.
    /// </summary>
    private void PruneReportButtonRefs()
    {
        // Skips building the live-id set when no report button has been captured yet.
        if (_reportButtons.Count == 0) return;
        // Checks against the full History, not VisibleHistory, so refs survive Clear Finished
        // while their job is still held in History.
        var live = Jobs.History.Select(j => j.JobId).ToHashSet();
        // ToList copies the stale keys first, because removing from a Dictionary while enumerating
        // its Keys would throw.
        foreach (var staleId in _reportButtons.Keys.Where(k => !live.Contains(k)).ToList())
            _reportButtons.Remove(staleId);
    }

    /// <summary>
    /// Active card cancel: stores the job's id, name and type and opens the modal; nothing is
    /// cancelled yet.
    /// </summary>
    private void RequestCancelJob(ActiveJob job) =>
        OpenCancelConfirm(job.JobId, DisplayName(job), job.JobType);

    private void RequestCancelDone(CompletedJob done) =>
        OpenCancelConfirm(done.JobId, DisplayName(done), done.JobType);

    /// <summary>
    /// Records which job the modal is about and opens it; a second request before confirming simply
    /// replaces the pending job.
    /// </summary>
    private void OpenCancelConfirm(string jobId, string label, string? jobType)
    {
        _pendingCancelJobId = jobId;
        _pendingCancelLabel = label;
        _pendingCancelType = jobType;
        _cancelConfirmOpen = true;
    }

    /// <summary>
    /// Runs when the modal is confirmed: closes it, marks the job cancel-busy, calls CancelJobAsync
    /// and reports the result by toast.
    /// </summary>
    private async Task ConfirmCancelAsync()
    {
        // Snapshot + close the modal BEFORE the await so a slow call doesn't
        // leave the dialog open while the job is still winding down.
        var jobId = _pendingCancelJobId;
        _cancelConfirmOpen    = false;
        _pendingCancelJobId   = null;

        // Guards against a confirm arriving with no pending job, for example after a dismiss has
        // already cleared it.
        if (string.IsNullOrEmpty(jobId)) return;
        // The early re-render disables that job's Cancel buttons on both tables while the call
        // runs.
        if (!_cancelBusy.TryAdd(jobId, 0)) return;   // already cancelling
        StateHasChanged();

        try
        {
            // Off-thread.
            var ok = await Task.Run(() => JobSvc.CancelJobAsync(jobId));
            // A false result is shown as information, not as an error toast.
            if (!ok)
                // Race: the job finished between the click and the cancel.
                // Not an error — just let the user know there's nothing to
                // cancel anymore.
                Toasts.Info("Cancel skipped because the job already finished.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cancel failed for {JobId}", jobId);
            Toasts.Error("Cancel failed.");
        }
        finally
        {
            // Always clears the busy mark, so the button comes back even if the call threw.
            _cancelBusy.TryRemove(jobId, out _);
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Closes the modal without cancelling; the label and type fields are left as they are because
    /// only open modals read them.
    /// </summary>
    private void CancelConfirmDismissed()
    {
        _cancelConfirmOpen    = false;
        _pendingCancelJobId   = null;
    }

    /// <summary>
    /// Asks the job service to pause the job, with the same busy-set, toast and re-render pattern
    /// as cancel but no confirmation step.
    /// </summary>
    private async Task PauseJobAsync(string jobId)
    {
        // A repeat click while a pause is in flight does nothing; the re-render disables the
        // button straight away.
        if (!_pauseBusy.TryAdd(jobId, 0)) return;
        StateHasChanged();

        try
        {
            // Awaited directly, without Task.Run, unlike cancel and resume. A false result means
            // the job had already finished.
            var ok = await JobSvc.PauseJobByUserAsync(jobId);
            if (!ok)
                Toasts.Info("Pause skipped because the job already finished.");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Pause failed for {JobId}", jobId);
            Toasts.Error("Pause failed.");
        }
        finally
        {
            _pauseBusy.TryRemove(jobId, out _);
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Resumes a paused history job. The service's result is not inspected, so only an exception
    /// produces feedback.
    /// </summary>
    private async Task ResumeJobAsync(string jobId)
    {
        // One resume per job at a time; the Resume button stays disabled until the finally block
        // runs.
        if (!_resumeBusy.TryAdd(jobId, 0)) return;
        StateHasChanged();

        try
        {
            // Keep the resume off the UI thread.
            await Task.Run(() => JobSvc.ResumeJobAsync(jobId));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Resume failed for {JobId}", jobId);
            Toasts.Error("Resume failed.");
        }
        finally
        {
            _resumeBusy.TryRemove(jobId, out _);
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Starts a new scan of the failed job's library by DriveId, keyed busy by the old JobId, and
    /// toasts three of the dispatch outcomes.
    /// </summary>
    private async Task RetryScanAsync(CompletedJob done)
    {
        // The JobId check keeps an empty key out of the busy set; the render only offers Retry
        // when DriveId is set.
        if (string.IsNullOrEmpty(done.JobId) || !_retryBusy.TryAdd(done.JobId, 0))
            return;
        StateHasChanged();

        try
        {
            // The scan is dispatched by library; the failed history row itself is not changed
            // here.
            var outcome = await Scans.ScanLibraryAsync(done.DriveId);
            // AlreadyRunning and AlreadyComplete are shown as information and Failed as an error;
            // every other outcome passes without a toast.
            switch (outcome)
            {
                case ScanDispatchOutcome.AlreadyRunning:
                    Toasts.Info("Scan already in progress.");
                    break;
                case ScanDispatchOutcome.AlreadyComplete:
                    Toasts.Info("The library is already up to date.");
                    break;
                case ScanDispatchOutcome.Failed:
                    Toasts.Error("Retry failed.");
                    break;
                default:
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Retry failed for {DriveId}", done.DriveId);
            Toasts.Error("Retry failed.");
        }
        finally
        {
            _retryBusy.TryRemove(done.JobId, out _);
            if (!_disposed) StateHasChanged();
        }
    }

    /// <summary>
    /// Opens a report session seeded with a sanitized summary of this failed
    /// job — what it was, the outcome, and the sanitized error if there was one.
    /// Only one report session can be open at a time.
    /// </summary>
    private void ReportJobFailure(CompletedJob done)
    {
        // Assigned only inside the try; the catch returns, so request is always set past this
        // block.
        FeedbackDraftRequest request;
        try
        {
            request = JobFailureReportFactory.BuildIssuePrefill(
                Sanitizer, done.JobType, done.Error, done.FinalCount, DisplayName(done));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not build job-failure report prefill for {JobId}", done.JobId);
            Toasts.Error("Couldn't prepare the report. Please try again.");
            return;
        }

        // Uses the row's captured Report button as the focus target when the report closes, or
        // null if no ref was captured.
        ElementReference? returnFocusTo = _reportButtons.TryGetValue(done.JobId, out var el) ? el.Element : null;
        // TryOpen returning false means another report session is open, so the user is told to
        // finish that one first.
        if (!Feedback.TryOpen(FeedbackReportType.Issue, request, returnFocusTo))
            Toasts.Info("A feedback report is already in progress — finish or discard it first.");
    }

    /// <summary>
    /// Clears only the visible history through JobsState; its change notification then drives the
    /// re-render through the coalescer.
    /// </summary>
    private void ClearFinished()
    {
        // Report-button refs are not touched here; PruneReportButtonRefs works from the full
        // History instead.
        Jobs.ClearVisibleHistory();
        Toasts.Info("Recent jobs cleared.");
    }

    /// <summary>
    /// Tears down in order: raise the flag so pending awaits skip rendering, stop new JobsState
    /// events, then dispose the coalescer.
    /// </summary>
    public void Dispose()
    {
        // Set before unsubscribing so an event already in progress is dropped by OnJobsChanged.
        _disposed = true;
        // Without this, JobsState would keep a reference to the disposed component through the
        // delegate.
        Jobs.OnChange -= OnJobsChanged;
        // Disposed last, after no new Notify calls can reach it through OnJobsChanged.
        _render.Dispose();
    }
}
