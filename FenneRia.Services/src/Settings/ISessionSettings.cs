/*
 * Holds the Cleanup Duplicates view's state for the session: visualization visibility and mode,
 * search text, sort order, and the minimum copy count and size filters.
 */
namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Session-scoped, in-memory consumer state.
/// </summary>
public interface ISessionSettings
{
    VisibilityState CleanupDuplicatesVisualizationsState { get; set; }
    string CleanupDuplicatesVizMode { get; set; }

    string CleanupDuplicatesSearch { get; set; }
    CleanupDupSort CleanupDuplicatesSort { get; set; }
    int CleanupDuplicatesMinCopies { get; set; }
    long CleanupDuplicatesMinSizeBytes { get; set; } // raw bytes
}
