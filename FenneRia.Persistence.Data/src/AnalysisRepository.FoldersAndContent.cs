/*
 * Answers analysis queries over the DriveItems table for one drive, optionally limited to a
 * subtree through the scope clause and parameters from SqlHelpers. Each public method opens its
 * own connection from _db, runs one or a few Dapper queries, and does the rest in memory: rolling
 * file sizes up through folder ancestors, building a treemap from a parent-id lookup, sorting
 * files into age buckets, or matching names against rules and class-level regex fields. Paths are
 * slash-separated with no leading slash, and top-level items carry an empty ParentPath or
 * "(root)". Several methods start an Activity on the CacheDiagnostics source so the queries can be
 * traced.
 */
namespace FenneRia.Persistence.Data;

using System.Diagnostics;
using System.Text.RegularExpressions;
using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Models;
using FenneRia.Persistence.Utility;

/// <summary>
/// Repository for analysis queries: largest folders, treemap data,
/// summary statistics, stale content, and naming issues.
/// </summary>
public partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// Queries the N largest folders, optionally scoped to a subtree.
    /// Uses a single aggregated query to eliminate N+1 problem.
    /// </summary>
    public List<LargestFolder> QueryLargestFolders(string driveId, int topN = 20, string? scopePath = null)
    {
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity(
            "cache.query_largest_folders", ActivityKind.Internal);
        // StartActivity returns null when nothing listens on the source, hence the
        // null-conditional tag calls here and in the other traced methods.
        activity?.SetTag("db.system", "sqlite");

        using var conn = _db.Open();

        // Single aggregated query: compute total size per folder from file sizes
        // in one pass, avoiding N+1 queries to the cache
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        // The clause and the parameters are built from the same driveId and scopePath, so the
        // placeholders in the clause line up with the parameter object.
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        // Aggregate file sizes per parent path (these are the files directly in each folder)
        var folderAgg = conn.Query<(string ParentPath, int FileCount, long TotalSize)>(
            $"""
            SELECT d.ParentPath, COUNT(*) as FileCount, SUM(d.Size) as TotalSize
            FROM DriveItems d
            WHERE {scopeWhere} AND d.IsFolder = 0
            GROUP BY d.ParentPath
            """, scopeParams).ToList();

        // Build a map of folder path → (totalSize, fileCount), accumulating upward
        var folderSizes = new Dictionary<string, (long TotalSize, int FileCount)>(StringComparer.OrdinalIgnoreCase);
        // Each aggregate row is added to its own folder and to every ancestor. For example, a row
        // for "A/B" with 2 files totalling 100 bytes adds (100, 2) to "A/B", then to "A", then to
        // "". The "" key therefore ends up holding the total for everything returned by the query.
        foreach (var agg in folderAgg)
        {
            // Walk up the folder path, accumulating sizes for this folder and all ancestors
            var currentPath = agg.ParentPath;
            while (true)
            {
                // Different ParentPaths share ancestors, so the same key is reached many times and
                // its values are summed rather than replaced.
                if (folderSizes.TryGetValue(currentPath, out var existing))
                    folderSizes[currentPath] = (existing.TotalSize + agg.TotalSize, existing.FileCount + agg.FileCount);
                else
                    folderSizes[currentPath] = (agg.TotalSize, agg.FileCount);

                // The loop breaks only after "" has been updated, so the root is counted exactly
                // once per aggregate row.
                if (string.IsNullOrEmpty(currentPath)) break;
                var lastSlash = currentPath.LastIndexOf('/');
                // A path with no slash steps to "", which ends the walk on the next pass.
                currentPath = lastSlash >= 0 ? currentPath[..lastSlash] : "";
            }
        }

        // Get folder IDs and names for all folders in scope
        var scopeWhereF = SqlHelpers.BuildScopeWhere(driveId, scopePath, "f");
        // Folder rows are keyed by their full path, which is rebuilt below, so they can be joined
        // with the folderSizes keys derived from ParentPath.
        var folderInfo = conn.Query<(string Id, string Name, string ParentPath)>(
            $"SELECT f.Id, f.Name, f.ParentPath FROM DriveItems f WHERE {scopeWhereF} AND f.IsFolder = 1",
            SqlHelpers.BuildScopeParams(driveId, scopePath)).ToList();

        // Map path to folder info
        var folders = new Dictionary<string, (string Id, string Name)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (id, name, parentPath) in folderInfo)
        {
            // Compute the folder's full path
            var fullPath = string.IsNullOrEmpty(parentPath) ? name : parentPath + "/" + name;
            // If two folder rows yield the same path under case-insensitive comparison, the first
            // one is kept and later ones are ignored.
            folders.TryAdd(fullPath, (id, name));
        }

        // Sort by total size and take top N
        var sorted = folderSizes.AsEnumerable();
        // The upward walk also credits ancestors above the scope, for example "A" and "" when the
        // scope is "A/B". This filter keeps "A/B" and "A/B/..." but drops those ancestors and
        // look-alikes such as "A/BC".
        if (!string.IsNullOrEmpty(scopePath))
        {
            // When scoped, filter to folders within the scope
            sorted = sorted.Where(kv => kv.Key == scopePath || kv.Key.StartsWith(scopePath + "/", StringComparison.OrdinalIgnoreCase));
        }

        // Folders that hold only subfolders still get entries through the ancestor walk. Folders
        // with no files anywhere beneath them never appear.
        return sorted
            .OrderByDescending(kv => kv.Value.TotalSize)
            .Take(topN)
            .Select(kv =>
            {
                // A key with no folder row, such as "", leaves the default tuple with null Id and
                // Name. Id then becomes "", and Name falls back to "(root)" or the last path
                // segment.
                folders.TryGetValue(kv.Key, out var folderInfo);
                return new LargestFolder
                {
                    Id = folderInfo.Id ?? "",
                    Name = folderInfo.Name ?? (kv.Key is "" ? "(root)" : kv.Key.Split('/').Last()),
                    Path = kv.Key,
                    TotalSize = kv.Value.TotalSize,
                    FileCount = kv.Value.FileCount,
                };
            }).ToList();
    }

    /// <summary>
    /// Finds a folder ID by its path. Looks up the exact path name.
    /// Path format: "Folder/Subfolder" (no leading slash).
    /// </summary>
    public string? ResolveFolderIdByPath(string driveId, string path)
    {
        using var conn = _db.Open();
        // Empty entries are dropped, so "/A//B/" resolves the same way as "A/B", and an empty or
        // all-slash path returns null.
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return null;

        // Bound nesting depth to prevent runaway loops
        const int MaxPathDepth = 20;
        // Paths deeper than the cap return null without querying each level.
        if (parts.Length > MaxPathDepth) return null;

        // The first segment is matched only among top-level folders, whose ParentPath may be
        // stored as either "" or "(root)". LIMIT 1 picks one row if several share the name.
        string? parentId = conn.QueryFirstOrDefault<string>(
            "SELECT Id FROM DriveItems WHERE DriveId = @DriveId AND Name = @Name AND IsFolder = 1 AND (ParentPath = '' OR ParentPath = '(root)') LIMIT 1",
            new { DriveId = driveId, Name = parts[0] });

        if (parentId is null) return null;

        // Each further segment costs one query, constrained by the previous folder's Id. A miss at
        // any level ends the walk with null.
        for (var i = 1; i < parts.Length; i++)
        {
            parentId = conn.QueryFirstOrDefault<string>(
                "SELECT Id FROM DriveItems WHERE DriveId = @DriveId AND Name = @Name AND IsFolder = 1 AND ParentId = @ParentId LIMIT 1",
                new { DriveId = driveId, Name = parts[i], ParentId = parentId });

            if (parentId is null) return null;
        }

        return parentId;
    }

    /// <summary>
    /// Assembles a treemap node tree from the repository hierarchy.
    /// Uses a single query to fetch all rows under the root,
    /// then builds the tree in memory using a children lookup.
    /// </summary>
    public TreemapNode QueryTreemapData(string driveId, string parentId, string name, int depth, int maxDepth)
    {
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity(
            "cache.query_treemap", ActivityKind.Internal);
        activity?.SetTag("db.system", "sqlite");
        activity?.SetTag("cache.max_depth", maxDepth);

        using var conn = _db.Open();

        // Resolve the path of the starting folder (single lookup)
        var folderRow = conn.QueryFirstOrDefault<(string? ParentPath, string? Name)>(
            "SELECT ParentPath, Name FROM DriveItems WHERE DriveId = @DriveId AND Id = @ParentId",
            new { DriveId = driveId, ParentId = parentId });

        // An unknown id gives a default tuple with a null Name, so the caller gets a bare node
        // with no size and no children.
        if (folderRow.Name is null)
            return new TreemapNode { Name = name, Id = parentId };

        // Fetch ALL rows under this folder in one query (not one per BFS level).
        IEnumerable<TreemapRow> allRows;
        // For an item with an empty ParentPath, every row of the drive is loaded. The lookup is
        // then walked only from parentId, so unrelated rows are loaded but never reached.
        if (string.IsNullOrEmpty(folderRow.ParentPath))
        {
            // Root-level query — fetch everything for this drive
            allRows = conn.Query<TreemapRow>(
                """
                SELECT Id, Name, Size, IsFolder, ParentId FROM DriveItems WHERE DriveId = @DriveId
                """,
                new { DriveId = driveId });
        }
        else
        {
            // The LIKE pattern is escaped so wildcard characters in folder names match literally
            // under ESCAPE '\'. The query selects direct children by ParentId, plus any item whose
            // ParentPath equals the folder path or lies below it, for example "Docs/2020/x".
            var folderPath = folderRow.ParentPath == "(root)" ? folderRow.Name : folderRow.ParentPath + "/" + folderRow.Name;
            var escaped = FenneRia.Persistence.Utility.SqlHelpers.EscapeLikePattern(folderPath);
            allRows = conn.Query<TreemapRow>(
                """
                SELECT Id, Name, Size, IsFolder, ParentId FROM DriveItems
                  WHERE DriveId = @DriveId AND (ParentId = @ParentId OR ParentPath = @ParentPath OR ParentPath LIKE @PathPrefix ESCAPE '\')
                  ORDER BY IsFolder DESC
                """,
                new { DriveId = driveId, ParentId = parentId, ParentPath = folderPath, PathPrefix = escaped + "/%" });
        }

        // Build children lookup: parentId → list of children
        var childrenOf = new Dictionary<string, List<TreemapRow>>();
        foreach (var row in allRows)
        {
            // Rows with a null ParentId are grouped under "", so they are reached only when the
            // walk starts from "".
            var pid = row.ParentId ?? "";
            if (!childrenOf.TryGetValue(pid, out var list))
            {
                list = [];
                childrenOf[pid] = list;
            }
            list.Add(row);
        }

        // Assemble the tree recursively
        return BuildTreemapFromLookup(childrenOf, parentId, name, depth, maxDepth);
    }

    private TreemapNode BuildTreemapFromLookup(
        Dictionary<string, List<TreemapRow>> childrenOf,
        string parentId, string name, int depth, int maxDepth)
    {
        // Recursive step: sizes and counts include the whole subtree, whether the levels are
        // expanded into children or summarised at the depth cap.
        var node = new TreemapNode { Name = name, Id = parentId };

        // A folder with no loaded children, or an id missing from the lookup, yields a node with
        // default size and count.
        if (!childrenOf.TryGetValue(parentId, out var directChildren))
            return node;

        // Rows are split by exact IsFolder values 0 and 1, so a row with any other value is
        // neither counted nor descended into.
        var files = directChildren.Where(c => c.IsFolder == 0).ToList();
        var folders = directChildren.Where(c => c.IsFolder == 1).ToList();

        // Direct files are counted first, and each child's totals are added in the loop below.
        node.Size = files.Sum(f => f.Size);
        node.FileCount = files.Count;

        // With depth 0 and maxDepth 2, children at depth 1 are expanded, and grandchildren at
        // depth 2 are built through the else branch as summary nodes with no children.
        if (depth < maxDepth)
        {
            foreach (var folder in folders)
            {
                var childNode = BuildTreemapFromLookup(childrenOf, folder.Id, folder.Name, depth + 1, maxDepth);
                node.Children.Add(childNode);
                node.Size += childNode.Size;
                node.FileCount += childNode.FileCount;
            }

            // Group small items into "Other" (1% threshold)
            if (node.Size > 0 && node.Children.Count > 0)
            {
                // The threshold is 1% of the node's total, including its own files. With a total
                // of 10,000 bytes, children of 40 and 30 bytes fall below 100 and are merged into
                // one "Other" node of 70 bytes. A single small child is left alone because merging
                // needs more than one.
                var thresholdCrossed = node.Size * 0.01;
                var smallItems = node.Children.Where(c => c.Size < thresholdCrossed).ToList();
                if (smallItems.Count > 1)
                {
                    var otherNode = new TreemapNode
                    {
                        Name = "Other",
                        Id = "other",
                        Size = smallItems.Sum(c => c.Size),
                        FileCount = smallItems.Sum(c => c.FileCount),
                    };
                    foreach (var si in smallItems)
                        node.Children.Remove(si);
                    // "Other" is appended after the remaining children and uses the same Id
                    // "other" at every level.
                    node.Children.Add(otherNode);
                }
            }
        }
        else
        {
            // Hit depth cap — sum all descendants iteratively
            var (descSize, descFileCount) = SumDescendants(childrenOf, parentId);
            node.Size = descSize;
            node.FileCount = descFileCount;
        }

        return node;
    }

    /// <summary>
    /// An explicit stack walks the lookup depth-first without recursion. Folders add no size of
    /// their own; only file rows contribute.
    /// </summary>
    private static (long Size, int FileCount) SumDescendants(
        Dictionary<string, List<TreemapRow>> childrenOf, string parentId)
    {
        long totalSize = 0;
        int totalFiles = 0;
        var stack = new Stack<string>();
        stack.Push(parentId);

        while (stack.Count > 0)
        {
            var currentId = stack.Pop();
            if (!childrenOf.TryGetValue(currentId, out var children))
                continue;

            foreach (var child in children)
            {
                if (child.IsFolder == 1)
                    stack.Push(child.Id);
                else
                {
                    totalSize += child.Size;
                    totalFiles++;
                }
            }
        }

        return (totalSize, totalFiles);
    }

    /// <summary>
    /// Queries summary statistics for the scoped dataset, optionally restricted to a subtree.
    /// Combines three previous queries into one using SUM(CASE...).
    /// </summary>
    public (long totalSize, int fileCount, int folderCount) QuerySummary(string driveId, string? scopePath = null)
    {
        // Computes total file size, file count and folder count in one scan, using conditional
        // sums.
        using var activity = CacheDiagnostics.CacheActivitySource.StartActivity(
            "cache.query_summary", ActivityKind.Internal);
        activity?.SetTag("db.system", "sqlite");

        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        // COALESCE makes the size 0 when no files match the scope.
        var sql = $"""
            SELECT COALESCE(SUM(CASE WHEN d.IsFolder=0 THEN d.Size ELSE 0 END),0),
                   SUM(CASE WHEN d.IsFolder=0 THEN 1 ELSE 0 END),
                   SUM(CASE WHEN d.IsFolder=1 THEN 1 ELSE 0 END)
            FROM DriveItems d WHERE {scopeWhere}
            """;
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);
        return conn.QueryFirstOrDefault<(long, int, int)>(sql, scopeParams);
    }

    /// <summary>
    /// Queries stale content: age bucket distribution and the oldest files,
    /// optionally restricted to a subtree.
    /// </summary>
    public StaleContentResult QueryStaleContent(string driveId, string? scopePath = null)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        // The cutoffs are round-trip ISO 8601 strings compared textually with LastModified. The
        // comparison orders by time only for stored values written in the same layout.
        var now = DateTime.UtcNow;
        var cutoff1mo = now.AddMonths(-1).ToString("o");
        var cutoff1yr = now.AddYears(-1).ToString("o");
        var cutoff2yr = now.AddYears(-2).ToString("o");
        var cutoff5yr = now.AddYears(-5).ToString("o");

        // Age bucket distribution (scoped)
        var bucketsSql = $"""
            SELECT
                CASE
                    WHEN d.LastModified >= @Cutoff1mo THEN 'Last 30 days'
                    WHEN d.LastModified >= @Cutoff1yr THEN '1 month - 1 year'
                    WHEN d.LastModified >= @Cutoff2yr THEN '1 - 2 years'
                    WHEN d.LastModified >= @Cutoff5yr THEN '2 - 5 years'
                    ELSE '5+ years'
                END as Bucket,
                COUNT(*) as FileCount,
                COALESCE(SUM(d.Size), 0) as TotalSize
            FROM DriveItems d
            WHERE {scopeWhere} AND d.IsFolder = 0 AND d.LastModified IS NOT NULL AND d.LastModified != ''
            GROUP BY Bucket
            """;
        // The scope parameters are wrapped and extended with the four cutoffs, so the bucket query
        // sees both sets under one parameter object.
        var bucketParams = new DynamicParameters(scopeParams);
        bucketParams.Add("Cutoff1mo", cutoff1mo);
        bucketParams.Add("Cutoff1yr", cutoff1yr);
        bucketParams.Add("Cutoff2yr", cutoff2yr);
        bucketParams.Add("Cutoff5yr", cutoff5yr);

        // Only buckets that contain at least one file come back, so the list can have fewer than
        // five entries.
        var ageBuckets = conn.Query<(string Bucket, int FileCount, long TotalSize)>(
            bucketsSql, bucketParams)
            .Select(b => new AgeBucket { Label = b.Bucket, FileCount = b.FileCount, TotalSize = b.TotalSize })
            .ToList();

        // The 50 stalest files in scope with lastModifiedBy and driveId (4.4.1.2, 4.4.2.1)
        var stalestFilesSql = $"""
            SELECT d.Id, d.Name, d.ParentPath, d.Size, d.LastModified, d.LastModifiedBy, d.DriveId
            FROM DriveItems d
            WHERE {scopeWhere} AND d.IsFolder = 0 AND d.LastModified IS NOT NULL AND d.LastModified != ''
            ORDER BY d.LastModified ASC
            LIMIT 50
            """;
        // Selects the 50 rows with the smallest LastModified strings. Path is built from
        // ParentPath and Name, the same way folder paths are built elsewhere.
        var stalestFiles = conn.Query<(string Id, string Name, string? ParentPath, long Size, string LastModified, string? LastModifiedBy, string DriveId)>(
            stalestFilesSql, scopeParams).Select(f => new StaleFile
            {
                Id = f.Id,
                Name = f.Name,
                Path = string.IsNullOrEmpty(f.ParentPath) ? f.Name : f.ParentPath + "/" + f.Name,
                ParentPath = f.ParentPath ?? "",
                Size = f.Size,
                LastModified = f.LastModified,
                LastModifiedBy = f.LastModifiedBy ?? "",
                DriveId = f.DriveId,
            })
            .ToList();

        // Stale: files 2+ years old
        var staleFileCount = ageBuckets
            .Where(b => b.Label is "2 - 5 years" or "5+ years")
            .Sum(b => b.FileCount);
        var staleFileSize = ageBuckets
            .Where(b => b.Label is "2 - 5 years" or "5+ years")
            .Sum(b => b.TotalSize);

        // Aging: 1-2 year old files
        var agingFileCount = ageBuckets
            .Where(b => b.Label == "1 - 2 years")
            .Sum(b => b.FileCount);
        var agingFileSize = ageBuckets
            .Where(b => b.Label == "1 - 2 years")
            .Sum(b => b.TotalSize);

        return new StaleContentResult
        {
            AgeBuckets = ageBuckets,
            StalestFiles = stalestFiles,
            StaleFileCount = staleFileCount,
            StaleFileSize = staleFileSize,
            AgingFileCount = agingFileCount,
            AgingFileSize = agingFileSize,
        };
    }

    /// <summary>
    /// Queries naming issues with pre-compiled regex patterns.
    /// </summary>
    public NamingIssuesResult QueryNamingIssues(string driveId, string? scopePath = null)
    {
        // Every file name in scope is loaded and each category is tested independently, so one
        // file can fall into several categories. TotalIssueCount and TotalAffectedSize count such
        // a file once per category.
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        var categories = new List<NamingIssueCategory>();

        // Fetch all file names in scope for analysis
        var filesSql = $"""
            SELECT d.Id, d.Name, d.ParentPath, d.Size, d.DriveId
            FROM DriveItems d
            WHERE {scopeWhere} AND d.IsFolder = 0
            """;
        var allFiles = conn.Query<(string Id, string Name, string? ParentPath, long Size, string DriveId)>(
            filesSql, scopeParams).ToList();

        // 1. "Copy of" prefix
        var copyOf = allFiles.Where(f => f.Name.StartsWith("Copy of ", StringComparison.OrdinalIgnoreCase)).ToList();
        AddCategory(categories, "copy_of_prefix", "Files with 'Copy of' prefix", copyOf);

        // 2. Numbered copy suffixes: file(1).docx, file(2).docx
        var numberedCopies = allFiles.Where(f => NumberedCopyRegex.IsMatch(f.Name)).ToList();
        AddCategory(categories, "numbered_copies", "Files with numbered copy suffixes like (1), (2)", numberedCopies);

        // 3. Generic names: Untitled, Document, Spreadsheet, Final, Revised, etc.
        var genericNames = allFiles.Where(f =>
        {
            // Names are upper-cased with the invariant culture before matching. The Contains
            // checks match anywhere in the name, as in "Report_final_v2.docx".
            var upper = f.Name.ToUpperInvariant();
            return upper.StartsWith("UNTITLED") ||
                   upper.StartsWith("DOCUMENT") ||
                   upper.StartsWith("SPREADSHEET") ||
                   upper.StartsWith("PRESENTATION") ||
                   upper == "SHEET1.XLSX" ||
                   upper == "BOOK1.XLSX" ||
                   upper.Contains("FINAL") ||
                   upper.Contains("REVISED") ||
                   upper.Contains("DRAFT") ||
                   VersionSuffixRegex.IsMatch(f.Name);
        }).ToList();
        AddCategory(categories, "generic_names", "Untitled, generic, or version-marked file names", genericNames);

        // 4. Leading/trailing whitespace, or at least half of 3+ letters uppercase
        var capsOrNoSpaces = allFiles.Where(f =>
        {
            // Any difference after Trim means leading or trailing whitespace.
            if (f.Name != f.Name.Trim()) return true; // has whitespace issues
            // Only letters before the extension count. "REPORT.docx" has 6 uppercase letters and
            // is flagged. "HeLLo.txt" has 3 uppercase letters out of 5, which meets 2.5, and is
            // flagged. "Ab.TXT" has only 2 letters and passes.
            var letters = System.IO.Path.GetFileNameWithoutExtension(f.Name)
                .Where(char.IsLetter).ToList();
            return letters.Count >= 3 && letters.Count(char.IsUpper) >= letters.Count * 0.5;
        }).ToList();
        AddCategory(categories, "whitespace_caps", "File names with whitespace issues or excessive uppercase", capsOrNoSpaces);

        // 5. Special characters in names (<, >, :, ", |, ?, *)
        var specialChars = allFiles.Where(f => SpecialCharsRegex.IsMatch(f.Name)).ToList();
        AddCategory(categories, "special_chars", "File names with special characters", specialChars);

        // 6. File names longer than 128 characters
        var longNames = allFiles.Where(f => f.Name.Length > 128).ToList();
        AddCategory(categories, "long_names", "File names longer than 128 characters", longNames);

        // 7. No file extension
        var noExtension = allFiles.Where(f => !f.Name.Contains('.')).ToList();
        AddCategory(categories, "no_extension", "Files without a file extension", noExtension);

        // The totals are sums over the categories, so a file in several categories contributes
        // several times.
        return new NamingIssuesResult
        {
            Categories = categories,
            TotalIssueCount = categories.Sum(c => c.Count),
            TotalAffectedSize = categories.Sum(c => c.TotalSize),
        };
    }
}
