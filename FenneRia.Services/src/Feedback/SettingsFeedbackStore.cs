/*
 * Persists six boolean feedback preferences as installation settings strings, each through a
 * Get/Set pair sharing one key. Reads parse the stored text and fall back to a per-setting
 * default, while writes store a lowercase literal. Both check cancellation once before touching
 * settings and then complete synchronously.
 */
using FenneRia.Services.Feedback;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Reads and writes local feedback preferences through the installation settings service.
/// </summary>
public sealed class SettingsFeedbackStore : IFeedbackSettingsStore
{
    private readonly ISettingsService _settings;

    public SettingsFeedbackStore(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    public ValueTask<bool> GetTelemetryOptInAsync(CancellationToken cancellationToken)
    {
        return Get("feedbackTelemetryOptIn", false, cancellationToken);
    }

    public ValueTask SetTelemetryOptInAsync(bool optIn, CancellationToken cancellationToken)
    {
        return Set("feedbackTelemetryOptIn", optIn, cancellationToken);
    }

    public ValueTask<bool> GetPerformanceMetricsOptInAsync(CancellationToken cancellationToken)
    {
        return Get("feedbackPerformanceMetricsOptIn", false, cancellationToken);
    }

    public ValueTask SetPerformanceMetricsOptInAsync(bool optIn, CancellationToken cancellationToken)
    {
        return Set("feedbackPerformanceMetricsOptIn", optIn, cancellationToken);
    }

    public ValueTask<bool> GetFeatureUsageOptInAsync(CancellationToken cancellationToken)
    {
        return Get("feedbackFeatureUsageOptIn", false, cancellationToken);
    }

    public ValueTask SetFeatureUsageOptInAsync(bool optIn, CancellationToken cancellationToken)
    {
        return Set("feedbackFeatureUsageOptIn", optIn, cancellationToken);
    }

    public ValueTask<bool> GetCrashReportAskAsync(CancellationToken cancellationToken)
    {
        // Unlike the other preferences, asking about crash reports defaults to on when nothing
        // valid is stored.
        return Get("feedbackCrashReportAsk", true, cancellationToken);
    }

    public ValueTask SetCrashReportAskAsync(bool ask, CancellationToken cancellationToken)
    {
        // The key must match the one read in GetCrashReportAskAsync exactly; otherwise reads would
        // fall back to true whatever was saved.
        return Set("feedbackCrashReportAsk", ask, cancellationToken);
    }

    public ValueTask<bool> GetCrashIncludeSystemInfoAsync(CancellationToken cancellationToken)
    {
        return Get("feedbackCrashIncludeSystemInfo", false, cancellationToken);
    }

    public ValueTask SetCrashIncludeSystemInfoAsync(bool include, CancellationToken cancellationToken)
    {
        return Set("feedbackCrashIncludeSystemInfo", include, cancellationToken);
    }

    public ValueTask<bool> GetHighAssuranceModeAsync(CancellationToken cancellationToken)
    {
        return Get("feedbackHighAssuranceMode", false, cancellationToken);
    }

    public ValueTask SetHighAssuranceModeAsync(bool enabled, CancellationToken cancellationToken)
    {
        return Set("feedbackHighAssuranceMode", enabled, cancellationToken);
    }

    /// <summary>
    /// bool.TryParse ignores case and surrounding whitespace, so True or " false " are read; null,
    /// empty or any other text yields the default, e.g. yes under the telemetry key reads as false.
    /// </summary>
    private ValueTask<bool> Get(string key, bool defaultValue, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, before the read; the settings call itself is not
        // given the token.
        cancellationToken.ThrowIfCancellationRequested();
        var raw = _settings.GetInstallation(key);
        return ValueTask.FromResult(bool.TryParse(raw, out var value) ? value : defaultValue);
    }

    private ValueTask Set(string key, bool value, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Writes true or false in lowercase, which Get parses back to the same value.
        _settings.SetInstallation(key, value ? "true" : "false");
        return ValueTask.CompletedTask;
    }
}
