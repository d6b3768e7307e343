using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// The feedback drawer. It composes the report (type, details, privacy choices and an optional
/// screenshot), shows the itemized preview of what the report holds, then sends it or saves it on
/// this device and shows the outcome. The host owns opening and closing; each open starts a fresh
/// report from the prefill.
/// </summary>
public class FeedbackDrawer : ComponentBase, IDisposable
{
    private enum Step
    {
        Compose,
        Review,
        Result,
    }

    /// <summary>
    /// A new id per drawer instance, so two drawers on one page never point aria-labelledby at the
    /// same heading.
    /// </summary>
    private readonly string _titleId = $"afb-drawer-title-{Guid.NewGuid():N}";

    [Parameter] public bool IsOpen { get; set; }

    /// <summary>The report type the drawer opens with when the prefill names none.</summary>
    [Parameter] public FeedbackReportType? InitialType { get; set; }

    /// <summary>A one-time prefill (a failed job, a render crash), read when the drawer opens.</summary>
    [Parameter] public FeedbackDraftRequest? PrefilledDraft { get; set; }

    [Parameter] public IFeedbackService FeedbackService { get; set; } = default!;

    /// <summary>Lists what the report's bundle would hold, for the review step.</summary>
    [Parameter] public Func<FeedbackDraftRequest, CancellationToken, Task<BuiltDiagnosticBundle>> BuildBundleListing { get; set; } = default!;

    /// <summary>Where a report is saved when the host offers no folder picker.</summary>
    [Parameter] public string? LocalSaveDirectory { get; set; }

    /// <summary>Asks for a folder to save into; null means nothing was picked, and nothing is saved.</summary>
    [Parameter] public Func<CancellationToken, Task<string>>? OnRequestSaveDirectory { get; set; }

    /// <summary>Shows the saved report's folder.</summary>
    [Parameter] public EventCallback<string> OnRevealSavedFile { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    private bool _wasOpen;
    private bool _focusPending;
    private ElementReference _panel;
    private Step _step;

    /// <summary>A new key per report, so the form's components start over with it.</summary>
    private object _formKey = new();

    private FeedbackDraftRequest? _prefill;
    private FeedbackReportType? _type;
    private string? _featureArea;
    private string? _otherNote;
    private string? _title;
    private string? _description;
    private string? _reproSteps;
    private string? _expected;
    private string? _actual;
    private string? _contactEmail;
    private FeedbackConsent _consent = new();
    private FeedbackAttachmentDraft? _screenshot;
    private bool _showValidation;
    private bool _busy;
    private string? _error;

    private CancellationTokenSource? _previewCts;
    private FeedbackPreview? _preview;
    private string? _previewDetails;

    /// <summary>The reviewed draft; Send and Save locally act on the same one.</summary>
    private FeedbackDraft? _draft;
    private FeedbackSubmitResult? _result;

    /// <summary>Steps, expected and actual behaviour belong to problem reports only.</summary>
    private bool ShowReproFields => _type is not (FeedbackReportType.General or FeedbackReportType.Suggestion);

    private bool CanReview => _type is not null
        && FeedbackDetailsForm.RequiredFieldsComplete(_title, _description)
        && FeedbackPrivacyOptions.ConsentStepValid(_consent, _contactEmail);

    protected override void OnParametersSet()
    {
        // Only the change from closed to open resets the report. A parent re-render while the
        // drawer is open passes the same parameters, and it must keep what the user typed.
        if (IsOpen && !_wasOpen)
        {
            Reset(PrefilledDraft);
            _focusPending = true;
        }
        else if (!IsOpen)
        {
            // Closing abandons a preview still being built. The fields are kept until the next
            // open resets them.
            CancelPreview();
        }

        // Recorded after the check, so the next parameter set compares against this one.
        _wasOpen = IsOpen;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus waits for the render after opening, because _panel is captured only once the aside
        // exists. The flag is cleared before the await, so later renders don't pull focus back to
        // the panel.
        if (_focusPending && IsOpen)
        {
            _focusPending = false;
            await _panel.FocusAsync();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsOpen)
        {
            return;
        }

        // Sequence numbers are fixed literals rising in source order, as in the other feedback
        // components; each conditional block keeps its own range.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mimetix-feedback-scope afb-overlay afb-overlay--drawer");
        builder.OpenElement(2, "aside");
        builder.AddAttribute(3, "class", "afb-drawer");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-labelledby", _titleId);
        builder.AddAttribute(7, "tabindex", "-1");
        builder.AddElementReferenceCapture(8, r => _panel = r);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "afb-drawer-header");
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "class", "afb-title");
        builder.AddAttribute(13, "id", _titleId);
        builder.AddContent(14, "Send feedback");
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "afb-btn afb-btn--secondary afb-btn--sm");
        builder.AddAttribute(18, "aria-label", "Close");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(20, "✕");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "afb-drawer-body");

        // The form stays mounted (only hidden) through review and result, so Back returns to it
        // with the screenshot picker's state intact.
        builder.OpenElement(23, "div");
        // Reset replaces _formKey, so the diff throws away the whole form subtree and rebuilds it.
        // Child state that no parameter carries, such as the picked screenshot file, is dropped
        // with it.
        builder.SetKey(_formKey);
        // The form is hidden, not removed, during review and result.
        builder.AddAttribute(24, "hidden", _step != Step.Compose);

        builder.OpenComponent<FeedbackTypeSelector>(25);
        builder.AddComponentParameter(26, "SelectedType", _type);
        builder.AddComponentParameter(27, "SelectedTypeChanged", EventCallback.Factory.Create<FeedbackReportType?>(this, v => _type = v));
        builder.AddComponentParameter(28, "FeatureArea", _featureArea);
        builder.AddComponentParameter(29, "FeatureAreaChanged", EventCallback.Factory.Create<string?>(this, v => _featureArea = v));
        builder.AddComponentParameter(30, "OtherNote", _otherNote);
        builder.AddComponentParameter(31, "OtherNoteChanged", EventCallback.Factory.Create<string?>(this, v => _otherNote = v));
        builder.CloseComponent();
        if (_showValidation && _type is null)
        {
            // Shown only after a Review attempt, and again after Back, since _showValidation stays
            // set.
            builder.AddMarkupContent(32, "<p class=\"afb-message afb-message--error\" role=\"alert\">Choose what the report is about.</p>");
        }

        builder.OpenComponent<FeedbackDetailsForm>(33);
        builder.AddComponentParameter(34, "Title", _title);
        builder.AddComponentParameter(35, "TitleChanged", EventCallback.Factory.Create<string?>(this, v => _title = v));
        builder.AddComponentParameter(36, "Description", _description);
        builder.AddComponentParameter(37, "DescriptionChanged", EventCallback.Factory.Create<string?>(this, v => _description = v));
        builder.AddComponentParameter(38, "ReproSteps", _reproSteps);
        builder.AddComponentParameter(39, "ReproStepsChanged", EventCallback.Factory.Create<string?>(this, v => _reproSteps = v));
        builder.AddComponentParameter(40, "ExpectedBehavior", _expected);
        builder.AddComponentParameter(41, "ExpectedBehaviorChanged", EventCallback.Factory.Create<string?>(this, v => _expected = v));
        builder.AddComponentParameter(42, "ActualBehavior", _actual);
        builder.AddComponentParameter(43, "ActualBehaviorChanged", EventCallback.Factory.Create<string?>(this, v => _actual = v));
        builder.AddComponentParameter(44, "ShowReproFields", ShowReproFields);
        // The contact address is entered once, with its consent, in the privacy options below.
        builder.AddComponentParameter(45, "ShowContactEmail", false);
        builder.AddComponentParameter(46, "ShowValidationErrors", _showValidation);
        builder.CloseComponent();

        builder.AddMarkupContent(47, "<h3 class=\"afb-title\">What to include</h3>");
        builder.OpenComponent<FeedbackPrivacyOptions>(48);
        builder.AddComponentParameter(49, "Consent", _consent);
        builder.AddComponentParameter(50, "ConsentChanged", EventCallback.Factory.Create<FeedbackConsent>(this, OnConsentChanged));
        builder.AddComponentParameter(51, "ContactEmail", _contactEmail);
        builder.AddComponentParameter(52, "ContactEmailChanged", EventCallback.Factory.Create<string?>(this, v => _contactEmail = v));
        builder.AddComponentParameter(53, "ShowValidationErrors", _showValidation);
        builder.CloseComponent();

        // The picker exists only while screenshot consent is ticked. OnConsentChanged clears
        // _screenshot when it is unticked.
        if (_consent.IncludeScreenshot)
        {
            builder.OpenComponent<FeedbackAttachmentPicker>(54);
            builder.AddComponentParameter(55, "Kind", FeedbackAttachmentKind.Screenshot);
            builder.AddComponentParameter(56, "OnAttachmentChanged", EventCallback.Factory.Create<FeedbackAttachmentDraft?>(this, v => _screenshot = v));
            builder.CloseComponent();
        }

        builder.CloseElement();

        if (_step == Step.Review)
        {
            builder.OpenComponent<FeedbackPayloadPreview>(57);
            builder.AddComponentParameter(58, "Preview", _preview);
            builder.AddComponentParameter(59, "RawPayloadJson", _previewDetails);
            builder.CloseComponent();
        }

        if (_step == Step.Result)
        {
            builder.OpenComponent<FeedbackSubmitResultView>(60);
            builder.AddComponentParameter(61, "Result", _result);
            builder.AddComponentParameter(62, "OnSendAnother", EventCallback.Factory.Create(this, SendAnother));
            builder.AddComponentParameter(63, "OnClose", EventCallback.Factory.Create(this, CloseAsync));
            builder.AddComponentParameter(64, "OnOpenFolder", EventCallback.Factory.Create(this, RevealSavedFileAsync));
            builder.AddComponentParameter(65, "OnSaveLocally", EventCallback.Factory.Create(this, SaveLocallyAsync));
            builder.CloseComponent();
        }

        if (_error is not null)
        {
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "afb-message afb-message--error");
            builder.AddAttribute(68, "role", "alert");
            builder.AddContent(69, _error);
            builder.CloseElement();
        }

        builder.CloseElement();

        if (_step == Step.Compose)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "afb-footer");
            AddButton(builder, 72, "Cancel", "afb-btn afb-btn--secondary", false, CloseAsync);
            AddButton(builder, 73, "Review report", "afb-btn afb-btn--primary", false, ReviewAsync);
            builder.CloseElement();
        }
        else if (_step == Step.Review)
        {
            // Nothing leaves the review step before its preview is shown.
            bool waiting = _busy || _preview is null;
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "afb-footer");
            AddButton(builder, 76, "Back", "afb-btn afb-btn--secondary", _busy, Back);
            AddButton(builder, 77, "Save on this device", "afb-btn afb-btn--secondary", waiting, SaveLocallyAsync);
            AddButton(builder, 78, "Send report", "afb-btn afb-btn--primary", waiting, SendAsync);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, string cssClass, bool disabled, Func<Task> action)
    {
        // The region gives each button its own numbering from 0 to 5. The three calls in one
        // footer can share these literals, and only the region's sequence has to be unique.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "disabled", disabled);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Adapts a synchronous handler such as Back to the Func&lt;Task&gt; overload.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, string cssClass, bool disabled, Action action) =>
        AddButton(builder, sequence, text, cssClass, disabled, () => { action(); return Task.CompletedTask; });

    private void Reset(FeedbackDraftRequest? prefill)
    {
        // Stops any listing still building for the previous report before its fields are replaced.
        CancelPreview();
        _formKey = new object();
        _step = Step.Compose;
        _prefill = prefill;
        // A prefill's type wins over InitialType. If both are null, no type is selected and Review
        // shows "Choose what the report is about."
        _type = prefill?.Type ?? InitialType;
        _featureArea = prefill?.FeatureArea;
        // The note for "Other" is never prefilled.
        _otherNote = null;
        _title = prefill?.Title;
        _description = prefill?.Description;
        _reproSteps = prefill?.UserProvidedReproSteps;
        _expected = prefill?.ExpectedBehavior;
        _actual = prefill?.ActualBehavior;
        _contactEmail = prefill?.ContactEmail;
        _consent = prefill?.Consent ?? new FeedbackConsent();
        _screenshot = null;
        _showValidation = false;
        _busy = false;
        _error = null;
        _preview = null;
        _previewDetails = null;
        _draft = null;
        _result = null;
    }

    /// <summary>
    /// Unticking the screenshot removes the picker and its choice; ticking it again starts over.
    /// </summary>
    private void OnConsentChanged(FeedbackConsent consent)
    {
        _consent = consent;
        if (!consent.IncludeScreenshot)
        {
            _screenshot = null;
        }
    }

    /// <summary>
    /// The request as the form stands. The note typed for "Other" leads the description, so it is
    /// sanitized with it; the prefill's tags go along.
    /// </summary>
    private FeedbackDraftRequest BuildRequest() => new()
    {
        Type = _type ?? FeedbackReportType.General,
        Severity = _prefill?.Severity ?? FeedbackSeverity.Medium,
        Title = _title ?? string.Empty,
        Description = string.IsNullOrWhiteSpace(_otherNote) ? _description ?? string.Empty : $"{_otherNote}\n\n{_description}",
        FeatureArea = _featureArea,
        UserProvidedReproSteps = ShowReproFields ? _reproSteps : null,
        ExpectedBehavior = ShowReproFields ? _expected : null,
        ActualBehavior = ShowReproFields ? _actual : null,
        ContactEmail = _consent.IncludeContactEmail ? _contactEmail : null,
        Consent = _consent,
        Tags = _prefill?.Tags ?? new Dictionary<string, string>(),
        Attachments = _consent.IncludeScreenshot && _screenshot is not null ? [_screenshot] : [],
    };

    private async Task ReviewAsync()
    {
        // Validation messages appear from the first Review attempt on.
        _showValidation = true;
        if (!CanReview)
        {
            return;
        }

        _step = Step.Review;
        _error = null;
        // Dropping the draft means a form changed after Back yields a new draft. Send and Save act
        // only on the draft for the preview now shown.
        _draft = null;
        _preview = null;
        _previewDetails = null;
        // The previous source is cancelled and disposed before a new one is stored, so a
        // superseded listing is told to stop.
        CancelPreview();
        var cts = _previewCts = new CancellationTokenSource();
        // The preview and the later draft are both built from the form's current state. For
        // example, an "Other" note "Printing" with description "It fails" becomes "Printing\n\nIt
        // fails". A blank note leaves the description as it is.
        FeedbackDraftRequest request = BuildRequest();
        try
        {
            BuiltDiagnosticBundle listing = await BuildBundleListing(request, cts.Token);
            // Back, Close or a newer review may have cancelled this listing after it finished. Its
            // result is dropped, so it never overwrites the current state.
            if (cts.IsCancellationRequested)
            {
                return;
            }

            _preview = listing.ToPreview(request.Attachments);
            // Each file gets a heading line and the files are separated by a blank line. For
            // example: "— a.txt —\n…\n\n— b.json —\n…".
            _previewDetails = string.Join("\n\n", listing.Files.Select(f => $"— {f.Name} —\n{f.Content}"));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Back or Close abandoned this preview.
        }
        catch (Exception)
        {
            // The drawer stays on the review step with this message. Send and Save stay disabled
            // because _preview is still null.
            _error = "Couldn't build the preview of this report. Go back and try again.";
        }
    }

    private void Back()
    {
        CancelPreview();
        _error = null;
        _step = Step.Compose;
    }

    /// <summary>The user saw the preview, so the draft records the review and its time.</summary>
    private async Task<FeedbackDraft> ReviewedDraftAsync() =>
        _draft ??= await FeedbackService.CreateDraftAsync(
            BuildRequest() with { Consent = _consent with { UserReviewedPayload = true, ConsentedAtUtc = DateTimeOffset.UtcNow } },
            CancellationToken.None);

    /// <summary>
    /// ReviewedDraftAsync creates the draft once per review. A retry after a failed send, or a save
    /// after it, reuses the same draft and LocalReportId. If draft creation throws, _draft stays
    /// null and the next attempt creates it again.
    /// </summary>
    private async Task SendAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            // Passes CancellationToken.None, so closing the drawer does not cancel a send already
            // under way.
            _result = await FeedbackService.SubmitAsync(await ReviewedDraftAsync(), CancellationToken.None);
            // The result step is reached only on success. On failure the drawer stays on review,
            // and finally re-enables the buttons.
            _step = Step.Result;
        }
        catch (Exception)
        {
            _error = "The report couldn't be sent. You can save it on this device instead.";
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task SaveLocallyAsync()
    {
        // LocalSaveDirectory is used only when there is no picker. A cancelled pick returns before
        // anything is marked busy.
        string? folder = LocalSaveDirectory;
        if (OnRequestSaveDirectory is not null)
        {
            folder = await OnRequestSaveDirectory(CancellationToken.None);
            if (folder is null)
            {
                return;
            }
        }

        _busy = true;
        _error = null;
        try
        {
            FeedbackDraft draft = await ReviewedDraftAsync();
            FeedbackSaveResult saved = await FeedbackService.SaveLocallyAsync(draft, folder, CancellationToken.None);
            if (saved.Success)
            {
                // A save is shown in the same result view as a send. The saved path is what the
                // Open folder action reveals.
                _result = new FeedbackSubmitResult
                {
                    Outcome = FeedbackSubmitOutcome.SavedLocally,
                    LocalReportId = draft.LocalReportId,
                    SavedFilePath = saved.FilePath,
                };
                _step = Step.Result;
            }
            else
            {
                // The service's own message is preferred over the generic one.
                _error = saved.Message ?? "The report couldn't be saved on this device.";
            }
        }
        catch (Exception)
        {
            _error = "The report couldn't be saved on this device.";
        }
        finally
        {
            _busy = false;
        }
    }

    private Task RevealSavedFileAsync() => OnRevealSavedFile.InvokeAsync(_result?.SavedFilePath);

    /// <summary>
    /// "Send another" starts blank. The prefill is not reused, but InitialType still applies.
    /// </summary>
    private void SendAnother() => Reset(null);

    private Task CloseAsync() => OnClose.InvokeAsync();

    private void CancelPreview()
    {
        // The source is nulled after disposal, so repeated calls from Back, Close, Reset and
        // Dispose do nothing more.
        _previewCts?.Cancel();
        _previewCts?.Dispose();
        _previewCts = null;
    }

    /// <summary>
    /// Cancels any listing still in flight when the component goes away.
    /// </summary>
    public void Dispose() => CancelPreview();
}
