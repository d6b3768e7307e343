/*
 * Renders one FeedbackDrawer whose open flag, report type and prefill come from the injected
 * FeedbackUiState, and wires the drawer's callbacks back to host services. Change events from that
 * state go to a RenderCoalescer built with InvokeAsync and StateHasChanged; the subscription made
 * in OnInitialized is removed in Dispose. Closing records the element to refocus, and a later
 * render moves focus there once the state reports closed. The drawer can request a listing-only
 * diagnostic bundle, a save folder from a native picker, and the opening of a saved report's
 * folder followed by a success toast.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Common;
using FenneRia.Components.Common;
using FenneRia.Services;
using FenneRia.Services.Feedback;
using FenneRia.State;
using FenneRia.UI.Feedback.Components;
using Serilog;

namespace FenneRia.Components.Chrome
{
    /// <summary>Global feedback drawer host. Mount once in the app shell.</summary>
    public class FeedbackHost : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set by CloseAsync and consumed by OnAfterRenderAsync; null means there is nothing to
        /// refocus.
        /// </summary>
        private ElementReference? _pendingRestoreFocus;

        /// <summary>
        /// Assigned in the constructor because it needs this instance's InvokeAsync and
        /// StateHasChanged, which a field initializer cannot reference.
        /// </summary>
        private readonly RenderCoalescer _render;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers 0 through 9 are constants so each render produces the same frame
            // positions for diffing.
            builder.OpenComponent<FeedbackDrawer>(0);
            builder.AddComponentParameter(1, "IsOpen", Feedback.IsOpen);
            builder.AddComponentParameter(2, "InitialType", Feedback.ReportType);
            builder.AddComponentParameter(3, "PrefilledDraft", Feedback.Prefill);
            builder.AddComponentParameter(4, "FeedbackService", FeedbackService);
            builder.AddComponentParameter(5, "BuildBundleListing",
                new Func<FeedbackDraftRequest, CancellationToken, Task<BuiltDiagnosticBundle>>(BuildBundleListingAsync));
            builder.AddComponentParameter(6, "LocalSaveDirectory", SavedReportsDirectory);
            builder.AddComponentParameter(7, "OnRequestSaveDirectory",
                new Func<CancellationToken, Task<string>>(RequestSaveDirectoryAsync));
            builder.AddComponentParameter(8, "OnRevealSavedFile",
                EventCallback.Factory.Create<string>(this, RevealSavedFileAsync));
            builder.AddComponentParameter(9, "OnClose",
                EventCallback.Factory.Create(this, CloseAsync));
            builder.CloseComponent();
        }

        /// <summary>
        /// Recomputed on every access from AppIdentity.DataRoot; it is also the picker's starting
        /// folder.
        /// </summary>
        private static string SavedReportsDirectory =>
            Path.Combine(AppIdentity.DataRoot, "feedback", "saved-reports");

        public FeedbackHost()
        {
            _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
        }

        [Inject] private ToastService Toasts { get; set; } = default!;
        [Inject] private LocalFileService LocalFiles { get; set; } = default!;
        [Inject] private IDiagnosticBundleBuilder BundleBuilder { get; set; } = default!;
        [Inject] private IFeedbackService FeedbackService { get; set; } = default!;
        [Inject] private FeedbackUiState Feedback { get; set; } = default!;

        protected override void OnInitialized()
        {
            // Paired with the removal in Dispose.
            Feedback.OnChange += OnFeedbackChanged;
        }

        private void OnFeedbackChanged()
        {
            // The change goes to the coalescer rather than straight to StateHasChanged, so the
            // rerender is scheduled through InvokeAsync.
            _render.Notify();
        }

        private async Task<BuiltDiagnosticBundle> BuildBundleListingAsync(
            FeedbackDraftRequest request,
            CancellationToken cancellationToken)
        {
            // The draft is created first because the bundle request carries it; the same token
            // cancels both awaits.
            FeedbackDraft draft = await FeedbackService.CreateDraftAsync(request, cancellationToken);
            DiagnosticBundleRequest bundleRequest = new DiagnosticBundleRequest
            {
                Draft = draft,
                Mode = DiagnosticBundleMode.ListingOnly
            };
            return await BundleBuilder.BuildAsync(bundleRequest, cancellationToken);
        }

        private async Task CloseAsync()
        {
            // ReturnFocus is captured before ClearReturnFocus wipes it; swapping these steps would
            // leave nothing to restore.
            _pendingRestoreFocus = Feedback.ReturnFocus;
            Feedback.Close();
            Feedback.ClearReturnFocus();
            // Only keeps the method async so it fits the EventCallback factory; nothing is
            // actually awaited.
            await Task.CompletedTask;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Runs after every render and exits at once when no focus is pending.
            if (!_pendingRestoreFocus.HasValue)
            {
                return;
            }

            ElementReference target = _pendingRestoreFocus.Value;

            // If the drawer has been reopened, the target stays pending and is retried after a
            // later render.
            if (!Feedback.IsOpen)
            {
                // Cleared before the await so a render that happens during FocusAsync does not
                // focus the same element twice.
                _pendingRestoreFocus = null;
                try
                {
                    await target.FocusAsync();
                }
                catch
                {
                    // Element may no longer exist after close.
                }
            }
        }

        /// <summary>
        /// Desktop: native folder picker. Returns null when nothing is picked or the dialog fails.
        /// </summary>
        private async Task<string> RequestSaveDirectoryAsync(CancellationToken cancellationToken)
        {
            try
            {
                string[] picked = await LocalFiles.ShowOpenFolderDialogAsync(
                    "Choose a folder to save the report",
                    SavedReportsDirectory,
                    multiSelect: false);

                // Only the first path is used; a null or empty result becomes null.
                return picked != null && picked.Length > 0 ? picked[0] : null;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported to the drawer as if nothing was picked.
                Log.Warning(ex, "Feedback save-folder picker failed");
                return null;
            }
        }

        private async Task RevealSavedFileAsync(string savedFilePath)
        {
            // The folder opens at once; the toast's "Open folder" action can reopen it later.
            await RevealContainingFolderAsync(savedFilePath);
            Toasts.Show(new NotificationDescriptor
            {
                Type = NotificationType.JobCompleted,
                Intent = NotificationIntent.Success,
                Title = "Report saved on this device",
                Message = savedFilePath,
                Actions = new[]
                {
                    NotificationAction.Secondary(
                        "Open folder",
                        NotificationActionKind.None,
                        handler: () => RevealContainingFolderAsync(savedFilePath)),
                    NotificationAction.Secondary("Dismiss", NotificationActionKind.Dismiss)
                }
            });
        }

        private static Task RevealContainingFolderAsync(string filePath)
        {
            // Task.Run keeps the synchronous directory check and Process.Start off the caller's
            // thread.
            return Task.Run(() => RevealContainingFolder(filePath));
        }

        private static void RevealContainingFolder(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath))
                {
                    return;
                }

                // For example, a path under C:\reports yields C:\reports; a bare file name yields
                // an empty folder and nothing opens.
                string folder = Path.GetDirectoryName(filePath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    return;
                }

                // With UseShellExecute set to true, the operating system opens the directory with
                // its default handler instead of running it as a program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Errors are swallowed after logging, so RevealSavedFileAsync still shows its
                // toast.
                Log.Warning(ex, "Failed to reveal saved feedback report folder");
            }
        }

        public void Dispose()
        {
            // Unsubscribing stops the state from notifying this component after it is disposed.
            Feedback.OnChange -= OnFeedbackChanged;
            _render.Dispose();
        }
    }
}
