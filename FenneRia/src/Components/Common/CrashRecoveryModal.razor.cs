/*
 * Shows the jobs that CrashRecoveryState reports as interrupted and lets the user either resume
 * them all through IJobService or keep them paused. The modal is open exactly while the state
 * holds at least one job, so each action ends by clearing that state, which closes the modal.
 * State changes reach the component through OnChange and a RenderCoalescer built with
 * StateHasChanged. Both actions share the _busy flag, so only one can run at a time, and closing
 * the shell is treated as Keep Paused. Static helpers turn each job's location, type, progress and
 * last-modified time into display text.
 */
using FenneRia.Services.Services.Orchestration;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace FenneRia.Components.Common
{
    /// <summary>
    /// Open while <see cref="CrashRecoveryState"/> holds jobs interrupted by an unexpected stop.
    /// <b>Resume All</b> hands the set back to the job service; <b>Keep Paused</b> records them in
    /// <see cref="JobsState"/> with status <c>"Paused"</c> so they can be resumed later from the
    /// Jobs panel. Both paths clear the recovery state. The modal lists each scan's location,
    /// type, progress, and last activity.
    /// </summary>
    public class CrashRecoveryModal : ComponentBase, IDisposable
    {
        private bool _disposed;
        /// <summary>
        /// Set for the whole of either action. It disables both footer buttons, swaps the primary
        /// label to "Resuming…", and makes a second call to either action return at once.
        /// </summary>
        private bool _busy;
        private readonly RenderCoalescer _render;

        [Inject]
        private ToastService Toasts { get; set; } = null!;

        [Inject]
        private JobsState JobsStateSvc { get; set; } = null!;

        [Inject]
        private IJobService JobSvc { get; set; } = null!;

        [Inject]
        private CrashRecoveryState Recovery { get; set; } = null!;

        public CrashRecoveryModal()
        {
            _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<FenneRia.Components.Common.ModalShell>(0);
            // Visibility comes from the recovery state rather than from a parameter, so
            // Recovery.Clear() is what hides the modal.
            __builder.AddComponentParameter(1, "IsOpen", (object)(Recovery.Jobs.Count > 0));
            __builder.AddComponentParameter(2, "Title", (object)"Welcome back — pick up where you left off?");
            // Dismissing the shell runs the same path as the Keep Paused button, since the modal
            // stays open until the recovery state is cleared.
            __builder.AddComponentParameter(3, "OnClose", (object)EventCallback.Factory.Create(this, () => KeepPausedAsync()));
            __builder.AddAttribute(4, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenElement(5, "p");
                __builder2.AddAttribute(6, "style", "margin:0 0 var(--sp-3);color:var(--text-secondary);");
                __builder2.AddMarkupContent(7, "\r\n            FenneRia stopped unexpectedly while\r\n            ");
                __builder2.OpenElement(8, "strong");
                __builder2.AddContent(9, Recovery.Jobs.Count);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(10, "\r\n            ");
                // Pluralizes by count: 1 gives "1 scan was", and 3 gives "3 scans were".
                __builder2.AddContent(11, Recovery.Jobs.Count == 1 ? "scan was" : "scans were");
                __builder2.AddMarkupContent(12, " in progress. Your work was saved — you can resume now or leave them paused and pick them up later from the Jobs panel.\r\n        ");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(13, "\r\n\r\n        ");
                __builder2.OpenElement(14, "div");
                __builder2.AddAttribute(15, "role", "list");
                __builder2.AddAttribute(16, "style", "display:flex;flex-direction:column;gap:6px;max-height:240px;overflow-y:auto;border:1px solid var(--border-subtle);border-radius:var(--r);padding:var(--sp-2);background:var(--bg-input);");
                foreach (var job in Recovery.Jobs)
                {
                    __builder2.OpenElement(17, "div");
                    __builder2.AddAttribute(18, "role", "listitem");
                    __builder2.AddAttribute(19, "style", "display:flex;justify-content:space-between;align-items:baseline;padding:var(--sp-2);background:var(--bg-surface);border-radius:var(--r);font-size:12px;");
                    __builder2.OpenElement(20, "div");
                    __builder2.AddAttribute(21, "style", "display:flex;flex-direction:column;gap:2px;min-width:0;flex:1;");
                    __builder2.OpenElement(22, "span");
                    __builder2.AddAttribute(23, "style", "font-weight:600;color:var(--text-primary);white-space:nowrap;overflow:hidden;text-overflow:ellipsis;");
                    __builder2.AddContent(24, LocationLabel(job));
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(25, "\r\n                        ");
                    __builder2.OpenElement(26, "span");
                    __builder2.AddAttribute(27, "style", "color:var(--text-muted);font-size:11px;");
                    __builder2.AddContent(28, JobTypeLabel(job.JobType));
                    __builder2.AddMarkupContent(29, " · ");
                    __builder2.AddContent(30, ProgressLabel(job));
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    DateTime lastModifiedUtc;
                    DateTime? nullable = job.LastModifiedUtc;
                    // The age column appears only when the job has a last-modified time.
                    if (nullable.HasValue)
                    {
                        lastModifiedUtc = nullable.GetValueOrDefault();
                        __builder2.OpenElement(31, "span");
                        __builder2.AddAttribute(32, "style", "color:var(--text-muted);font-size:11px;font-family:'JetBrains Mono',monospace;flex-shrink:0;margin-left:var(--sp-3);");
                        __builder2.AddContent(33, RelativeAge(lastModifiedUtc));
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.AddMarkupContent(34, "\r\n\r\n        ");
                __builder2.AddMarkupContent(35, "<p style=\"margin:var(--sp-3) 0 0;font-size:11px;color:var(--text-muted);\">\r\n            Paused scans always remain available in the Jobs panel.\r\n        </p>");
            }));
            __builder.AddAttribute(36, "FooterContent", (RenderFragment)((RenderTreeBuilder __builder2) => {
                __builder2.OpenComponent<FenneRia.Components.Common.Button>(37);
                __builder2.AddComponentParameter(38, "Variant", (object)FenneRia.Components.Common.Button.ButtonVariant.Secondary);
                __builder2.AddComponentParameter(39, "Size", (object)FenneRia.Components.Common.Button.ButtonSize.Large);
                __builder2.AddComponentParameter(40, "Disabled", (object)_busy);
                __builder2.AddComponentParameter(41, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, () => KeepPausedAsync()));
                __builder2.AddAttribute(42, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(43, "Keep Paused");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(44, "\r\n        ");
                __builder2.OpenComponent<FenneRia.Components.Common.Button>(45);
                __builder2.AddComponentParameter(46, "Variant", (object)FenneRia.Components.Common.Button.ButtonVariant.Primary);
                __builder2.AddComponentParameter(47, "Size", (object)FenneRia.Components.Common.Button.ButtonSize.Large);
                __builder2.AddComponentParameter(48, "Disabled", (object)_busy);
                __builder2.AddComponentParameter(49, "OnClick", (object)EventCallback.Factory.Create<MouseEventArgs>(this, () => ResumeAllAsync()));
                __builder2.AddAttribute(50, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => {
                    __builder3.AddContent(51, _busy ? "Resuming…" : "Resume All");
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            Recovery.OnChange += OnChange;
        }

        private void OnChange()
        {
            if (_disposed)
            {
                return;
            }

            _render.Notify();
        }

        private async Task ResumeAllAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            // Re-renders before awaiting so that the disabled buttons and the busy label show
            // while the resume call runs.
            StateHasChanged();
            try
            {
                // The ids are copied into a list before the call, so the count compared below is
                // the number requested even if the state changes in the meantime.
                List<string> jobIds = (from j in Recovery.Jobs
                    select j.JobId).ToList();
                // Task.Run runs the service call on the thread pool instead of on the component's
                // synchronization context; the result is the number of jobs actually resumed.
                int resumed = await Task.Run(() => JobSvc.ResumeJobsAsync(jobIds));
                // The state is cleared even on a partial resume; e.g. 3 requested and 2 resumed
                // closes the modal and shows "Could only resume 2 of 3 scans." If the call throws,
                // this line is skipped and the jobs stay listed.
                Recovery.Clear();
                if (resumed != jobIds.Count)
                {
                    Toasts.Error($"Could only resume {resumed} of {jobIds.Count} scans. See logs for details.");
                }
            }
            finally
            {
                _busy = false;
                // Skips the re-render if the component was disposed while the action was awaiting.
                if (!_disposed)
                {
                    StateHasChanged();
                }
            }
        }

        private async Task KeepPausedAsync()
        {
            if (_busy)
            {
                return;
            }

            _busy = true;
            StateHasChanged();
            try
            {
                // Takes a snapshot of the jobs first, because Recovery.Clear() later empties the
                // state that the loop would otherwise read.
                List<RecoveredJobInfo> jobs = Recovery.Jobs.ToList();
                List<string> jobIds = (from j in jobs
                    select j.JobId).ToList();
                // The failure reason is cleared before anything is recorded; if this call throws,
                // no job is recorded, the state is kept, and the modal stays open.
                await JobSvc.ClearFailureReasonForJobsAsync(jobIds);
                foreach (RecoveredJobInfo job in jobs)
                {
                    // Each job is recorded through JobsState.Complete with status "Paused" and its
                    // progress as the final count. A missing site or library name becomes an empty
                    // string. The completion time is the job's last-modified time, or the current
                    // UTC time when there is none.
                    JobsStateSvc.Complete(new CompletedJob
                    {
                        JobId = job.JobId,
                        JobType = job.JobType,
                        DriveId = job.DriveId,
                        SiteName = (job.SiteName ?? ""),
                        LibraryName = (job.LibraryName ?? ""),
                        Status = "Paused",
                        FinalCount = job.Progress,
                        CompletedAt = (job.LastModifiedUtc ?? DateTime.UtcNow)
                    });
                }
                Recovery.Clear();
                Toasts.Info("Scans kept paused. Resume any time from the Jobs panel.");
            }
            finally
            {
                _busy = false;
                if (!_disposed)
                {
                    StateHasChanged();
                }
            }
        }

        private static string LocationLabel(RecoveredJobInfo job)
        {
            // When both names are present the label is "Site / Library"; otherwise it is the first
            // non-null of the library name, site name and drive id.
            if (!string.IsNullOrEmpty(job.SiteName) && !string.IsNullOrEmpty(job.LibraryName))
            {
                return job.SiteName + " / " + job.LibraryName;
            }

            return job.LibraryName ?? job.SiteName ?? job.DriveId;
        }

        /// <summary>
        /// Of the known types, only IndexBackground gets a label that differs from its raw value;
        /// any unknown value passes through unchanged.
        /// </summary>
        private static string JobTypeLabel(string jobType)
        {
            string result;
            switch (jobType)
            {
                case "Scan":
                    result = "Scan";
                    break;
                case "IndexBackground":
                    result = "Background index";
                    break;
                case "Analysis":
                    result = "Analysis";
                    break;
                default:
                    result = jobType;
                    break;
            }

            return result;
        }

        private static string ProgressLabel(RecoveredJobInfo job)
        {
            // A positive estimate gives a percentage computed in long arithmetic, so Progress ×
            // 100 cannot overflow int, and capped at 100. E.g. progress 500 of an estimated 2000
            // gives 25%, and 2500 of 2000 gives 100% rather than 125%.
            if (job.EstimatedTotal is int est && est > 0)
            {
                int percent = (int)Math.Min(100L, (long)job.Progress * 100L / (long)est);
                return $"{job.Progress:N0} of ~{est:N0} items ({percent}%)";
            }

            // Without a usable estimate, zero or negative progress reads as not started; otherwise
            // only the count is shown.
            if (job.Progress <= 0)
            {
                return "Not yet started";
            }

            return $"{job.Progress:N0} items processed";
        }

        /// <summary>
        /// Truncates to the largest unit under its threshold: 45 seconds gives "moments ago", 90
        /// minutes gives "1h ago", and 30 hours gives "1d ago". A time in the future also gives
        /// "moments ago" because the difference is negative.
        /// </summary>
        private static string RelativeAge(DateTime utc)
        {
            TimeSpan diff = DateTime.UtcNow - utc;
            if (diff.TotalSeconds < 60.0)
            {
                return "moments ago";
            }

            if (diff.TotalMinutes < 60.0)
            {
                return $"{(int)diff.TotalMinutes}m ago";
            }

            if (diff.TotalHours < 24.0)
            {
                return $"{(int)diff.TotalHours}h ago";
            }

            return $"{(int)diff.TotalDays}d ago";
        }

        public void Dispose()
        {
            // Flagged first so that a pending OnChange, or an action that finishes after disposal,
            // does not re-render.
            _disposed = true;

            Recovery.OnChange -= OnChange;
            _render.Dispose();
        }
    }
}
