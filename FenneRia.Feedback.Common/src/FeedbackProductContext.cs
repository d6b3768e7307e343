/*
 * Immutable record of product, build, platform and installation details, with optional session,
 * correlation, route and feature-area values.
 */
namespace FenneRia.Feedback.Common;

/// <summary>
/// Record equality compares every property, and object initializers must set all seven required
/// members or compilation fails.
/// </summary>
public sealed record FeedbackProductContext
{
    public required string ProductKey { get; init; }
    public required string ProductName { get; init; }
    public required string ProductVersion { get; init; }
    public required string BuildChannel { get; init; }
    public required string OsDescription { get; init; }
    public required string RuntimeDescription { get; init; }
    public required string InstallationId { get; init; }
    /// <summary>
    /// The optional members stay null when an initializer omits them.
    /// </summary>
    public string? SessionId { get; init; }
    public string? CorrelationId { get; init; }
    public string? CurrentRoute { get; init; }
    public string? FeatureArea { get; init; }
}
