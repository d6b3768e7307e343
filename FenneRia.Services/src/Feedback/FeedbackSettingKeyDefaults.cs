namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Default values for the feedback and telemetry settings. The opt-in toggles default to off;
/// CrashReportAsk defaults to on.
/// </summary>
public static class FeedbackSettingKeyDefaults
{
    /// <summary>
    /// Every opt-in toggle is off by default. Only the ask-before-sending crash prompt is on, so
    /// nothing is shared unless the user agrees.
    /// </summary>
    public const bool TelemetryOptIn = false;              // OFF by default
    public const bool PerformanceMetricsOptIn = false;     // OFF by default
    public const bool FeatureUsageOptIn = false;           // OFF by default
    public const bool CrashReportAsk = true;               // ON by default
    public const bool CrashIncludeSystemInfo = false;      // OFF by default
    public const bool HighAssuranceMode = false;           // OFF by default
}
