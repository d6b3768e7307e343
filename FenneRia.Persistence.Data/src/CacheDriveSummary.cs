namespace FenneRia.Persistence.Data;

/// <summary>
/// Lightweight summary of a indexed drive without loading file data.
/// </summary>
public class CacheDriveSummary
{
    /// <summary>
    /// Totals are rolled up across all entries in Scopes; OldestIndexedAt and NewestIndexedAt bound
    /// their IndexedAt values.
    /// </summary>
    public string DriveId { get; set; } = "";
    public int ScopeCount { get; set; }
    public int TotalItemCount { get; set; }
    public long TotalSize { get; set; }
    public string OldestIndexedAt { get; set; } = "";
    public string NewestIndexedAt { get; set; } = "";
    public List<DriveIndexInfo> Scopes { get; set; } = [];
}
