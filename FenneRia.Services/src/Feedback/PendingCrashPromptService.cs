using FenneRia.Services.Feedback;
using FenneRia.Services.Services.Observability;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.Logging;

namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Offers the newest recorded crash once, at the next start: unless the user turned the crash
/// prompt off, a crash not yet answered comes back sanitized; answering it (sent, saved or
/// discarded) stores its id in the installation settings so it is not offered again.
/// </summary>
public sealed class PendingCrashPromptService : IPendingCrashPromptService
{
    private const string AnsweredKey = "feedbackCrashPromptAnswered";
    private readonly ICrashReportService _crashes;
    private readonly IFeedbackSettingsStore _feedbackSettings;
    private readonly ISettingsService _settings;
    private readonly IPrivacySanitizer _sanitizer;
    private readonly ILogger<PendingCrashPromptService> _logger;

    public PendingCrashPromptService(
        ICrashReportService crashes,
        IFeedbackSettingsStore feedbackSettings,
        ISettingsService settings,
        IPrivacySanitizer sanitizer,
        ILogger<PendingCrashPromptService> logger)
    {
        _crashes = crashes;
        _feedbackSettings = feedbackSettings;
        _settings = settings;
        _sanitizer = sanitizer;
        _logger = logger;
    }

    public async ValueTask<PendingCrashPrompt?> GetUnacknowledgedAsync(CancellationToken cancellationToken)
    {
        if (!await _feedbackSettings.GetCrashReportAskAsync(cancellationToken))
            return null;
        var latest = _crashes.GetRecentReports(1).FirstOrDefault();
        if (latest is null || latest.Id == _settings.GetInstallation(AnsweredKey))
            return null;

        var policy = new SanitizationPolicy();
        return new PendingCrashPrompt(latest.Id, new CrashSummary
        {
            ExceptionType = latest.ErrorType,
            MessageSanitized = _sanitizer.SanitizeText(latest.Message, policy).SanitizedText,
            StackTraceSanitized = latest.StackTrace is null ? null : _sanitizer.SanitizeText(latest.StackTrace, policy).SanitizedText,
            FeatureArea = latest.Source,
            OccurredAtUtc = latest.OccurredAtUtc,
        });
    }

    public ValueTask AcknowledgeAsync(PendingCrashPrompt prompt, PendingCrashPromptOutcome outcome, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _settings.SetInstallation(AnsweredKey, prompt.ReportId);
        _logger.LogInformation("Crash report {ReportId} answered: {Outcome}", prompt.ReportId, outcome);
        return ValueTask.CompletedTask;
    }

    /// <summary>A report the backend took (or queued to send) counts as sent; anything else was kept on this device.</summary>
    public static PendingCrashPromptOutcome MapSendResult(FeedbackSubmitOutcome outcome) => outcome switch
    {
        FeedbackSubmitOutcome.SentManaged or FeedbackSubmitOutcome.SentCustom or FeedbackSubmitOutcome.SavedLocallyAndSent
            or FeedbackSubmitOutcome.AcceptedWithAttachmentErrors or FeedbackSubmitOutcome.Queued => PendingCrashPromptOutcome.Sent,
        _ => PendingCrashPromptOutcome.SavedLocally,
    };
}
