namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Live log-level switch.
/// </summary>
public interface ILogLevelController
{
    /// <summary>
    /// Level names are passed as strings.
    /// </summary>
    string CurrentLevel { get; }
    /// <summary>
    /// Takes effect while the app is running, with no restart.
    /// </summary>
    void SetLevel(string level);
}
