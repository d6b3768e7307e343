namespace FenneRia.Services.Services.Feedback;

/// <summary>A crash from an earlier run that the user has not answered yet, sanitized for review.</summary>
public sealed record PendingCrashPrompt(string ReportId, FenneRia.Services.Feedback.CrashSummary Summary);
