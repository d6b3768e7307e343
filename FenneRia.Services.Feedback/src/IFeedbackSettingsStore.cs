namespace FenneRia.Services.Feedback;

/// <summary>
/// The user's local feedback and telemetry preferences.
/// </summary>
public interface IFeedbackSettingsStore
{
    /// <summary>
    /// Each preference is a separate boolean with its own get and set pair; nothing here links one
    /// preference to another.
    /// </summary>
    ValueTask<bool> GetTelemetryOptInAsync(CancellationToken cancellationToken);
    ValueTask SetTelemetryOptInAsync(bool optIn, CancellationToken cancellationToken);
    ValueTask<bool> GetPerformanceMetricsOptInAsync(CancellationToken cancellationToken);
    ValueTask SetPerformanceMetricsOptInAsync(bool optIn, CancellationToken cancellationToken);
    ValueTask<bool> GetFeatureUsageOptInAsync(CancellationToken cancellationToken);
    ValueTask SetFeatureUsageOptInAsync(bool optIn, CancellationToken cancellationToken);
    ValueTask<bool> GetCrashReportAskAsync(CancellationToken cancellationToken);
    ValueTask SetCrashReportAskAsync(bool ask, CancellationToken cancellationToken);
    ValueTask<bool> GetCrashIncludeSystemInfoAsync(CancellationToken cancellationToken);
    ValueTask SetCrashIncludeSystemInfoAsync(bool include, CancellationToken cancellationToken);
}
