namespace FenneRia.Persistence.Data;

/// <summary>One row in the <c>IndexedScopeHistory</c> audit table —
/// captured at the moment a full scope index succeeds, so the operator
/// can compare a known-good run against the current one.</summary>
/// <remarks>
/// Materialized through Dapper.Query as a stand-in for the
/// anonymous shape the SQL returns. ScopePath and
/// DeltaTokenSnapshot may be null; the other string
/// columns default to empty.
/// </remarks>
public class IndexedScopeHistoryRow
{
    /// <summary>
    /// Non-nullable string columns start as empty rather than null; a column the query does not
    /// return leaves that empty default in place.
    /// </summary>
    public string DriveId { get; set; } = "";
    public string ScopeFolderId { get; set; } = "";
    public string? ScopePath { get; set; }
    public long ItemCount { get; set; }
    public string IndexedAt { get; set; } = "";
    public string? DeltaTokenSnapshot { get; set; }
    public string CreatedAt { get; set; } = "";
}
