namespace FenneRia.Models;

/// <summary>
/// One file or folder of a drive, as listed by Graph or read back from the DriveItems cache. The
/// members are the cache's columns; callers fill and adjust them freely.
/// </summary>
public class DriveItemInfo
{
    public string Id { get; set; } = "";
    public string DriveId { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public DateTime? LastModified { get; set; }
    public string LastModifiedBy { get; set; } = "";
    public DateTime? CreatedDateTime { get; set; }
    public string CreatedBy { get; set; } = "";
    public bool IsFolder { get; set; }
    public int ChildCount { get; set; }
    public string MimeType { get; set; } = "";
    public string WebUrl { get; set; } = "";
    /// <summary>Drive-relative path of the parent folder; empty at the drive root.</summary>
    public string ParentPath { get; set; } = "";
    public string ParentId { get; set; } = "";
    /// <summary>Content hash from Graph; null for folders and for items listed without it.</summary>
    public string? QuickXorHash { get; set; }
    /// <summary>SharePoint unique id of the list item, when Graph returned it.</summary>
    public string? SpUniqueId { get; set; }
}

/// <summary>A document library of a site, keyed by its drive (columns of the Libraries table).</summary>
public class LibraryRef
{
    public string DriveId { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string ListId { get; set; } = "";
    public string LibraryName { get; set; } = "";
}

/// <summary>One page of a folder listing, from Graph or from the cache.</summary>
public class BrowseResult
{
    public List<DriveItemInfo> Items { get; set; } = new();
    /// <summary>True when Items holds every child of the folder, not just the first pages.</summary>
    public bool IsCompleteListing { get; set; }
    public bool FromCache { get; set; }
    /// <summary>Set when the cached listing is stale and a refresh from Graph should follow.</summary>
    public bool NeedsRefresh { get; set; }
}

/// <summary>One permission on a drive item, flattened from Graph.</summary>
public class PermissionInfo
{
    public string Id { get; set; } = "";
    public List<string> Roles { get; set; } = new();
    public string GrantedTo { get; set; } = "";
    public string GrantedToEmail { get; set; } = "";
    /// <summary>Id of the item the permission is inherited from; null when set on the item itself.</summary>
    public string? InheritedFrom { get; set; }
    public bool IsSharingLink { get; set; }
    public string? LinkType { get; set; }
    public string? LinkScope { get; set; }
    public DateTimeOffset? LinkExpirationDateTime { get; set; }
}

/// <summary>A document library as listed on a site.</summary>
public class LibraryInfo
{
    public string ListId { get; set; } = "";
    public string Name { get; set; } = "";
    public string WebUrl { get; set; } = "";
}

/// <summary>A site the signed-in user can reach.</summary>
public class SiteInfoDto
{
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
}

/// <summary>One entry of an item's activity feed.</summary>
public class ActivityInfo
{
    public string Action { get; set; } = "";
    public string Actor { get; set; } = "";
    public DateTimeOffset Timestamp { get; set; }
}

/// <summary>Outcome of deleting several items at once.</summary>
public class BulkDeleteResult
{
    public int Deleted { get; set; }
    public int Failed { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> DeletedItemIds { get; set; } = new();
}

/// <summary>Drive facts read from Graph's drive resource; the dates are kept as Graph's strings.</summary>
public class DriveMetadata
{
    public string? DriveName { get; set; }
    public string? CreatedDateTime { get; set; }
    public string? LastModifiedDateTime { get; set; }
    public long QuotaUsedBytes { get; set; }
    public long QuotaDeletedBytes { get; set; }
}

/// <summary>A column of a library's list (ListColumns table).</summary>
public class ListColumnInfo
{
    public string ColumnName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ColumnType { get; set; } = "";
    public bool IsRequired { get; set; }
    /// <summary>False for the built-in columns every library has.</summary>
    public bool IsCustom { get; set; }
    /// <summary>The choices of a choice column, as Graph's JSON; null for other column types.</summary>
    public string? ChoiceValues { get; set; }
}

/// <summary>SharePoint usage-report envelope; ConsentAbsent is set when the report permission is missing.</summary>
public sealed record SiteUsageReport(bool ConsentAbsent, IReadOnlyList<SiteUsageDetail> Rows);

/// <summary>One site row of the SharePoint site usage report.</summary>
public sealed record SiteUsageDetail(string SiteUrl, DateTime? LastActivityDate, long StorageUsedBytes);
