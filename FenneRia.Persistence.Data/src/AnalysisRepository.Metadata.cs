using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Models;
using FenneRia.Persistence.Utility;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Analysis queries over the library's custom columns (ListColumns, ItemFieldValues) and the
/// per-file naming detail behind the naming-issue counts.
/// </summary>
public partial class AnalysisRepository : IAnalysisRepository
{
    /// <summary>
    /// The naming-issue categories of <see cref="QueryNamingIssues"/>, one test per category, so
    /// the detail lists each file under the same ids the counts use.
    /// </summary>
    private static readonly (string Id, Func<string, bool> IsMatch)[] NamingPatterns =
    [
        ("copy_of_prefix", n => n.StartsWith("Copy of ", StringComparison.OrdinalIgnoreCase)),
        ("numbered_copies", n => NumberedCopyRegex.IsMatch(n)),
        ("generic_names", n =>
        {
            // The name is upper-cased once so every test here ignores case. The Contains tests
            // match anywhere in the name, extension included.
            var upper = n.ToUpperInvariant();
            return upper.StartsWith("UNTITLED") || upper.StartsWith("DOCUMENT") || upper.StartsWith("SPREADSHEET") ||
                   upper.StartsWith("PRESENTATION") || upper == "SHEET1.XLSX" || upper == "BOOK1.XLSX" ||
                   upper.Contains("FINAL") || upper.Contains("REVISED") || upper.Contains("DRAFT") ||
                   VersionSuffixRegex.IsMatch(n);
        }),
        ("whitespace_caps", n =>
        {
            // Leading or trailing whitespace alone puts a name in this category.
            if (n != n.Trim()) return true;
            // Only letters of the name without its extension count. Fewer than 3 letters never
            // match. Half is enough: "ABcd" has 2 of 4 upper and matches.
            var letters = System.IO.Path.GetFileNameWithoutExtension(n).Where(char.IsLetter).ToList();
            return letters.Count >= 3 && letters.Count(char.IsUpper) >= letters.Count * 0.5;
        }),
        ("special_chars", n => SpecialCharsRegex.IsMatch(n)),
        ("long_names", n => n.Length > 128),
        ("no_extension", n => !n.Contains('.')),
    ];

    /// <summary>Adds a naming-issue category when at least one file falls into it.</summary>
    private static void AddCategory(List<NamingIssueCategory> categories, string issueType, string description,
        List<(string Id, string Name, string? ParentPath, long Size, string DriveId)> files)
    {
        // Categories with no files are left out, not listed with a zero count.
        if (files.Count == 0) return;
        categories.Add(new NamingIssueCategory
        {
            IssueType = issueType,
            Description = description,
            Count = files.Count,
            TotalSize = files.Sum(f => f.Size),
        });
    }

    /// <summary>
    /// Files with naming issues and the categories each matches. <paramref name="patternIds"/> is
    /// a comma-separated list of category ids; null or empty keeps every category.
    /// </summary>
    public NamingDetailResult QueryNamingDetail(string driveId, string? patternIds = null, string? scopePath = null)
    {
        // Ids are trimmed and compared ignoring case. If every id given is unknown, no pattern is
        // kept and the result is empty.
        var wanted = (patternIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var patterns = NamingPatterns.Where(p => wanted.Count == 0 || wanted.Contains(p.Id)).ToList();

        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        // Files only, ordered by folder then name, so the detail list comes out in a stable order.
        var files = conn.Query<(string Id, string Name, string? ParentPath, long Size, string? LastModified, string? LastModifiedBy, string DriveId)>(
            $"""
            SELECT d.Id, d.Name, d.ParentPath, d.Size, d.LastModified, d.LastModifiedBy, d.DriveId
            FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0 ORDER BY d.ParentPath, d.Name
            """, SqlHelpers.BuildScopeParams(driveId, scopePath));

        var result = new NamingDetailResult();
        foreach (var f in files)
        {
            // A file is listed once with every category it matches, so summing categories can
            // exceed TotalCount.
            var matched = patterns.Where(p => p.IsMatch(f.Name)).Select(p => p.Id).ToList();
            if (matched.Count == 0) continue;
            result.Files.Add(new NamingDetailFile
            {
                Id = f.Id,
                Name = f.Name,
                Path = string.IsNullOrEmpty(f.ParentPath) ? f.Name : f.ParentPath + "/" + f.Name,
                ParentPath = f.ParentPath ?? "",
                DriveId = f.DriveId,
                Size = f.Size,
                Extension = System.IO.Path.GetExtension(f.Name).ToLowerInvariant(),
                LastModified = f.LastModified,
                LastModifiedBy = f.LastModifiedBy ?? "",
                MatchedPatterns = matched,
            });
        }
        // This counts files, not matches.
        result.TotalCount = result.Files.Count;
        return result;
    }

    /// <summary>
    /// Fill rate (0–100) of each custom column over the files in scope; a value counts as filled
    /// when it is not empty.
    /// </summary>
    public MetadataQualityResult QueryMetadataQuality(string driveId, string? scopePath = null)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        // The denominator counts files only, in the same scope as the filled counts.
        var totalFiles = conn.ExecuteScalar<int>(
            $"SELECT COUNT(*) FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0", scopeParams);
        var columns = conn.Query<(string ColumnName, string DisplayName, long IsCustom)>(
            "SELECT ColumnName, DisplayName, IsCustom FROM ListColumns WHERE DriveId = @DriveId",
            new { DriveId = driveId }).ToList();
        var filled = FilledCounts(conn, scopeWhere, scopeParams);

        // Only custom columns get a rate, while ColumnCount counts every column. A column with no
        // filled values is missing from the lookup and gets 0. Example: 37 of 120 files gives
        // 30.8. No files gives 0, and the rate is capped at 100.
        var rates = columns.Where(c => c.IsCustom != 0).Select(c =>
        {
            filled.TryGetValue(c.ColumnName, out var count);
            return new MetadataFieldRate
            {
                FieldName = c.DisplayName,
                ColumnName = c.ColumnName,
                FilledCount = count,
                FillRate = totalFiles == 0 ? 0 : Math.Min(100, Math.Round(100d * count / totalFiles, 1)),
            };
        }).ToList();

        return new MetadataQualityResult
        {
            TotalFiles = totalFiles,
            ColumnCount = columns.Count,
            CustomColumnCount = rates.Count,
            FieldRates = rates,
            AverageFillRate = rates.Count == 0 ? 0 : Math.Round(rates.Average(r => r.FillRate), 1),
        };
    }

    /// <summary>
    /// DISTINCT counts a file once per column however many value rows it has. A NULL Value fails !=
    /// '' as well, so it counts as empty.
    /// </summary>
    private static Dictionary<string, int> FilledCounts(SqliteConnection conn, string scopeWhere,
        DynamicParameters scopeParams)
        => conn.Query<(string ColumnName, int FilledCount)>($"""
            SELECT v.ColumnName, COUNT(DISTINCT v.ItemId)
            FROM ItemFieldValues v INNER JOIN DriveItems d ON d.DriveId = v.DriveId AND d.Id = v.ItemId
            WHERE {scopeWhere} AND d.IsFolder = 0 AND v.Value != ''
            GROUP BY v.ColumnName
            """, scopeParams).ToDictionary(r => r.ColumnName, r => r.FilledCount);

    /// <summary>
    /// One cell per file extension and custom column: how many files of that extension fill the
    /// column. Extensions are named as in <see cref="QueryExtensionBreakdown"/>.
    /// </summary>
    public List<MetadataHeatmapCell> QueryMetadataHeatmap(string driveId, string? scopePath = null)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        var customColumns = CustomColumnNames(conn, driveId);
        if (customColumns.Count == 0) return new List<MetadataHeatmapCell>();

        var extensionOf = conn.Query<(string Id, string Name)>(
                $"SELECT d.Id, d.Name FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0", scopeParams)
            .ToDictionary(f => f.Id, f => ExtensionLabel(f.Name));
        // Both queries share the scope and file filter, so every ItemId here has an entry in
        // extensionOf.
        var filled = conn.Query<(string ItemId, string ColumnName)>($"""
            SELECT DISTINCT v.ItemId, v.ColumnName
            FROM ItemFieldValues v INNER JOIN DriveItems d ON d.DriveId = v.DriveId AND d.Id = v.ItemId
            WHERE {scopeWhere} AND d.IsFolder = 0 AND v.Value != ''
            """, scopeParams)
            .GroupBy(v => (extensionOf[v.ItemId], v.ColumnName))
            .ToDictionary(g => g.Key, g => g.Count());

        // Busiest extension first, then by name. Every extension gets a cell for every custom
        // column, with FilledCount 0 when none fill it.
        return extensionOf.Values.GroupBy(e => e).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
            .SelectMany(g => customColumns.Select(col => new MetadataHeatmapCell
            {
                Extension = g.Key,
                ColumnName = col,
                TotalCount = g.Count(),
                FilledCount = filled.GetValueOrDefault((g.Key, col)),
            })).ToList();
    }

    private static List<string> CustomColumnNames(SqliteConnection conn, string driveId)
        => conn.Query<string>(
            "SELECT ColumnName FROM ListColumns WHERE DriveId = @DriveId AND IsCustom = 1 ORDER BY ColumnName",
            new { DriveId = driveId }).ToList();

    private static string ExtensionLabel(string name)
    {
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        return string.IsNullOrEmpty(ext) ? "(no extension)" : ext;
    }

    /// <summary>
    /// For each file missing a custom-column value, the value its folder siblings agree on: among
    /// the siblings that fill the column, the most common value is suggested when it holds at
    /// least <paramref name="majorityThreshold"/> of them (0.6: 3 of 5).
    /// </summary>
    public List<MetadataSuggestion> QueryMetadataSuggestions(string driveId, string? scopePath = null, double majorityThreshold = 0.6)
    {
        using var conn = _db.Open();
        var scopeWhere = SqlHelpers.BuildScopeWhere(driveId, scopePath, "d");
        var scopeParams = SqlHelpers.BuildScopeParams(driveId, scopePath);

        var customColumns = CustomColumnNames(conn, driveId);
        if (customColumns.Count == 0) return new List<MetadataSuggestion>();

        // Ordered by Id so suggestions come out in a stable order within each folder.
        var files = conn.Query<(string Id, string? ParentPath)>(
            $"SELECT d.Id, d.ParentPath FROM DriveItems d WHERE {scopeWhere} AND d.IsFolder = 0 ORDER BY d.Id", scopeParams).ToList();
        // ToDictionary expects one non-empty value per item and column; a duplicate pair throws.
        var values = conn.Query<(string ItemId, string ColumnName, string Value)>($"""
            SELECT v.ItemId, v.ColumnName, v.Value
            FROM ItemFieldValues v INNER JOIN DriveItems d ON d.DriveId = v.DriveId AND d.Id = v.ItemId
            WHERE {scopeWhere} AND d.IsFolder = 0 AND v.Value != ''
            """, scopeParams).ToDictionary(v => (v.ItemId, v.ColumnName), v => v.Value);

        var suggestions = new List<MetadataSuggestion>();
        // Files with a null or an empty ParentPath share one root group.
        foreach (var folder in files.GroupBy(f => f.ParentPath ?? ""))
        {
            foreach (var column in customColumns)
            {
                var siblingValues = folder
                    .Select(f => values.GetValueOrDefault((f.Id, column)))
                    .Where(v => v is not null).ToList();
                if (siblingValues.Count == 0) continue;
                // Values are compared case-sensitively, so "HR" and "hr" are different. A tie on
                // count goes to the ordinal-first value, so the pick is deterministic.
                var top = siblingValues.GroupBy(v => v!, StringComparer.Ordinal)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).First();
                // At 0.6, 3 of 5 passes and 2 of 4 does not. A single filled sibling is 1 of 1 and
                // always passes.
                if ((double)top.Count() / siblingValues.Count < majorityThreshold) continue;

                // A file counts as missing only when it has no non-empty value, so an empty-string
                // value still gets a suggestion.
                foreach (var file in folder.Where(f => !values.ContainsKey((f.Id, column))))
                {
                    suggestions.Add(new MetadataSuggestion
                    {
                        ItemId = file.Id,
                        ColumnName = column,
                        SuggestedValue = top.Key,
                        SiblingMatchCount = top.Count(),
                        SiblingTotalCount = siblingValues.Count,
                    });
                }
            }
        }
        return suggestions;
    }
}
