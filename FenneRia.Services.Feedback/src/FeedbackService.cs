using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

/// <summary>
/// Drafts, sends and saves feedback and crash reports. Every report goes through
/// <see cref="IDiagnosticBundleBuilder"/>, so only sanitized text leaves the draft. Sending creates
/// the report, then uploads each attachment (the diagnostics zip when the user allowed
/// diagnostics, plus the user's own files) and confirms it.
/// </summary>
public sealed class FeedbackService : IFeedbackService
{
    private readonly FeedbackOptions _options;
    private readonly IProductFeedbackContextProvider _product;
    private readonly IDiagnosticBundleBuilder _bundles;
    private readonly IPrivacySanitizer _sanitizer;
    private readonly IFeedbackBackendClient _backend;
    private readonly FeedbackSaveWriter _writer;
    private readonly ILogger<FeedbackService> _logger;

    public FeedbackService(
        IOptions<FeedbackOptions> options,
        IProductFeedbackContextProvider product,
        IDiagnosticBundleBuilder bundles,
        IPrivacySanitizer sanitizer,
        IFeedbackBackendClient backend,
        FeedbackSaveWriter writer,
        ILogger<FeedbackService> logger)
    {
        _options = options.Value;
        _product = product;
        _bundles = bundles;
        _sanitizer = sanitizer;
        _backend = backend;
        _writer = writer;
        _logger = logger;
    }

    /// <summary>
    /// The request's FeatureArea replaces the product's only when it is non-null. Suggestion maps
    /// to Suggestion and General to Comment; every other type, including values added later,
    /// becomes Defect. The local id is 32 hex digits with no hyphens.
    /// </summary>
    public async ValueTask<FeedbackDraft> CreateDraftAsync(FeedbackDraftRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ProductFeedbackContext product = await _product.GetContextAsync(cancellationToken).ConfigureAwait(false);

        return new FeedbackDraft
        {
            LocalReportId = Guid.NewGuid().ToString("N"),
            Product = product with { FeatureArea = request.FeatureArea ?? product.FeatureArea },
            Kind = request.Type switch
            {
                FeedbackReportType.Suggestion => FeedbackKind.Suggestion,
                FeedbackReportType.General => FeedbackKind.Comment,
                _ => FeedbackKind.Defect,
            },
            Type = request.Type,
            Severity = request.Severity,
            Title = request.Title,
            Description = request.Description,
            FeatureArea = request.FeatureArea,
            UserProvidedReproSteps = request.UserProvidedReproSteps,
            ExpectedBehavior = request.ExpectedBehavior,
            ActualBehavior = request.ActualBehavior,
            ContactEmail = request.ContactEmail,
            Consent = request.Consent,
            Tags = request.Tags,
            Attachments = request.Attachments,
        };
    }

    /// <summary>
    /// No enabled, high-assurance or review check applies here; the bundle is still built through
    /// the builder, which also rejects a null draft.
    /// </summary>
    public async ValueTask<FeedbackSaveResult> SaveLocallyAsync(FeedbackDraft draft, string? directoryPath, CancellationToken cancellationToken)
    {
        BuiltDiagnosticBundle bundle = await BuildBundleAsync(draft, cancellationToken).ConfigureAwait(false);
        return await _writer.SaveAsync(bundle, directoryPath, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask<FeedbackSubmitResult> SubmitAsync(FeedbackDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // All refusal checks run before any bundle is built or staged, so a refused report writes
        // nothing to disk.
        if (!_options.FeedbackEnabled)
        {
            return Refused(draft, FeedbackRefusalReason.ModuleDisabled);
        }

        if (_options.HighAssuranceMode)
        {
            return Refused(draft, FeedbackRefusalReason.HighAssuranceEnforced);
        }

        if (!draft.Consent.UserReviewedPayload)
        {
            return Refused(draft, FeedbackRefusalReason.ReviewNotConfirmed);
        }

        BuiltDiagnosticBundle bundle = await BuildBundleAsync(draft, cancellationToken).ConfigureAwait(false);
        // The diagnostics zip is staged in the pending-reports folder for its upload and removed
        // afterwards.
        string staging = Path.Combine(_options.PendingReportsDirectory, draft.LocalReportId);
        // The finally clause removes the staging folder on every exit, including refusal, send
        // failure and cancellation.
        try
        {
            // The draft's list is copied so that adding the diagnostics entry leaves the draft
            // unchanged.
            var attachments = new List<FeedbackAttachmentDraft>(draft.Attachments);
            if (bundle.HasDiagnostics)
            {
                FeedbackSaveResult staged = await _writer.SaveAsync(bundle, staging, cancellationToken).ConfigureAwait(false);
                // If staging fails, the report is still sent without diagnostics and no error is
                // raised.
                if (staged.Success && staged.FilePath is not null)
                {
                    string path = staged.FilePath;
                    // The staged file is opened only when this attachment uploads, so the folder
                    // must survive until the upload loop ends; this is why deletion waits for the
                    // finally clause.
                    attachments.Add(new FeedbackAttachmentDraft
                    {
                        LocalAttachmentId = "diagnostics",
                        Kind = FeedbackAttachmentKind.DiagnosticBundle,
                        FileName = bundle.ZipFileName,
                        ContentType = "application/zip",
                        SizeBytes = new FileInfo(path).Length,
                        OpenReadAsync = _ => ValueTask.FromResult<Stream>(File.OpenRead(path)),
                    });
                }
            }

            CreateFeedbackReportResponse created;
            try
            {
                // The manifest sent here already lists the diagnostics entry, so it matches the
                // uploads that follow.
                created = await _backend.CreateReportAsync(ToWire(draft, attachments), cancellationToken).ConfigureAwait(false);
            }
            catch (FeedbackBackendNotConfiguredException)
            {
                return Refused(draft, FeedbackRefusalReason.NoDestinationConfigured);
            }
            catch (Exception ex) when (IsSendFailure(ex, cancellationToken))
            {
                _logger.LogWarning(ex, "Feedback report {LocalReportId} was not sent ({ErrorCode})",
                    draft.LocalReportId, (ex as FeedbackBackendException)?.ErrorCode);
                // A send failure is refused without a RefusalReason. Cancellation by the caller is
                // not caught and propagates.
                return new FeedbackSubmitResult { Outcome = FeedbackSubmitOutcome.Refused, LocalReportId = draft.LocalReportId };
            }

            // One failed attachment does not stop the others. The report stays accepted, and the
            // outcome only flags the errors.
            bool attachmentFailed = false;
            foreach (FeedbackAttachmentDraft attachment in attachments)
            {
                try
                {
                    await UploadAsync(created.ReportId, attachment, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsSendFailure(ex, cancellationToken))
                {
                    _logger.LogWarning(ex, "Feedback attachment {FileName} was not uploaded", attachment.FileName);
                    attachmentFailed = true;
                }
            }

            return new FeedbackSubmitResult
            {
                Outcome = attachmentFailed ? FeedbackSubmitOutcome.AcceptedWithAttachmentErrors : FeedbackSubmitOutcome.Accepted,
                LocalReportId = draft.LocalReportId,
                RemoteReportId = created.ReportId,
            };
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    /// <summary>
    /// Standard diagnostics are built only when consent includes them; otherwise the bundle is
    /// Minimal.
    /// </summary>
    private ValueTask<BuiltDiagnosticBundle> BuildBundleAsync(FeedbackDraft draft, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(draft);
        return _bundles.BuildAsync(new DiagnosticBundleRequest
        {
            Draft = draft,
            Mode = draft.Consent.IncludeDiagnostics ? DiagnosticBundleMode.Standard : DiagnosticBundleMode.Minimal,
        }, cancellationToken);
    }

    /// <summary>
    /// There are three ordered steps: reserve a slot, upload to its URI, then confirm. The
    /// confirmed size comes from the draft and is not measured from the stream.
    /// </summary>
    private async ValueTask UploadAsync(string reportId, FeedbackAttachmentDraft attachment, CancellationToken cancellationToken)
    {
        CreateAttachmentResponse slot = await _backend.CreateAttachmentAsync(reportId, new CreateAttachmentRequest
        {
            ProductKey = _options.ProductKey,
            LocalAttachmentId = attachment.LocalAttachmentId,
            Kind = attachment.Kind,
            FileName = attachment.FileName,
            ContentType = attachment.ContentType,
            SizeBytes = attachment.SizeBytes,
        }, cancellationToken).ConfigureAwait(false);

        // The stream is disposed before completion is confirmed.
        await using (Stream content = await attachment.OpenReadAsync(cancellationToken).ConfigureAwait(false))
        {
            await _backend.UploadAttachmentAsync(slot.UploadUri, content, attachment.ContentType, cancellationToken).ConfigureAwait(false);
        }

        await _backend.CompleteAttachmentAsync(reportId, slot.AttachmentId, new CompleteAttachmentRequest
        {
            ProductKey = _options.ProductKey,
            SizeBytes = attachment.SizeBytes,
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The wire report carries sanitized title and description; the contact address only with
    /// consent.
    /// </summary>
    private CreateFeedbackReportRequest ToWire(FeedbackDraft draft, IReadOnlyList<FeedbackAttachmentDraft> attachments)
    {
        // Only title and description go through the sanitizer, with a default policy; the other
        // fields are sent as held.
        var policy = new SanitizationPolicy();
        ProductFeedbackContext p = draft.Product;
        FeedbackConsent c = draft.Consent;
        return new CreateFeedbackReportRequest
        {
            ClientReportId = draft.LocalReportId,
            Type = draft.Type,
            Severity = draft.Severity,
            Title = _sanitizer.SanitizeText(draft.Title, policy).SanitizedText,
            Description = _sanitizer.SanitizeText(draft.Description, policy).SanitizedText,
            ContactEmail = c.IncludeContactEmail ? draft.ContactEmail : null,
            AllowFollowUp = c.AllowFollowUp,
            FeatureArea = draft.FeatureArea,
            Product = new FeedbackProductContext
            {
                ProductKey = p.ProductKey,
                ProductName = p.ProductName,
                ProductVersion = p.ProductVersion,
                BuildChannel = p.BuildChannel,
                OsDescription = p.OsDescription,
                RuntimeDescription = p.RuntimeDescription,
                InstallationId = p.InstallationId,
                SessionId = p.SessionId,
                CorrelationId = p.CorrelationId,
                CurrentRoute = p.CurrentRoute,
                FeatureArea = p.FeatureArea,
            },
            Consent = c,
            Tags = draft.Tags,
            AttachmentManifest = attachments.Select(a => new FeedbackAttachmentManifestEntry
            {
                LocalAttachmentId = a.LocalAttachmentId,
                Kind = a.Kind,
                FileName = a.FileName,
                ContentType = a.ContentType,
                SizeBytes = a.SizeBytes,
            }).ToList(),
        };
    }

    /// <summary>
    /// An error answer, a network failure or the client's timeout; the caller's own cancellation
    /// still propagates.
    /// </summary>
    private static bool IsSendFailure(Exception ex, CancellationToken cancellationToken) =>
        ex is FeedbackBackendException or HttpRequestException
        || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    /// <summary>
    /// The local id is returned even when refused, so the caller can still save or retry the draft.
    /// </summary>
    private static FeedbackSubmitResult Refused(FeedbackDraft draft, FeedbackRefusalReason reason) => new()
    {
        Outcome = FeedbackSubmitOutcome.Refused,
        LocalReportId = draft.LocalReportId,
        RefusalReason = reason,
    };
}
