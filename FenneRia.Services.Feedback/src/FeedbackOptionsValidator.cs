/*
 * Checks FeedbackOptions when the options are resolved. It gathers every failure into one list, so
 * a single Fail result reports all problems together instead of stopping at the first. Strings
 * that are null, empty or only whitespace count as missing.
 */
using Microsoft.Extensions.Options;

namespace FenneRia.Services.Feedback;

public sealed class FeedbackOptionsValidator : IValidateOptions<FeedbackOptions>
{
    public ValidateOptionsResult Validate(string? name, FeedbackOptions options)
    {
        var failures = new List<string>();

        if (string.IsNullOrWhiteSpace(options.ProductKey))
            failures.Add("ProductKey is required.");

        if (string.IsNullOrWhiteSpace(options.ProductName))
            failures.Add("ProductName is required.");

        if (string.IsNullOrWhiteSpace(options.ProductVersion))
            failures.Add("ProductVersion is required.");

        if (string.IsNullOrWhiteSpace(options.PendingReportsDirectory))
            failures.Add("PendingReportsDirectory is required.");

        // Zero is rejected as well as negative counts.
        if (options.MaxPendingReports <= 0)
            failures.Add("MaxPendingReports must be greater than zero.");

        // Bounds are inclusive, so exactly one second or exactly one hour passes. The else-if
        // means a timeout adds at most one message.
        if (options.AttachmentUploadTimeout < TimeSpan.FromSeconds(1))
            failures.Add("AttachmentUploadTimeout must be at least one second.");
        else if (options.AttachmentUploadTimeout > TimeSpan.FromHours(1))
            failures.Add("AttachmentUploadTimeout must not exceed one hour.");

        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }
}
