namespace FenneRia.Models;

/// <summary>One recorded crash: where it happened, the exception and what the app was doing.</summary>
public sealed record CrashReport
{
    public string Id { get; init; } = "";
    public DateTimeOffset OccurredAtUtc { get; init; }
    public string Source { get; init; } = "";
    public string ErrorType { get; init; } = "";
    public string Message { get; init; } = "";
    public string? StackTrace { get; init; }
    public string? Context { get; init; }
}
