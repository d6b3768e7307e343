namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Per-session UI preferences, held by one scoped instance per session.
/// </summary>
public sealed class SessionSettings : ISessionSettings
{
    /// <summary>
    /// How the duplicate-file ("Cleanup Duplicates") visualizations are shown in this session.
    /// </summary>
    public VisibilityState CleanupDuplicatesVisualizationsState { get; set; }

    /// <summary>
    /// The cleanup filters below live only for the session's scoped instance and are never
    /// persisted.
    /// </summary>
    public CleanupDupSort CleanupDuplicatesSort { get; set; }
    public string CleanupDuplicatesVizMode { get; set; } = "chord";
    public string CleanupDuplicatesSearch { get; set; } = "";
    /// <summary>
    /// Zero is the default, so a fresh session starts with no minimum copy count.
    /// </summary>
    public int CleanupDuplicatesMinCopies { get; set; }
    /// <summary>
    /// Zero is the default, so a fresh session starts with no minimum size.
    /// </summary>
    public long CleanupDuplicatesMinSizeBytes { get; set; }
}
