namespace FenneRia.Models;

/// <summary>
/// A request to scan one library, or one folder of it. A null FolderId means the whole drive; the
/// site and library names only label the job and the cached library row.
/// </summary>
public class ScanRequest
{
    public string DriveId { get; set; } = "";
    public string? FolderId { get; set; }
    public ScanDepth ScanDepth { get; set; }
    public bool ScanDuplicates { get; set; }
    public bool ScanEmptyFolders { get; set; }
    public string? SiteId { get; set; }
    public string? SiteName { get; set; }
    public string? ListId { get; set; }
    public string? LibraryName { get; set; }
}

/// <summary>A request to refresh a library's columns and field values into the cache.</summary>
public class MetadataScanRequest
{
    public string? DriveId { get; set; }
    public string? SiteId { get; set; }
    public string? ListId { get; set; }
    public string? LibraryName { get; set; }
}

/// <summary>A request for a site report over one library, or one folder of it.</summary>
public class SiteReportRequest
{
    public string DriveId { get; set; } = "";
    public string? FolderId { get; set; }
    public string? SiteId { get; set; }
    public string? SiteName { get; set; }
    public string? ListId { get; set; }
    public string? LibraryName { get; set; }
}

/// <summary>The queued site-report job.</summary>
public sealed record SiteReportStartResult(string JobId, JobStatus Status);

/// <summary>A request to scan every library of one site.</summary>
public class ScanSiteRequest
{
    public string SiteId { get; set; } = "";
    public string? SiteName { get; set; }
    public ScanDepth ScanDepth { get; set; }
}

/// <summary>A request to scan every library of every site the user can reach.</summary>
public class ScanTenantRequest
{
    public ScanDepth ScanDepth { get; set; }
}

/// <summary>What happened to one library of a site scan; JobId is set only when a job was queued.</summary>
public class ScanSiteJobResult
{
    public string ListId { get; set; } = "";
    public string LibraryName { get; set; } = "";
    public string? JobId { get; set; }
    public string Status { get; set; } = "";
    public string? Error { get; set; }
}

public class ScanSiteResult
{
    public int LibraryCount { get; set; }
    public List<ScanSiteJobResult> Jobs { get; set; } = new();
}

/// <summary>One site of a tenant scan; Error is set when its libraries could not be listed.</summary>
public class TenantSiteScanResult
{
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string? Status { get; set; }
    public string? Error { get; set; }
    public int LibraryCount { get; set; }
    public List<ScanSiteJobResult> Jobs { get; set; } = new();
}

public class ScanTenantResult
{
    public int SiteCount { get; set; }
    public List<TenantSiteScanResult> Sites { get; set; } = new();
}

/// <summary>
/// The older name of the full index crawl in the Jobs.JobType column; it is the same stored value
/// as <see cref="JobType.Scan"/>.
/// </summary>
public enum IndexJobType
{
    FullScan = (int)JobType.Scan
}
