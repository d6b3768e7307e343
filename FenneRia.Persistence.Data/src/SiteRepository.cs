/*
 * Keeps a local SQLite cache of sites and their document libraries, using Dapper queries.
 * Discovered sites are upserted in one transaction, and pin state lives on the same Sites rows.
 * Library rows point to sites by SiteId, so joins against Sites resolve site names. Writes go
 * through the factory's ExecuteWrite callback, while reads open their own short-lived connection.
 * Pinning an unknown site creates a placeholder row with empty name and URL, which a later upsert
 * fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Protect;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

public class SiteRepository : ISiteRepository
{
    private readonly DbConnectionFactory _db;
    private readonly Microsoft.Extensions.Logging.ILogger<SiteRepository> _logger;

    /// <summary>
    /// Upper bound on a site id accepted by Pin, which rejects longer ids without touching the
    /// database; no other method checks it.
    /// </summary>
    public const int MaxSiteIdLength = 512;

    public SiteRepository(DbConnectionFactory db, Microsoft.Extensions.Logging.ILogger<SiteRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

// ───── Discovery ─────

public void UpsertSites(IReadOnlyList<(string SiteId, string Name, string Url)> sites, string? currentUserEmail = null)
{
    // Empty input returns before any write is opened, so nothing is logged either.
    if (sites.Count == 0) return;

    _db.ExecuteWrite(conn =>
    {
        // One transaction covers the whole batch, so if a row fails, the transaction is disposed
        // without commit and none of the batch is applied.
        using var tx = conn.BeginTransaction();
        foreach (var (siteId, siteName, siteUrl) in sites)
        {
            // A new SiteId is inserted with its discovery time. For an existing one, only the
            // name, URL, update time and last-access fields change, so DiscoveredAt and the pin
            // columns survive. A null user is stored as an empty string.
            conn.Execute("""
                    INSERT INTO Sites (SiteId, SiteName, SiteUrl, DiscoveredAt, UpdatedAt, LastAccessedByUser, LastAccessedAt)
                    VALUES (@SiteId, @SiteName, @SiteUrl, datetime('now'), datetime('now'), @User, datetime('now'))
                    ON CONFLICT(SiteId) DO UPDATE SET
                        SiteName = @SiteName,
                        SiteUrl = @SiteUrl,
                        UpdatedAt = datetime('now'),
                        LastAccessedByUser = @User,
                        LastAccessedAt = datetime('now')
                    """, new { SiteId = siteId, SiteName = siteName, SiteUrl = siteUrl, User = currentUserEmail ?? "" }, tx);
        }
        tx.Commit();
    });
    _logger.LogDebug("Upserted {Count} sites to local cache", sites.Count);
}

public int GetTotalSiteCount()
{
    using var conn = _db.Open();
    return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Sites");
}

public List<string> GetAllSiteIds()
{
    using var conn = _db.Open();
    return conn.Query<string>("SELECT SiteId FROM Sites").ToList();
}

public string? GetSiteUrl(string siteId)
{
    // A blank id returns null without a query, the same result as an unknown id.
    if (string.IsNullOrWhiteSpace(siteId)) return null;
    using var conn = _db.Open();
    return conn.QueryFirstOrDefault<string>(
        "SELECT SiteUrl FROM Sites WHERE SiteId = @SiteId", new { SiteId = siteId });
}

public string? GetSiteIdByUrl(string siteUrl)
{
    if (string.IsNullOrWhiteSpace(siteUrl)) return null;
    using var conn = _db.Open();
    // If several rows share the URL, the query has no ORDER BY, so which SiteId comes back is not
    // fixed.
    return conn.QueryFirstOrDefault<string>(
        "SELECT SiteId FROM Sites WHERE SiteUrl = @SiteUrl", new { SiteUrl = siteUrl });
}

    public (string siteName, string siteUrl)? GetSiteMeta(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return null;
        using var conn = _db.Open();
        // Mapping to the SiteMetaRow class lets a missing row come back as null, so the tuple
        // result is null only in that case.
        var row = conn.QueryFirstOrDefault<SiteMetaRow>(
            "SELECT SiteName, SiteUrl FROM Sites WHERE SiteId = @SiteId", new { SiteId = siteId });
        return row == null ? null : (row.SiteName, row.SiteUrl);
    }

// ───── Sites with access info ─────

public List<SiteWithAccess> GetSitesWithAccessInfo(List<string> currentUserSiteIds)
{
    using var conn = _db.Open();

    var allSites = conn.Query<(string SiteId, string SiteName, string SiteUrl)>(
        "SELECT SiteId, SiteName, SiteUrl FROM Sites").ToList();

    // Matching ignores case: a site stored as "ABC" counts as accessible when the caller lists
    // "abc".
    var accessibleSet = new HashSet<string>(currentUserSiteIds, StringComparer.OrdinalIgnoreCase);

    // Every cached site is returned whether accessible or not; ids in currentUserSiteIds that have
    // no Sites row are ignored.
    return allSites.Select(s => new SiteWithAccess
    {
        SiteId = s.SiteId,
        SiteName = s.SiteName,
        SiteUrl = s.SiteUrl,
        HasAccess = accessibleSet.Contains(s.SiteId)
    }).ToList();
}
// ───── Pinned sites ─────

private static readonly DateTime PinnedSortEpoch = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

public List<string> GetPinnedSiteIds()
{
    using var conn = _db.Open();
    // PinnedAt breaks ties between equal sort orders, such as two pins made within the same
    // second.
    return conn.Query<string>(
        "SELECT SiteId FROM Sites WHERE IsPinned = 1 ORDER BY PinnedSortOrder, PinnedAt")
        .AsList();
}

public bool IsPinned(string siteId)
{
    if (string.IsNullOrWhiteSpace(siteId)) return false;
    using var conn = _db.Open();
    return conn.ExecuteScalar<int>(
        "SELECT EXISTS(SELECT 1 FROM Sites WHERE SiteId = @SiteId AND IsPinned = 1)",
        new { SiteId = siteId }) == 1;
}

public bool Pin(string siteId)
{
    // Blank or over-long ids return false.
    if (string.IsNullOrWhiteSpace(siteId) || siteId.Length > MaxSiteIdLength)
        return false;

    var pinnedAt = DateTime.UtcNow.ToString("o");
    // A new pin's sort order is the whole seconds since a fixed UTC epoch, so later pins sort
    // after earlier ones; a pin made 90 seconds after another gets a value 90 higher. Reorder
    // replaces these with 0, 1, 2 and so on, so a fresh pin still lands after reordered ones.
    var sortOrder = (int)(DateTime.UtcNow - PinnedSortEpoch).TotalSeconds;
    var pinned = false;
    _db.ExecuteWrite(conn =>
    {
        // Because of the IsPinned = 0 condition, pinning an already pinned site affects no rows
        // here.
        var rows = conn.Execute("""
            UPDATE Sites
            SET IsPinned = 1, PinnedAt = @PinnedAt, PinnedSortOrder = @SortOrder
            WHERE SiteId = @SiteId AND IsPinned = 0
            """,
            new { SiteId = siteId, PinnedAt = pinnedAt, SortOrder = sortOrder });
        if (rows > 0) { pinned = true; return; }

        // Reached when the site is unknown or already pinned. For an unknown id this inserts a
        // pinned placeholder with empty name and URL. For an existing id the conflict is ignored,
        // so re-pinning returns false.
        rows = conn.Execute("""
            INSERT OR IGNORE INTO Sites (SiteId, SiteName, SiteUrl, DiscoveredAt, UpdatedAt,
                IsPinned, PinnedAt, PinnedSortOrder)
            VALUES (@SiteId, '', '', @PinnedAt, @PinnedAt, 1, @PinnedAt, @SortOrder)
            """,
            new { SiteId = siteId, PinnedAt = pinnedAt, SortOrder = sortOrder });
        pinned = rows > 0;
    });
    return pinned;
}

public bool Unpin(string siteId)
{
    if (string.IsNullOrWhiteSpace(siteId)) return false;

    var unpinned = false;
    _db.ExecuteWrite(conn =>
    {
        // Only the flag and pin columns change; a placeholder row created by Pin stays. Returns
        // false when the site was not pinned or does not exist.
        var rows = conn.Execute("UPDATE Sites SET IsPinned = 0, PinnedAt = NULL, PinnedSortOrder = NULL WHERE SiteId = @SiteId AND IsPinned = 1",
            new { SiteId = siteId });
        unpinned = rows > 0;
    });
    return unpinned;
}

public void Reorder(IList<string> orderedSiteIds)
{
    if (orderedSiteIds == null || orderedSiteIds.Count == 0) return;

    _db.ExecuteWrite(conn =>
    {
        using var tx = conn.BeginTransaction();
        // Each id gets its list position as sort order. Ids that are not pinned or not present
        // match no row, but they still use up an index.
        for (var i = 0; i < orderedSiteIds.Count; i++)
        {
            conn.Execute("UPDATE Sites SET PinnedSortOrder = @SortOrder WHERE SiteId = @SiteId AND IsPinned = 1",
                new { SortOrder = i, SiteId = orderedSiteIds[i] }, tx);
        }
        tx.Commit();
    });
}

/// <summary>
/// Moves sourceSiteId to just before beforeSiteId and rewrites all positions through Reorder. With
/// pinned [A, B, C], source C and before A, the list becomes [C, A, B] with orders 0, 1, 2. An
/// unknown beforeSiteId appends the source. The read and the write are separate calls.
/// </summary>
public void ReorderPin(string sourceSiteId, string beforeSiteId)
{
    var pinned = GetPinnedSiteIds();
    pinned.Remove(sourceSiteId);
    var targetIndex = pinned.IndexOf(beforeSiteId);
    if (targetIndex < 0) targetIndex = pinned.Count;
    pinned.Insert(targetIndex, sourceSiteId);
    Reorder(pinned);
}

    // ───── Libraries ─────

    public void UpsertLibrary(string driveId, string? siteId, string? listId, string? libraryName)
    {
        // This ISO 8601 round-trip string differs in format from the datetime('now') text that
        // UpsertSites writes for Sites.
        var now = DateTime.UtcNow.ToString("o");
        // Upsert keyed on DriveId, where DiscoveredAt is set only on first insert. A null site id,
        // list id or name is stored as an empty string, so a library without a site id matches no
        // site in the joins below.
        _db.ExecuteWrite(c => c.Execute("""
            INSERT INTO Libraries (DriveId, SiteId, ListId, LibraryName, DiscoveredAt, UpdatedAt)
            VALUES (@DriveId, @SiteId, @ListId, @LibraryName, @Now, @Now)
            ON CONFLICT(DriveId) DO UPDATE SET
                SiteId      = excluded.SiteId,
                ListId      = excluded.ListId,
                LibraryName = excluded.LibraryName,
                UpdatedAt   = excluded.UpdatedAt
            """, new { DriveId = driveId, SiteId = siteId ?? "", ListId = listId ?? "", LibraryName = libraryName ?? "", Now = now }));
    }

    public IReadOnlyList<LibraryRef> GetLibraries()
    {
        using var conn = _db.Open();
        return conn.Query<LibraryRef>(
            "SELECT DriveId, SiteId, ListId, LibraryName FROM Libraries ORDER BY LibraryName").AsList();
    }

    public IReadOnlyList<LibraryRef> GetLibraries(string siteId)
    {
        // A null or empty site id returns an empty list without a query.
        if (string.IsNullOrEmpty(siteId))
            return Array.Empty<LibraryRef>();
        using var conn = _db.Open();
        return conn.Query<LibraryRef>(
            "SELECT DriveId, SiteId, ListId, LibraryName FROM Libraries WHERE SiteId = @SiteId ORDER BY LibraryName",
            new { SiteId = siteId }).AsList();
    }

    public Dictionary<string, List<LibraryRef>> GetLibrariesBulk(IReadOnlyList<string> siteIds)
    {
        var result = new Dictionary<string, List<LibraryRef>>(StringComparer.OrdinalIgnoreCase);
        if (siteIds.Count == 0)
            return result;
        using var conn = _db.Open();
        // Dapper expands the list parameter into an IN list with one parameter per id.
        var rows = conn.Query<LibraryRef>(
            "SELECT DriveId, SiteId, ListId, LibraryName FROM Libraries WHERE SiteId IN @SiteIds ORDER BY SiteId, LibraryName",
            new { SiteIds = siteIds }).AsList();
        foreach (var row in rows)
        {
            // Rows are grouped by SiteId in a dictionary that ignores case, so SiteIds that differ
            // only by case share one list. Sites without libraries get no key.
            if (!result.TryGetValue(row.SiteId, out var list))
            {
                list = new List<LibraryRef>();
                result[row.SiteId] = list;
            }
            list.Add(row);
        }
        return result;
    }

    public LibraryRef? GetLibrary(string driveId)
    {
        if (string.IsNullOrEmpty(driveId))
            return null;
        using var conn = _db.Open();
        return conn.QueryFirstOrDefault<LibraryRef>(
            "SELECT DriveId, SiteId, ListId, LibraryName FROM Libraries WHERE DriveId = @DriveId LIMIT 1",
            new { DriveId = driveId });
    }

    public (string SiteId, string ListId, string SiteName, string LibraryName) GetSiteContext(string driveId)
    {
        if (string.IsNullOrEmpty(driveId))
            return ("", "", "", "");
        using var conn = _db.Open();
        // Dapper fills value tuples by position, so the SELECT column order matches the tuple's
        // field order.
        var row = conn.QueryFirstOrDefault<(string SiteId, string ListId, string LibraryName, string SiteName)>(
            """
            SELECT lib.SiteId, lib.ListId, lib.LibraryName, COALESCE(s.SiteName, '') AS SiteName
              FROM Libraries lib
              LEFT JOIN Sites s ON s.SiteId = lib.SiteId
              WHERE lib.DriveId = @DriveId
              LIMIT 1
            """,
            new { DriveId = driveId });
        // When no library matches, the default tuple has null strings, and each becomes an empty
        // string here.
        return (row.SiteId ?? "", row.ListId ?? "", row.SiteName ?? "", row.LibraryName ?? "");
    }

    public Dictionary<string, string> GetDisplayNamesByDriveId(IEnumerable<string> driveIds)
    {
        // Blank ids are dropped, and duplicates are removed using the default case-sensitive
        // comparison.
        var ids = driveIds.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using var conn = _db.Open();
        var rows = conn.Query<(string DriveId, string Name)>(
            "SELECT DriveId, LibraryName FROM Libraries WHERE DriveId IN @Ids",
            new { Ids = ids });
        var result = rows.ToDictionary(r => r.DriveId, r => r.Name,
            StringComparer.OrdinalIgnoreCase);
        // Every requested id gets an entry, because ids without a library row map to themselves.
        // With ids [d1, d2] and only d1 stored as "Documents", the result is {d1: Documents, d2:
        // d2}.
        foreach (var id in ids)
        {
            if (!result.ContainsKey(id))
                result[id] = id; // id-only fallback
        }
        return result;
    }

    /// <summary>Drive ID → (SiteId, SiteName) pairs through a single joined query.</summary>
    public Dictionary<string, (string SiteId, string SiteName)> GetSitesByDriveIds(IEnumerable<string> driveIds)
    {
        var ids = driveIds.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        if (ids.Count == 0)
            return new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        using var conn = _db.Open();
        // SiteName resolved via LEFT JOIN. Falls back to the id when the site
        // isn't in Sites or has no name.
        var rows = conn.Query<(string DriveId, string SiteId, string SiteName)>(
            """
            SELECT l.DriveId, l.SiteId, COALESCE(NULLIF(s.SiteName,''), l.SiteId) AS SiteName
                FROM Libraries l
                LEFT JOIN Sites s ON s.SiteId = l.SiteId
               WHERE l.DriveId IN @Ids
            """,
            new { Ids = ids });
        // Unlike GetDisplayNamesByDriveId, this leaves out drive ids that have no library row.
        return rows.ToDictionary(
            r => r.DriveId,
            r => (r.SiteId, r.SiteName),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Row shape for GetSiteMeta; being a class, it comes back as null when no row matches.
    /// </summary>
    private sealed class SiteMetaRow
    {
        public string SiteName { get; set; } = string.Empty;
        public string SiteUrl { get; set; } = string.Empty;
    }
}
