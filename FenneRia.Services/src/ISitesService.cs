using FenneRia.Models;

namespace FenneRia.Services.Services;

/// <summary>
/// Sites, pinned sites, and library loading.
/// </summary>
public interface ISitesService
{
    /// <summary>All known sites.</summary>
    IReadOnlyList<SiteWithAccess> AllSites { get; }

    /// <summary>Pinned sites.</summary>
    IReadOnlyList<SiteWithAccess> PinnedSites { get; }

    /// <summary>Libraries for a site as summary rows.</summary>
    Task<IReadOnlyList<LibrarySummaryRowData>> LoadLibrariesAsync(string siteId);

    /// <summary>Cached libraries for a site.</summary>
    IReadOnlyList<LibraryRef> GetLibraries(string siteId);

    /// <summary>Refreshes the libraries of a site.</summary>
    Task<IReadOnlyList<LibraryRef>> RefreshLibrariesAsync(string siteId, CancellationToken ct = default);

    /// <summary>
    /// Ensures the given library is known and returns the matching LibraryRef.
    /// </summary>
    LibraryRef EnsureLibrary(string driveId, string siteId, string listId, string libraryName);

    /// <summary>True when the site's libraries are known to be empty.</summary>
    bool IsLibrarySetKnownEmpty(string siteId);

    /// <summary>Records that the site has no libraries.</summary>
    void MarkLibrariesEmpty(string siteId);

    /// <summary>Clears the recorded library state for a site.</summary>
    void InvalidateLibraries(string siteId);

    /// <summary>Number of items in the site's recycle bin, or null when unknown.</summary>
    int? RecycleBinCount(string siteId);

    /// <summary>Filters sites by the given query.</summary>
    IEnumerable<SiteWithAccess> Filter(string query);

    /// <summary>Refreshes the site list.</summary>
    void RefreshSites(IReadOnlyList<string> currentUserSiteIds);

    /// <summary>Clears the in-memory site snapshot.</summary>
    void ClearSession();

    /// <summary>Resolves display names for the given drive ids.</summary>
    Dictionary<string, string> GetDisplayNamesByDriveId(IEnumerable<string> driveIds);

    /// <summary>Resolves (SiteId, SiteName) for the site that owns each given drive.</summary>
    Dictionary<string, (string SiteId, string SiteName)> GetSitesByDriveIds(IEnumerable<string> driveIds);

    /// <summary>True when the given site is pinned.</summary>
    bool IsPinned(string siteId);

    /// <summary>Pins a site. Returns true when a new pin was created.</summary>
    Task<bool> PinAsync(string siteId);

    /// <summary>Unpins a site. Returns true when a pin was removed.</summary>
    Task<bool> UnpinAsync(string siteId);

    /// <summary>
    /// Moves <paramref name="sourceSiteId"/> to the position currently held by
    /// <paramref name="beforeSiteId"/>.
    /// </summary>
    Task ReorderPinAsync(string sourceSiteId, string beforeSiteId);

    /// <summary>Maximum accepted length of a site id.</summary>
    int MaxSiteIdLength { get; }

    /// <summary>Pinned site IDs in pin order.</summary>
    IReadOnlyList<string> GetPinnedSiteIds();

    /// <summary>True when the id matches a known site.</summary>
    bool IsKnownSite(string siteId);

    /// <summary>
    /// Applies a full pinned-site order. Returns the number of pinned sites.
    /// </summary>
    int ReorderPins(IReadOnlyList<string> orderedSiteIds);

    /// <summary>
    /// Populates the site list from the local cache.
    /// </summary>
    void PrimeFromCache();

    /// <summary>
    /// Stores the given sites for the user.
    /// </summary>
    void SyncUserSites(IReadOnlyList<(string siteId, string siteName, string siteUrl)> sites, string userEmail);

    /// <summary>
    /// Raised when the site or pin state changes. It takes no arguments, so handlers must re-read
    /// AllSites and PinnedSites themselves.
    /// </summary>
    event Action? OnChange;
}
