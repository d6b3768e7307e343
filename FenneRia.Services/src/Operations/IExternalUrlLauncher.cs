namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Opens a URL in the user's default browser.
/// </summary>
public interface IExternalUrlLauncher
{
    /// <summary>
    /// Returns whether the launch succeeded, so callers can react to a false result.
    /// </summary>
    bool Open(string url);
}
