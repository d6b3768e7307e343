/*
 * Shows a table of job records from IJobService, loading them off the calling thread and reloading
 * whenever JobsState raises OnChange. Change notifications go through a RenderCoalescer that calls
 * ReloadAsync, so each one fetches data again rather than only repainting. A load generation
 * counter discards results from superseded loads, and a disposed flag stops work after teardown.
 * The view shows a loading placeholder, an empty state or the table, in that priority.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Common;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Orchestration;
using FenneRia.State;

namespace FenneRia.Pages;

[Route("/history")]
public class History : ComponentBase, IDisposable
{
    [Inject] private JobsState Jobs { get; set; } = default!;
    [Inject] private IJobService JobSvc { get; set; } = default!;

    /// <summary>
    /// Starts as an empty list rather than null, so the render and Count checks never need a null
    /// guard.
    /// </summary>
    private List<JobRecord> _rows = [];
    private bool _loading;
    private bool _disposed;
    /// <summary>
    /// Incremented by each LoadAsync, which remembers its own value. If load 1 is still awaiting
    /// when load 2 starts, the counter becomes 2, so load 1 returns without touching _rows.
    /// </summary>
    private int _loadGeneration;
    private readonly RenderCoalescer _render;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "history-panel");
        __builder.AddAttribute(2, "class", "history-page flex-1 flex flex-col min-h-0");
        __builder.AddAttribute(3, "style", "padding:16px;");
        __builder.AddMarkupContent(4, "<h1 style=\"font-size:18px;font-weight:600;margin-bottom:12px;\">Job History</h1>");
        // Loading is checked first, so a reload replaces an existing table with the placeholder
        // until it finishes.
        if (_loading)
        {
            __builder.OpenComponent<LoadingPlaceholder>(5);
            __builder.AddComponentParameter(6, "Label", "Loading job history…");
            __builder.CloseComponent();
        }
        else if (_rows.Count == 0)
        {
            __builder.OpenComponent<EmptyState>(7);
            __builder.AddComponentParameter(8, "Title", "No scan history");
            __builder.AddComponentParameter(9, "Body", "Completed scans will appear here.");
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(10, "table");
            __builder.AddAttribute(11, "class", "dashboard-table");
            __builder.AddAttribute(12, "style", "width:100%;");
            __builder.AddMarkupContent(13, "<thead><tr><th>Job</th>\r\n                    <th style=\"width:120px;\">Status</th>\r\n                    <th style=\"width:160px;\">Started</th>\r\n                    <th style=\"width:160px;\">Completed</th>\r\n                    <th>Notes</th></tr></thead>\r\n            ");
            __builder.OpenElement(14, "tbody");
            // No key is set, so rows are diffed by position when the list changes.
            foreach (var r in _rows)
            {
                __builder.OpenElement(15, "tr");
                __builder.OpenElement(16, "td");
                __builder.OpenElement(17, "span");
                __builder.AddAttribute(18, "style", "font-family:'JetBrains Mono',monospace;font-size:11px;color:var(--text-muted);");
                __builder.AddContent(19, r.JobType);
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\r\n                            ");
                __builder.OpenElement(21, "span");
                __builder.AddAttribute(22, "style", "margin-left:6px;");
                __builder.AddContent(23, r.DriveId);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(24, "\r\n                        ");
                __builder.OpenElement(25, "td");
                // StatusColor returns a CSS custom property, most with a literal fallback colour.
                __builder.AddAttribute(26, "style", "color:" + StatusColor(r.Status) + ";");
                __builder.AddContent(27, r.Status);
                __builder.CloseElement();
                __builder.AddMarkupContent(28, "\r\n                        ");
                __builder.OpenElement(29, "td");
                __builder.AddAttribute(30, "style", "color:var(--text-muted);font-size:12px;");
                __builder.AddContent(31, FormatTime(r.StartedAt));
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\r\n                        ");
                __builder.OpenElement(33, "td");
                __builder.AddAttribute(34, "style", "color:var(--text-muted);font-size:12px;");
                __builder.AddContent(35, FormatTime(r.CompletedAt));
                __builder.CloseElement();
                __builder.AddMarkupContent(36, "\r\n                        ");
                __builder.OpenElement(37, "td");
                __builder.AddAttribute(38, "style", "font-size:12px;color:var(--text-muted);");
                // A non-null ErrorMessage takes the place of the progress text in the Notes
                // column.
                __builder.AddContent(39, r.ErrorMessage ?? r.ProgressMessage);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    public History()
    {
        // ReloadAsync is passed instead of StateHasChanged so that a job change fetches fresh
        // rows.
        _render = new RenderCoalescer(InvokeAsync, ReloadAsync);
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the first load means a job change during that load starts another
        // load.
        Jobs.OnChange += OnJobsChanged;
        await LoadAsync();
    }

    private void OnJobsChanged()
    {
        // Notifications arriving after Dispose are dropped before they reach the disposed
        // coalescer.
        if (_disposed)
        {
            return;
        }

        _render.Notify();
    }

    private async Task ReloadAsync()
    {
        await LoadAsync();
        // LoadAsync does not render after it finishes, so this render shows the result. The first
        // load relies on the render Blazor performs when OnInitializedAsync completes.
        if (!_disposed)
        {
            StateHasChanged();
        }
    }

    private async Task LoadAsync()
    {
        if (_disposed)
        {
            return;
        }

        var generation = ++_loadGeneration;
        _loading = true;
        // Renders the placeholder before the await so it appears while the query runs.
        StateHasChanged();
        try
        {
            // Task.Run runs the history query on a thread-pool thread and passes 100 as its
            // argument.
            var rows = await Task.Run(
                    () => JobSvc.GetAllJobHistory(100));
            if (_disposed || generation != _loadGeneration)
            {
                return;
            }

            _rows = rows;
        }
        catch (Exception ex)
        {
            // A failed load is logged. Unless it has been superseded or the page is disposed, it
            // clears the rows so the empty state shows.
            Serilog.Log.Warning(ex, "Failed to load job history");
            if (_disposed || generation != _loadGeneration)
            {
                return;
            }

            _rows = [];
        }
        // Resetting here covers both success and a caught failure. A superseded load returns
        // earlier and leaves this to the newest load.
        if (!_disposed)
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Null or empty input gives "--". A parsable value is converted to local time as abbreviated
    /// month, day and 12-hour time with AM/PM, in the current culture. Unparsable text is shown
    /// unchanged.
    /// </summary>
    private static string FormatTime(string? iso)
    {
        if (string.IsNullOrEmpty(iso))
        {
            return "--";
        }

        return DateTime.TryParse(iso, out var dt)
            ? dt.ToLocalTime().ToString("MMM d, h:mm tt") : iso;
    }

    /// <summary>
    /// Any status other than the three listed falls to the secondary text colour.
    /// </summary>
    private static string StatusColor(JobStatus status) => status switch
    {
        JobStatus.Completed => "var(--green, #4ade80)",
        JobStatus.Failed => "var(--danger, #f87171)",
        JobStatus.Cancelled => "var(--text-muted)",
        _ => "var(--text-secondary)",
    };

    public void Dispose()
    {
        // Setting the flag first makes in-flight loads and late notifications stop at their
        // disposed checks.
        _disposed = true;
        Jobs.OnChange -= OnJobsChanged;
        _render.Dispose();
    }
}
