namespace FenneRia.Persistence.Data;

/// <summary>
/// Lightweight file row with field values for metadata evaluation.
/// </summary>
public class FileMetadataRow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public string LastModified { get; set; }
    public string ParentPath { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public string LastModifiedBy { get; set; } = "";
    /// <summary>
    /// Field values keyed by field name; starts empty so lookups need no null check.
    /// </summary>
    public Dictionary<string, string> Fields { get; set; } = [];
    /// <summary>
    /// Count of missing metadata values for this file, taken as stored on the row.
    /// </summary>
    public int GapCount { get; set; }
}
