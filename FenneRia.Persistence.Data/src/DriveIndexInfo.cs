namespace FenneRia.Persistence.Data;

/// <summary>
/// Metadata about a cached file index scope.
/// </summary>
public class DriveIndexInfo
{
    public string DriveId { get; set; } = "";
    /// <summary>
    /// Defaults to "root", so an index scope with no folder set covers the whole drive.
    /// </summary>
    public string ScopeFolderId { get; set; } = "root";
    public string ScopePath { get; set; } = "";
    public string IndexedAt { get; set; } = "";
    public string ScanMode { get; set; } = "";
    public int ItemCount { get; set; }
    /// <summary>
    /// Stored as an int flag rather than a bool; nonzero marks a finished index.
    /// </summary>
    public int IsComplete { get; set; }
}
