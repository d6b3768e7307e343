namespace FenneRia.Common;

/// <summary>
/// The application's names and its per-user data folder. The app calls <see cref="Configure"/>
/// once at start-up, before anything reads these; until then they hold the defaults below.
/// </summary>
public static class AppIdentity
{
    private const string DefaultName = "FenneRia";

    /// <summary>Short name used for machine-wide handles such as the single-instance lock.</summary>
    public static string AppName { get; private set; } = DefaultName;

    /// <summary>Name shown in window titles and the tray.</summary>
    public static string DisplayName { get; private set; } = DefaultName;

    /// <summary>
    /// Per-user data folder: databases, settings, logs, feedback and the Connect socket live
    /// below it.
    /// </summary>
    public static string DataRoot { get; private set; } = LocalDataFolder(DefaultName);

    /// <summary>Folder that crash reports and telemetry files are written under.</summary>
    public static string DiagnosticsRoot => DataRoot;

    /// <summary>
    /// Sets the names and the data folder and creates the folder. A relative
    /// <paramref name="dataFolder"/> is placed under the user's local application data folder; a
    /// rooted one is used as it is.
    /// </summary>
    public static void Configure(string appName, string dataFolder, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appName);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataFolder);
        ArgumentException.ThrowIfNullOrWhiteSpace(displayName);

        AppName = appName;
        DisplayName = displayName;
        DataRoot = LocalDataFolder(dataFolder);
        Directory.CreateDirectory(DataRoot);
    }

    // Create: on Linux the folder (~/.local/share) may not exist yet, and an unverified lookup would
    // then give "" and put the data under the current directory.
    private static string LocalDataFolder(string folder) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), folder);
}

/// <summary>
/// Marks a member that may be called on the UI thread as it is: the UI async proxy passes it
/// straight through instead of moving the call to the thread pool. On a property it covers both
/// accessors.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false)]
public sealed class UiSafeAttribute : Attribute
{
}
