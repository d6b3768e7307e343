/*
 * Reads cached drive items from a SQLite database through Dapper and turns them into reports:
 * duplicate file groups, pairs of folders that share duplicates, empty folders, and file counts
 * and sizes by extension and by last modifier. Each public method opens its own connection from
 * the factory and builds its scope filter and parameters with the same helper pair. It then runs
 * its own queries and shapes the rows in memory. The folder-pair report is built on the duplicate
 * query, folding its groups into pairs. The extension and duplicate queries start a tracing
 * activity tagged as SQLite, while the two owner queries do not.
 */
using System.Globalization;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Persistence.Utility;
using System.Diagnostics;

namespace FenneRia.Persistence.Data;

public partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// Connection source; every query method opens one connection and disposes it when the method
    /// returns.
    /// </summary>
    private readonly DbConnectionFactory _db;
    private readonly ILogger<AnalysisRepository>? _logger;

    public AnalysisRepository(DbConnectionFactory db, ILogger<AnalysisRepository>? logger = null)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Duplicates are found in two phases: files that have a QuickXorHash are grouped by hash, and
    /// files without one are grouped by Name plus Size. Because phase 2 requires the hash to be
    /// NULL, a file can land in only one phase. Hash groups come first in the returned list,
    /// followed by name/size groups.
    /// </summary>
    public List<DuplicateGroup> QueryDuplicates(string driveId, string? scopePath = null)
    {
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity("cache.query_duplicates", ActivityKind.Internal);
        activity?.SetTag("db.system", "sqlite");
        using var conn = _db.Open();
        // The alias passed here must match the table alias in the SQL text, and the fragment is
        // spliced in twice per query, bound by the same parameter object.
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var dplParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        // Phase 1: group by QuickXorHash
        var sql1 = $"""
            WITH DupHashes AS (
                SELECT d.QuickXorHash
                FROM DriveItems d
                WHERE {scopeWhere} AND d.IsFolder = 0 AND d.QuickXorHash IS NOT NULL
                GROUP BY d.QuickXorHash HAVING COUNT(*) > 1
            )
            SELECT d.Name, d.Size, d.QuickXorHash, d.Id, d.ParentPath, d.LastModified, d.LastModifiedBy, d.DriveId
            FROM DriveItems d
            INNER JOIN DupHashes dh ON d.QuickXorHash = dh.QuickXorHash
            WHERE {scopeWhere} AND d.IsFolder = 0
            ORDER BY d.QuickXorHash, d.Name
            """;

        // Rows arrive ordered by hash and then name, so each group's files come out name-sorted.
        var rows = conn.Query<DuplicateRow>(sql1, dplParams).ToList();

        // Track which IDs are covered by hash groups
        var hashGroupedIds = new HashSet<string>();
        var groups = rows.GroupBy(r => r.QuickXorHash).Select(g =>
        {
            foreach (var f in g) hashGroupedIds.Add(f.Id);
            // Labels the group with its most frequent name; ties fall to the name seen first,
            // because GroupBy keeps first-appearance order and OrderByDescending is stable.
            // Example: a.txt, a.txt, b.txt gives "a.txt +1 variant", and three distinct names give
            // "+2 variants". The group's Size is taken from this same row.
            var first = g.GroupBy(f => f.Name).OrderByDescending(ng => ng.Count()).First().First();
            var allNames = g.Select(f => f.Name).Distinct().ToList();
            var variantLabel = allNames.Count == 1
                ? first.Name
                : $"{first.Name} +{allNames.Count - 1} variant{(allNames.Count > 2 ? "s" : "")}";
            return new DuplicateGroup
            {
                Key = $"{variantLabel} ({SqlHelpers.FormatSize(first.Size)})",
                Size = first.Size,
                Files = g.Select(f => new DuplicateFile
                {
                    Id = f.Id, Name = f.Name,
                    Path = string.IsNullOrEmpty(f.ParentPath) ? f.Name : f.ParentPath + "/" + f.Name,
                    ParentPath = f.ParentPath ?? "", Size = f.Size,
                    LastModified = string.IsNullOrEmpty(f.LastModified) ? null : DateTime.Parse(f.LastModified!, null, DateTimeStyles.RoundtripKind),
                    LastModifiedBy = f.LastModifiedBy ?? "",
                    DriveId = f.DriveId
                }).ToList()
            };
        }).ToList();

        // Phase 2: group by Name + Size for files without QuickXorHash
        var sql2 = $"""
            WITH DupNameSize AS (
                SELECT d.Name, d.Size
                FROM DriveItems d
                WHERE {scopeWhere} AND d.IsFolder = 0 AND d.QuickXorHash IS NULL
                GROUP BY d.Name, d.Size HAVING COUNT(*) > 1
            )
            SELECT d.Name, d.Size, d.QuickXorHash, d.Id, d.ParentPath, d.LastModified, d.LastModifiedBy, d.DriveId
            FROM DriveItems d
            INNER JOIN DupNameSize dns ON d.Name = dns.Name AND d.Size = dns.Size
            WHERE {scopeWhere} AND d.IsFolder = 0 AND d.QuickXorHash IS NULL
            ORDER BY d.Name, d.Size
            """;

        var rows2 = conn.Query<DuplicateRow>(sql2, dplParams).ToList();

        // The anonymous-type key compares Name and Size by value, so rows with the same name but a
        // different size form separate groups.
        groups.AddRange(rows2.GroupBy(r => new { r.Name, r.Size }).Select(g =>
            new DuplicateGroup
            {
                Key = $"{g.Key.Name} ({SqlHelpers.FormatSize(g.Key.Size)})",
                Size = g.Key.Size,
                Files = g.Select(f => new DuplicateFile
                {
                    Id = f.Id, Name = f.Name,
                    Path = string.IsNullOrEmpty(f.ParentPath) ? f.Name : f.ParentPath + "/" + f.Name,
                    ParentPath = f.ParentPath ?? "", Size = f.Size,
                    LastModified = string.IsNullOrEmpty(f.LastModified) ? null : DateTime.Parse(f.LastModified!, null, DateTimeStyles.RoundtripKind),
                    LastModifiedBy = f.LastModifiedBy ?? "",
                    DriveId = f.DriveId
                }).ToList()
            }));

        return groups;
    }

    /// <summary>
    /// Every unordered pair of distinct parent folders inside one duplicate group gets one shared
    /// group and that group's Size added. Example: a 100-byte group with copies in /a, /b and /c
    /// adds 1 and 100 to (/a,/b), (/a,/c) and (/b,/c). Copies that sit in the same folder form no
    /// pair.
    /// </summary>
    public List<FolderDuplicateLink> QueryFolderDuplicateChords(string driveId, string? scopePath = null)
    {
        var groups = QueryDuplicates(driveId, scopePath);
        if (groups.Count == 0) return [];

        var linkMap = new Dictionary<(string A, string B), (int Count, long Bytes)>();
        foreach (var g in groups)
        {
            // A null parent becomes "", so root-level files count as one folder. Ordinal sorting
            // puts the smaller path first, so a pair always gets the same key whichever file came
            // first.
            var paths = g.Files.Select(f => f.ParentPath ?? "").Distinct(StringComparer.Ordinal).OrderBy(p => p, StringComparer.Ordinal).ToList();
            if (paths.Count < 2) continue;

            for (int i = 0; i < paths.Count; i++)
                for (int j = i + 1; j < paths.Count; j++)
                {
                    var key = (paths[i], paths[j]);
                    // When the pair is new, existing stays at default (0, 0), so the increments
                    // below start from zero.
                    linkMap.TryGetValue(key, out var existing);
                    existing.Count++;
                    existing.Bytes += g.Size;
                    linkMap[key] = existing;
                }
        }
        // Ordered by shared bytes, largest first, with case-insensitive folder names breaking
        // ties.
        return linkMap.Select(kv => new FolderDuplicateLink
        {
            FolderA = kv.Key.A, FolderB = kv.Key.B,
            SharedGroupCount = kv.Value.Count, SharedBytes = kv.Value.Bytes
        }).OrderByDescending(l => l.SharedBytes).ThenBy(l => l.FolderA, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.FolderB, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// A folder is empty when no in-scope file has it as ParentId and every child folder is empty.
    /// The child map is built only from in-scope folders, so folders outside the scope never count
    /// as children.
    /// </summary>
    public List<EmptyFolderInfo> QueryEmptyFolders(string driveId, string? scopePath = null)
    {
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity("cache.query_empty_folders", ActivityKind.Internal);
        activity?.SetTag("db.system", "sqlite");
        
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "f");
        var efParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        var folders = conn.Query<(string Id, string Name, string? ParentPath, string? ParentId, string DriveId)>(
            $"""SELECT f.Id, f.Name, f.ParentPath, f.ParentId, f.DriveId FROM DriveItems f WHERE {scopeWhere} AND f.IsFolder = 1""",
            efParams).ToList();

        var froms = folders.ToDictionary(f => f.Id);

        var scopeWhereD = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        // Folders listed here start out non-empty and are never re-examined by the propagation
        // loop.
        var parentsWithFiles = new HashSet<string>(
            conn.Query<string>(
                $"""SELECT DISTINCT d.ParentId FROM DriveItems d WHERE {scopeWhereD} AND d.IsFolder = 0 AND d.ParentId IS NOT NULL AND d.ParentId != ''""", efParams));

        // Build parent→children map
        var childrenOf = new Dictionary<string, List<string>>();
        foreach (var f in folders)
        {
            if (!string.IsNullOrEmpty(f.ParentId))
            {
                if (!childrenOf.TryGetValue(f.ParentId, out var list))
                {
                    list = [];
                    childrenOf[f.ParentId] = list;
                }
                list.Add(f.Id);
            }
        }

        // Iterative propagation: start folders with no files, propagate upward
        var emptyIds = new HashSet<string>();
        bool changed = true;
        var resolved = new HashSet<string>();
        // nonEmpty = folders that have files OR non-empty child folders
        var nonEmpty = new HashSet<string>(parentsWithFiles);
        // Each pass resolves every folder whose children are all already resolved, so resolution
        // climbs from leaves toward the root. Example: with /a holding /a/b holding /a/b/c, c is
        // resolved first and then b and a, in one pass or over later passes depending on row
        // order. The loop stops after a pass that changes nothing.
        while (changed)
        {
            changed = false;
            foreach (var f in folders)
            {
                if (resolved.Contains(f.Id) || nonEmpty.Contains(f.Id)) continue;
                if (childrenOf.TryGetValue(f.Id, out var children))
                {
                    // A folder is empty only if ALL its child folders are empty
                    if (children.All(c => emptyIds.Contains(c) || nonEmpty.Contains(c)))
                    {
                        // All children are resolved at this point. If any child is non-empty, the
                        // folder is non-empty. A folder with an unresolvable child, such as one in
                        // a ParentId cycle, ends up in neither set and is not reported.
                        if (children.All(c => emptyIds.Contains(c)))
                        {
                            emptyIds.Add(f.Id);
                            resolved.Add(f.Id);
                            changed = true;
                        }
                        else
                        {
                            nonEmpty.Add(f.Id);
                            resolved.Add(f.Id);
                            changed = true;
                        }
                    }
                }
                else
                {
                    // No children at all — empty
                    emptyIds.Add(f.Id);
                    resolved.Add(f.Id);
                    changed = true;
                }
            }
        }

        // Every empty folder is returned, including each empty ancestor of another empty folder.
        // The count covers only direct child folders that are also empty.
        return folders.Where(f => emptyIds.Contains(f.Id)).Select(f =>
        {
            var path = string.IsNullOrEmpty(f.ParentPath) ? f.Name : f.ParentPath + "/" + f.Name;
            // Count how many child folders are also empty
            var emptyChildCount = childrenOf.TryGetValue(f.Id, out var kids) ? kids.Count(c => emptyIds.Contains(c)) : 0;
            return new EmptyFolderInfo
            {
                Id = f.Id, Name = f.Name, Path = path, ParentPath = f.ParentPath ?? "",
                DriveId = f.DriveId,
                HasEmptySubfolders = emptyChildCount > 0,
                EmptySubfolderCount = emptyChildCount
            };
        }).ToList();
    }

    /// <summary>
    /// GetExtension keeps the dot and lowercasing merges case variants, so "Report.PDF" counts as
    /// ".pdf". "README" yields an empty string and is bucketed as "(no extension)". Results are
    /// ordered by total bytes, largest first.
    /// </summary>
    public List<ExtensionBreakdown> QueryExtensionBreakdown(string driveId, string? scopePath = null)
    {
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity("cache.query_extension_breakdown", ActivityKind.Internal);
        activity?.SetTag("db.system", "sqlite");
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var sql = $"SELECT d.Name, d.Size FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0";
        var extParams = SqlHelpers.BuildScopeParams(driveId, scopePath);
        var map = new Dictionary<string, (int Count, long TotalSize)>(StringComparer.OrdinalIgnoreCase);
        // Unbuffered reading streams rows while the connection stays open, and the connection is
        // disposed only after the loop ends.
        foreach (var row in conn.Query<(string Name, long Size)>(sql, extParams, buffered: false))
        {
            var ext = System.IO.Path.GetExtension(row.Name)?.ToLowerInvariant() ?? "";
            if (string.IsNullOrEmpty(ext)) ext = "(no extension)";
            if (map.TryGetValue(ext, out var existing))
                map[ext] = (existing.Count + 1, existing.TotalSize + row.Size);
            else
                map[ext] = (1, row.Size);
        }
        return map.Select(kv => new ExtensionBreakdown
        {
            Extension = kv.Key, Count = kv.Value.Count, TotalSize = kv.Value.TotalSize
        }).OrderByDescending(e => e.TotalSize).ToList();
    }

    /// <summary>
    /// Owner is LastModifiedBy after trimming, with null or blank values merged into "(unknown)".
    /// COALESCE turns an all-NULL size sum into 0. The column aliases must match the OwnerBreakdown
    /// property names for Dapper to map them.
    /// </summary>
    public List<OwnerBreakdown> QueryFileCountByOwner(string driveId, string? scopePath = null)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");

        var sql = $"""
            SELECT COALESCE(NULLIF(TRIM(d.LastModifiedBy), ''), '(unknown)') AS Owner,
                   COUNT(*) AS FileCount,
                   COALESCE(SUM(d.Size), 0) AS TotalSize
              FROM DriveItems d
             WHERE {scopeWhere} AND d.IsFolder = 0
             GROUP BY COALESCE(NULLIF(TRIM(d.LastModifiedBy), ''), '(unknown)')
             ORDER BY TotalSize DESC;
            """;

        var ownerParams = SqlHelpers.BuildScopeParams(driveId, scopePath);
        return conn.Query<OwnerBreakdown>(sql, ownerParams).ToList();
    }

    /// <summary>
    /// Uses the same owner normalisation as the owner count and the same extension rule as the
    /// extension breakdown. The map key compares owner and extension with default case-sensitive
    /// string equality; extensions are already lowercased, but owners differing only in case stay
    /// apart.
    /// </summary>
    public List<OwnerExtensionBreakdown> QueryOwnerExtensionBreakdown(string driveId, string? scopePath = null)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");

        var sql = $"""
            SELECT COALESCE(NULLIF(TRIM(d.LastModifiedBy), ''), '(unknown)') AS Owner,
                   d.Name,
                   d.Size
              FROM DriveItems d
             WHERE {scopeWhere} AND d.IsFolder = 0
            """;

        var oeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);
        // The rows are not buffered; they are read only when the loop below enumerates them, while
        // conn is still open.
        var rows = conn.Query<(string Owner, string Name, long Size)>(sql, oeParams, buffered: false);

        // Group by Owner + extension
        var map = new Dictionary<(string, string), (int Count, long TotalSize)>();
        foreach (var row in rows)
        {
            var ext = System.IO.Path.GetExtension(row.Name)?.ToLowerInvariant() ?? "";
            if (string.IsNullOrEmpty(ext)) ext = "(no extension)";
            var key = (row.Owner, ext);
            if (map.TryGetValue(key, out var existing))
                map[key] = (existing.Count + 1, existing.TotalSize + row.Size);
            else
                map[key] = (1, row.Size);
        }

        // The key tuple is declared without element names, so its parts are read as Item1 (owner)
        // and Item2 (extension).
        return map.Select(kv => new OwnerExtensionBreakdown
        {
            Owner = kv.Key.Item1,
            Extension = kv.Key.Item2,
            Count = kv.Value.Count,
            TotalSize = kv.Value.TotalSize
        })
        .OrderByDescending(e => e.TotalSize)
        .ToList();
    }
}
