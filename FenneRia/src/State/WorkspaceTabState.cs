/*
 * Describes one workspace tab: its location identity, site and library details, navigation and
 * presentation state, a content mode with optional split or compare state, and its load status. It
 * also derives a route from its surface kind.
 */
namespace FenneRia.State;

public sealed class WorkspaceTabState
{
    public Guid TabId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// The default identity has an empty tenant and site and the Files surface, and it is set
    /// independently of Kind.
    /// </summary>
    public WorkspaceLocationKey Identity { get; set; } = new("", WorkspaceSurfaceKind.Files, "", null, null, null);
    public WorkspaceSurfaceKind Kind { get; set; }
    public string Title { get; set; } = "Files";
    public string Icon { get; set; } = "folder";
    public string? DriveId { get; set; }
    public string? ListId { get; set; }
    public string? LibraryName { get; set; }
    public string? RootItemId { get; set; }
    public string SiteId { get; set; } = "";
    public string SiteName { get; set; } = "";
    public string SiteUrl { get; set; } = "";
    public WorkspaceNavigationState Navigation { get; set; } = new();
    public WorkspacePresentationState Presentation { get; set; } = new();
    public WorkspaceTabContentMode ContentMode { get; set; }
    public WorkspaceSplitState? Split { get; set; }
    public WorkspaceCompareState? Compare { get; set; }
    public WorkspaceTabLoadState LoadState { get; set; }
    public string? RecoverableErrorCode { get; set; }
    public DateTimeOffset LastActivatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// RecycleBin maps to "/recycle-bin" and Storage maps to "/analysis"; every other kind, Files
    /// included, maps to "/explore".
    /// </summary>
    public string Route => Kind switch
    {
        WorkspaceSurfaceKind.RecycleBin => "/recycle-bin",
        WorkspaceSurfaceKind.Storage => "/analysis",
        _ => "/explore"
    };
}
