namespace FenneRia.Services.Services.Feedback;

/// <summary>Outcome of the shared pending-crash-report prompt.</summary>
public enum PendingCrashPromptOutcome { Sent, Saved, Discarded, SavedLocally = Saved }
