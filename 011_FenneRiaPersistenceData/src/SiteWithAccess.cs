namespace FenneRia.Persistence.Data;

public class SiteWithAccess
{
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    /// <summary>
    /// Defaults to false, unlike SiteSummaryRowData.HasAccess, which defaults to true.
    /// </summary>
    public bool HasAccess { get; set; }
}
