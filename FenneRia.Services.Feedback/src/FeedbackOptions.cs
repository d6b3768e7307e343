/*
 * Settings for the feedback service, bound as options. Each required string defaults to empty, so
 * an unset value fails the [Required] check, which rejects empty strings.
 */
using System.ComponentModel.DataAnnotations;

namespace FenneRia.Services.Feedback;

public sealed class FeedbackOptions
{
    [Required]
    public string ProductKey { get; set; } = "";

    [Required]
    public string ProductName { get; set; } = "";

    [Required]
    public string ProductVersion { get; set; } = "";

    public string BuildChannel { get; set; } = "stable";

    public bool FeedbackEnabled { get; set; } = true;

    public Uri? ApiBaseUri { get; set; }

    public string? ProductApiKey { get; set; }

    public string? FunctionKey { get; set; }

    public bool TelemetryOptInDefault { get; set; }

    public bool CrashReportAskDefault { get; set; } = true;

    public bool HighAssuranceMode { get; set; }

    [Required]
    public string PendingReportsDirectory { get; set; } = "";

    /// <summary>
    /// Not marked required, so it may stay empty.
    /// </summary>
    public string CrashReportsDirectory { get; set; } = "";

    public int MaxPendingReports { get; set; } = 50;

    /// <summary>
    /// Range bounds are inclusive, so one second and one hour both pass.
    /// </summary>
    [Range(typeof(TimeSpan), "00:00:01", "01:00:00")]
    public TimeSpan AttachmentUploadTimeout { get; set; } = TimeSpan.FromMinutes(5);
}
