using System.Collections.Generic;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Site, pinned-site and library cache for the tenant DB.
    /// </summary>
    public interface ISiteRepository
    {
        /// <summary>
        /// currentUserEmail is optional, so an upsert can run without a signed-in user.
        /// </summary>
        void UpsertSites(IReadOnlyList<(
            string SiteId, string Name, string Url)> sites, string currentUserEmail = null);
        int GetTotalSiteCount();
        List<string> GetAllSiteIds();
        string GetSiteUrl(string siteId);
        string GetSiteIdByUrl(string siteUrl);
        (string siteName, string siteUrl)? GetSiteMeta(string siteId);
        /// <summary>
        /// Compares cached sites with the site ids the current user can reach.
        /// </summary>
        List<SiteWithAccess> GetSitesWithAccessInfo(
            List<string> currentUserSiteIds);

        // Pinned-site persistence — pure CRUD.
        // Pinned-site data lives in the tenant DB. These methods
        // are surface for the host app's SiteEnumerationService.
        List<string> GetPinnedSiteIds();
        bool IsPinned(string siteId);
        /// <summary>
        /// The bool result tells the caller whether the pin state actually changed.
        /// </summary>
        bool Pin(string siteId);
        bool Unpin(string siteId);
        /// <summary>
        /// Rewrites the whole pinned order at once from the list given.
        /// </summary>
        void Reorder(IList<string> orderedSiteIds);
        /// <summary>
        /// Moves one pinned site to just before another pinned site.
        /// </summary>
        void ReorderPin(string sourceSiteId, string beforeSiteId);

        // Library cache persistence — pure CRUD.
        // Library data lives in the tenant DB.
        // These methods are surface for the host app's SiteEnumerationService.
        void UpsertLibrary(string driveId, string siteId,
            string listId, string libraryName);
        IReadOnlyList<LibraryRef> GetLibraries();
        IReadOnlyList<LibraryRef> GetLibraries(string siteId);
        Dictionary<string, List<LibraryRef>> GetLibrariesBulk(
            IReadOnlyList<string> siteIds);
        LibraryRef GetLibrary(string driveId);
        (string SiteId, string ListId, string SiteName, string LibraryName)
            GetSiteContext(string driveId);

        /// <summary>
        /// Lets the caller look up display names for many drive ids in one round trip.
        /// </summary>
        Dictionary<string, string> GetDisplayNamesByDriveId(IEnumerable<string> driveIds);
        Dictionary<string, (string SiteId, string SiteName)>
            GetSitesByDriveIds(IEnumerable<string> driveIds);
    }
}
