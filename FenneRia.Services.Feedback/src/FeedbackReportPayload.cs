/*
 * Carries one feedback report's user-written fields as an immutable record; the identifier, type,
 * severity, title and description must be set at creation, and the rest may stay null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenneRia.Feedback.Common;

namespace FenneRia.Services.Feedback;

internal sealed record FeedbackReportPayload
{
    public required string LocalReportId { get; init; }
    public required FeedbackReportType Type { get; init; }
    public required FeedbackSeverity Severity { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public string? FeatureArea { get; init; }
    public string? UserProvidedReproSteps { get; init; }
    public string? ExpectedBehavior { get; init; }
    public string? ActualBehavior { get; init; }
    /// <summary>
    /// Starts as an empty dictionary when no tags are given at creation.
    /// </summary>
    public IReadOnlyDictionary<string, string> Tags { get; init; } = new Dictionary<string, string>();
}
