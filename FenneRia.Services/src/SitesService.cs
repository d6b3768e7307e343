using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services;

/// <summary>
/// Shared service that holds the list of cached SharePoint sites.
/// Populated by <see cref="SiteScanService"/> during site scan operations.
/// Singleton — injected wherever sites are needed.
/// </summary>
public sealed class SitesService : ISitesService
{
    private readonly ISiteRepository _siteRepo;
    private readonly IAnalysisRepository _analysisRepo;
    private readonly IRecycleBinSnapshotRepository _recycleBinRepo;
    private readonly IGraphBrowsingService? _browsing;
    /// <summary>
    /// These fields are replaced whole rather than changed in place, so readers holding an old
    /// reference keep a consistent list.
    /// </summary>
    private List<SiteWithAccess> _allSites = [];
    private List<SiteWithAccess> _pinnedSites = [];

    /// <summary>
    /// Phase-3 O(1) lookup index over <see cref="_allSites"/>, keyed by SiteId. Replaced atomically with the list on every <see cref="RefreshSites"/>.
    /// </summary>
    private Dictionary<string, SiteWithAccess> _allSitesById = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Phase-3 empty set cache: siteIds for which a synchronous Graph refresh returned zero
    /// libraries. Callers consult it through <see cref="IsLibrarySetKnownEmpty"/> for
    /// <see cref="EmptyLibraryTtl"/> before re-querying Graph.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _emptyLibrarySitesUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// TTL applied to the empty-set cache.
    /// </summary>
    private static readonly TimeSpan EmptyLibraryTtl = TimeSpan.FromMinutes(5);

    public SitesService(
        ISiteRepository siteRepo,
        IAnalysisRepository analysisRepo,
        IRecycleBinSnapshotRepository recycleBinRepo,
        IGraphBrowsingService? browsing = null)
    {
        _siteRepo = siteRepo;
        _analysisRepo = analysisRepo;
        _recycleBinRepo = recycleBinRepo;
        _browsing = browsing;
    }

    /// <summary>All known sites with cached hub geometry.</summary>
    public IReadOnlyList<SiteWithAccess> AllSites => _allSites;

    /// <summary>Sites the user has pinned for quick access.</summary>
    public IReadOnlyList<SiteWithAccess> PinnedSites => _pinnedSites;

    /// <summary>Raised when the site list changes (after scan or initial load).</summary>
    public event Action? OnChange;

    /// <summary>
    /// Refreshes the site list from the tenant SQLite cache.
    /// Called by SiteScanService after scanning and during startup init.
    /// </summary>
    public void RefreshSites(IReadOnlyList<string> currentUserSiteIds)
    {
        // Only the supplied ids drive access info; an empty list still replaces the cache with
        // whatever the repo returns for it.
        _allSites = _siteRepo.GetSitesWithAccessInfo([.. currentUserSiteIds]);

        // Phase 3 perf: rebuild the by-id dictionary on every refresh so GetLibraries can answer
        // O(1) cache hits without scanning _allSites. Replaced atomically — readers either see the
        // old dictionary or the new one, never a partially-populated state.
        var freshById = new Dictionary<string, SiteWithAccess>(_allSites.Count, StringComparer.OrdinalIgnoreCase);
        foreach (var site in _allSites)
        {
            var siteId = site.SiteId;
            // Copy into a local so each lambda captures its own site id and not the loop variable.
            site.AttachLibraryLoader(() => _siteRepo.GetLibraries(siteId));
            freshById[siteId] = site;
        }
        // Published only after it is fully built, so GetLibraries never sees a half-filled map.
        _allSitesById = freshById;

        // A new site graph may now contain libraries that were previously classified `EmptyKnown`;
        // drop the empty-set cache wholesale rather than try to invalidate per-site.
        _emptyLibrarySitesUtc.Clear();

        // Resolve pinned sites
        // Pins whose site is missing from _allSites are dropped from PinnedSites even if the repo
        // still lists them.
        _pinnedSites = PinnedInOrder();

        OnChange?.Invoke();
    }

    /// <summary>Clears all cached site data. Called on logout.</summary>
    public void ClearSession()
    {
        _allSites = new List<SiteWithAccess>();
        _pinnedSites = new List<SiteWithAccess>();
        _allSitesById = new Dictionary<string, SiteWithAccess>(StringComparer.OrdinalIgnoreCase);
        _emptyLibrarySitesUtc.Clear();
        OnChange?.Invoke();
    }

    /// <summary>
    /// Loads site data from SQLite immediately after login, without requiring a scan.
    /// Called after login so the UI has data without waiting for the post-login scan.
    /// </summary>
    public void PrimeFromCache()
    {
        var allIds = _siteRepo.GetAllSiteIds();

        // With no cached sites the in-memory lists stay as they are and OnChange is not raised.
        if (allIds.Count > 0)
            RefreshSites(allIds);
    }

    /// <summary>
    /// Persists the user's current Graph site list to the DB and refreshes the in-memory cache.
    /// </summary>
    /// <param name="sites">(siteId, siteName, siteUrl) tuples for each site the user can access.</param>
    /// <param name="userEmail">User email passed to the site upsert.</param>
    public void SyncUserSites(IReadOnlyList<(string siteId, string siteName, string siteUrl)> sites, string? userEmail)
    {
        _siteRepo.UpsertSites(sites, userEmail);
        RefreshSites(sites.Select(s => s.siteId).ToList());
    }

    /// <summary>
    /// Returns libraries for the site (empty if unknown site or none ingested).
    /// Phase 3 perf: one dictionary lookup against the SiteWithAccess graph object — no extra
    /// hop through <see cref="ISiteRepository.GetLibraries"/> for known sites.
    /// </summary>
    public IReadOnlyList<LibraryRef> GetLibraries(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return [];

        // Known sites answer through the site object's lazy loader; a site that has been
        // invalidated reloads from the repo on this read.
        if (_allSitesById.TryGetValue(siteId, out var site))
            return site.Libraries;

        // Unknown site (not in our last refresh). Forward to the repo — caller may have
        // ingested libraries from a different code path.
        return _siteRepo.GetLibraries(siteId);
    }

    /// <summary>
    /// Phase-3 miss path: synchronously walks Graph for the site's library roster and ingests
    /// every result via <see cref="EnsureLibrary"/>.
    /// </summary>
    /// <remarks>
    /// Returns the post-ingest library list re-read from the repo. An empty result records the
    /// site into the empty-set cache for <see cref="EmptyLibraryTtl"/> so subsequent renders
    /// don't hammer Graph.
    /// </remarks>
    public async Task<IReadOnlyList<LibraryRef>> RefreshLibrariesAsync(string siteId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(siteId)) return [];
        if (_browsing is null) throw new InvalidOperationException(
            "Graph browsing service is required to refresh site libraries.");

        // ConfigureAwait(true) keeps the continuation on the caller's context, which matters when
        // invoked from a UI thread.
        var fetched = await _browsing.GetLibrariesAsync(siteId, ct).ConfigureAwait(true);

        foreach (var lib in fetched)
        {
            ct.ThrowIfCancellationRequested();

            // Resolve the driveId for each library. Failures here aren't fatal — we just skip rows we can't
            // resolve to a driveId (which is the storage key everywhere downstream).
            string? driveId = null;
            try
            {
                driveId = await _browsing.GetDriveIdForListAsync(siteId, lib.ListId, ct).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { throw; }
            catch { /* swallow — caller will see this as still-unknown library */ }

            if (!string.IsNullOrEmpty(driveId))
                EnsureLibrary(driveId!, siteId, lib.ListId, lib.Name);
        }

        // If both our fetch and the ingested SQLite set are empty, record into the empty-set cache,
        // then re-read from the repo so the caller sees post-ingest state.
        var reload = _siteRepo.GetLibraries(siteId);
        // The empty marker is set only when both Graph and the repo report nothing; otherwise any
        // stale marker is cleared and the site's loader reset.
        if (reload.Count == 0 && fetched.Count == 0)
            MarkLibrariesEmpty(siteId);
        else
            InvalidateLibraries(siteId);

        // Read again after the invalidation so the result includes rows just ingested.
        return _siteRepo.GetLibraries(siteId);
    }

    /// <summary>
    /// Phase-3: ensures a library row exists in the per-tenant SQLite DB and propagates it to
    /// the live SiteWithAccess graph object so the next <see cref="GetLibraries"/> sees it
    /// without an intervening <see cref="RefreshSites"/>.
    /// </summary>
    /// <returns>The catalog row, or <c>null</c> if the driveId or siteId is empty/null (caller has nothing to ingest yet).</returns>
    public LibraryRef? EnsureLibrary(string driveId, string siteId, string listId, string libraryName)
    {
        if (string.IsNullOrEmpty(driveId) || string.IsNullOrEmpty(siteId)) return null;

        // The repo's upsert path requires a preceding site row. If we don't have the SiteInfo for
        // this site yet (e.g. library discovered via Graph before the user pinned/synced sites),
        // synthesize a stub. The next full site scan will overwrite it with the real site name.
        if (!_siteRepo.GetSiteMeta(siteId).HasValue)
        {
            _siteRepo.UpsertSites(
                new[] { (siteId, "", "") },
                currentUserEmail: null);
        }

        // Missing names fall back to the list id, then to an empty string, so the upsert never
        // gets null.
        _siteRepo.UpsertLibrary(driveId, siteId, listId ?? "", libraryName ?? listId ?? "");
        InvalidateLibraries(siteId);
        return _siteRepo.GetLibrary(driveId);
    }

    /// <summary>True when a previous synchronous Graph miss confirmed the site has no libraries (within <see cref="EmptyLibraryTtl"/>).</summary>
    public bool IsLibrarySetKnownEmpty(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return false;
        if (!_emptyLibrarySitesUtc.TryGetValue(siteId, out var ts)) return false;
        // Example: marked at 10:00 with a 5-minute TTL, the site counts as known-empty through
        // 10:05; a check at 10:06 removes the entry and returns false.
        if (DateTime.UtcNow - ts > EmptyLibraryTtl)
        {
            // Stale — drop and let the caller refetch.
            _emptyLibrarySitesUtc.TryRemove(siteId, out _);
            return false;
        }
        return true;
    }

    /// <summary>Records that a synchronous Graph miss returned zero libraries, until <see cref="EmptyLibraryTtl"/> elapses or <see cref="InvalidateLibraries"/> clears it.</summary>
    public void MarkLibrariesEmpty(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return;
        _emptyLibrarySitesUtc[siteId] = DateTime.UtcNow;
    }

    /// <summary>
    /// Drops the per-site empty marker and asks the live <see cref="SiteWithAccess"/> to refetch
    /// next time its <c>Libraries</c> is read. Called by <see cref="EnsureLibrary"/> and any
    /// other code path that knows library data has just changed.
    /// </summary>
    public void InvalidateLibraries(string siteId)
    {
        if (string.IsNullOrEmpty(siteId)) return;
        if (_allSitesById.TryGetValue(siteId, out var site))
            site.InvalidateLibraries();
        // Removed even when the site is not in the by-id map, so a later Graph result is not
        // masked.
        _emptyLibrarySitesUtc.TryRemove(siteId, out _);
    }

    /// <summary>
    /// Returns library summary rows for a site — drive id, list id, friendly name,
    /// scan stats — suitable for the Scan page's library picker and any other
    /// surface that needs user-facing library data without round-tripping to SharePoint.
    ///
    /// Rows come from the analysis site summary, merged with any further rows from
    /// the Libraries catalog (driveId, listId, and the friendly library name).
    /// </summary>
    /// <param name="siteId">SharePoint site identifier.</param>
    /// <returns>Library summary rows: analysis rows first, then catalog-only rows.</returns>
    public Task<IReadOnlyList<LibrarySummaryRowData>> LoadLibrariesAsync(string siteId)
    {
        // A missing summary yields an empty list rather than null, so the catalog merge still
        // runs.
        var libs = (_analysisRepo.GetSiteSummary(siteId)?.Libraries
            ?? new List<LibrarySummaryRowData>()).ToList();

        // Overlay rows from the Libraries table — the analysisRepo.GetSiteSummary path only returns
        // libraries that have at least one saved analysis run. Without this merge, a site
        // would render "No libraries discovered" even when it has a fully populated row in
        // Libraries.
        var existing = new HashSet<string>(libs.Select(l => l.DriveId), StringComparer.OrdinalIgnoreCase);
        foreach (var lib in _siteRepo.GetLibraries(siteId))
        {
            // Add returns false for drive ids already present (case-insensitively), so rows from
            // analysis win and duplicates are skipped.
            if (string.IsNullOrEmpty(lib.DriveId) || !existing.Add(lib.DriveId)) continue;
            libs.Add(new LibrarySummaryRowData
            {
                DriveId     = lib.DriveId,
                ListId      = lib.ListId,
                DisplayName = lib.LibraryName,
            });
        }

        return Task.FromResult<IReadOnlyList<LibrarySummaryRowData>>(libs);
    }

    /// <summary>Get the recycle bin item count for a site from the Bin Retrieval tool's cache. Returns null if not available.</summary>
    public int? RecycleBinCount(string siteId)
    {
        return _recycleBinRepo.GetCount(siteId);
    }

    /// <summary>Resolves driveId → display name (site + library) using already-synced Libraries rows.
    /// Unknown driveIds are omitted from the result dictionary.</summary>
    public Dictionary<string, string> GetDisplayNamesByDriveId(IEnumerable<string> driveIds)
    {
        return _siteRepo.GetDisplayNamesByDriveId(driveIds);
    }

    /// <summary>Resolves driveId → (siteId, siteName) using already-synced Libraries rows.
    /// Unknown driveIds are omitted from the result dictionary.</summary>
    public Dictionary<string, (string SiteId, string SiteName)> GetSitesByDriveIds(IEnumerable<string> driveIds)
    {
        return _siteRepo.GetSitesByDriveIds(driveIds);
    }

    /// <summary>Whether the given site is pinned.</summary>
    public bool IsPinned(string siteId) => _siteRepo.IsPinned(siteId);

    public bool Pin(string siteId) => _siteRepo.Pin(siteId);
    public bool Unpin(string siteId) => _siteRepo.Unpin(siteId);
    public void ReorderPin(string sourceSiteId, string? beforeSiteId) => _siteRepo.ReorderPin(sourceSiteId, beforeSiteId);

    /// <inheritdoc />
    public Task<bool> PinAsync(string siteId) => Task.FromResult(PinsChanged(Pin(siteId)));

    /// <inheritdoc />
    public Task<bool> UnpinAsync(string siteId) => Task.FromResult(PinsChanged(Unpin(siteId)));

    /// <inheritdoc />
    public Task ReorderPinAsync(string sourceSiteId, string? beforeSiteId)
    {
        ReorderPin(sourceSiteId, beforeSiteId);
        PinsChanged(true);
        return Task.CompletedTask;
    }

    /// <summary>Known sites that are pinned, in the stored pin order.</summary>
    private List<SiteWithAccess> PinnedInOrder()
    {
        var byId = _allSitesById;
        return _siteRepo.GetPinnedSiteIds().Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    /// <summary>Re-reads <see cref="PinnedSites"/> after a pin change and tells the listeners.</summary>
    private bool PinsChanged(bool changed)
    {
        _pinnedSites = PinnedInOrder();
        OnChange?.Invoke();
        return changed;
    }

    public int MaxSiteIdLength => 512;

    /// <inheritdoc />
    public IReadOnlyList<string> GetPinnedSiteIds() => _siteRepo.GetPinnedSiteIds();

    /// <inheritdoc />
    public bool IsKnownSite(string siteId)
    {
        // Builds a set from every site id on each call; matching ignores case.
        var known = new HashSet<string>(_siteRepo.GetAllSiteIds(), StringComparer.OrdinalIgnoreCase);
        return known.Contains(siteId);
    }

    /// <inheritdoc />
    public int ReorderPins(IReadOnlyList<string> orderedSiteIds)
    {
        var pinned = new HashSet<string>(_siteRepo.GetPinnedSiteIds(), StringComparer.OrdinalIgnoreCase);
        // Ids that are not pinned are dropped; the return value counts only the pins actually
        // reordered.
        var filtered = orderedSiteIds.Where(pinned.Contains).ToList();
        _siteRepo.Reorder(filtered);
        return filtered.Count;
    }

    public IEnumerable<SiteWithAccess> Filter(string? query)
    {
        // Pinned sites are shown separately, so they are left out of the filtered list.
        var pinnedIds = new HashSet<string>(_pinnedSites.Select(p => p.SiteId), StringComparer.OrdinalIgnoreCase);
        var remaining = _allSites.Where(s => !pinnedIds.Contains(s.SiteId));

        if (string.IsNullOrWhiteSpace(query))
            return remaining;

        return remaining.Where(s =>
            s.SiteName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
            s.SiteUrl.Contains(query, StringComparison.OrdinalIgnoreCase));
    }
}
