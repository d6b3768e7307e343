namespace FenneRia.Common.Models;

/// <summary>
/// One entry of a site's SharePoint recycle bin (RecycleBinItems cache). ItemType is SharePoint's
/// recycle-bin item type; Children is filled only when the UI nests the flat list into folders.
/// </summary>
public class RecycleBinItem
{
    /// <summary>SharePoint's item types for a folder and a folder that holds lists.</summary>
    private const int FolderItemType = 5;
    private const int FolderWithListsItemType = 6;

    public string? Id { get; set; }
    public string? SiteId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>Server-relative path of the folder the item was deleted from.</summary>
    public string? DirName { get; set; }
    public int ItemType { get; set; }
    public DateTime? DeletedDateTime { get; set; }
    public string? DeletedBy { get; set; }
    public string? DeletedByName { get; set; }
    public long? Size { get; set; }
    public string? SiteUrl { get; set; }
    public string? WebUrl { get; set; }
    public string? ParentId { get; set; }
    public List<RecycleBinItem>? Children { get; set; }

    public bool IsFolder => ItemType is FolderItemType or FolderWithListsItemType;

    /// <summary>Where the item lived before it was deleted, which is its DirName.</summary>
    public string? OriginalLocation => DirName;

    public int ChildCount => Children?.Count ?? 0;
}

/// <summary>
/// A site's recycle-bin snapshot as cached locally: the flat item list, the bin's total count
/// (which may exceed the list) and when the snapshot was taken.
/// </summary>
public sealed record CachedRecycleBin(List<RecycleBinItem> Items, int TotalCount, DateTime RefreshedAtUtc);

/// <summary>
/// One recycle-bin item to restore: its folder flag and path depth order the restore so that a
/// folder comes back before what was deleted from inside it.
/// </summary>
public sealed record RecycleRestoreTarget(string Id, bool IsFolder, int Depth);

/// <summary>
/// A user-named group of sites and libraries (SiteGroups table). The timestamps are the stored
/// round-trip strings.
/// </summary>
public class SiteGroup
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int SortOrder { get; set; }
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    /// <summary>The same value as UpdatedAt under the name some views use.</summary>
    public string ModifiedAt { get => UpdatedAt; set => UpdatedAt = value; }
    public List<SiteGroupMember> Members { get; set; } = new();
    public int MemberCount { get; set; }
}

/// <summary>
/// A site or a library in a group: Kind is "site" or "library", and DriveId is set only for a
/// library. LibraryName is a display name that callers may fill in; it is not stored.
/// </summary>
public class SiteGroupMember
{
    public long Id { get; set; }
    public long GroupId { get; set; }
    public string Kind { get; set; } = "";
    public string SiteId { get; set; } = "";
    public string? DriveId { get; set; }
    public int SortOrder { get; set; }
    public string? LibraryName { get; set; }
}
