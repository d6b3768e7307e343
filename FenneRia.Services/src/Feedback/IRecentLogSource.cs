namespace FenneRia.Services.Services.Feedback;

/// <summary>
/// Reads the most recent local log lines for optional attachment to a crash report.
/// </summary>
public interface IRecentLogSource
{
    /// <summary>
    /// Returns at most maxLines lines.
    /// </summary>
    IReadOnlyList<string> GetRecentLines(int maxLines);
}
