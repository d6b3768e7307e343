/*
 * Narrows search results by the chosen facets and lists the type and owner values available to
 * choose from. Apply adds one Where filter per facet that is set and materialises the result once.
 * DistinctTypes and DistinctOwners use the same rules that Apply matches against: "Folder" versus
 * extension, and ModifiedBy falling back to CreatedBy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenneRia.Common.Models.Search;

namespace FenneRia.Components.FileManager.Search;

public static class SearchFacetFilter
{
    private const long OneMb = 1024 * 1024;
    private const long TenMb = 10 * OneMb;
    private const long HundredMb = 100 * OneMb;

    public static IReadOnlyList<SearchResultItem> Apply(
        IReadOnlyList<SearchResultItem> items,
        SearchFacets facets,
        DateTimeOffset now)
    {
        // When no facet is active, the caller gets back the same list instance without filtering.
        if (!facets.IsActive) return items;

        IEnumerable<SearchResultItem> query = items;
        if (facets.Type is { } type)
            query = query.Where(i => MatchesType(i, type));
        if (facets.Modified != ModifiedRange.Any)
            query = query.Where(i => MatchesModified(i.ModifiedAt, facets.Modified, now));
        if (facets.Owner is { } owner)
            query = query.Where(i => string.Equals(OwnerOf(i), owner, StringComparison.OrdinalIgnoreCase));
        if (facets.Size != SizeRange.Any)
            query = query.Where(i => MatchesSize(i.SizeBytes, facets.Size));

        // ToList runs the chained filters in a single pass; the lambdas read facets and now at
        // this point.
        return query.ToList();
    }

    public static IReadOnlyList<string> DistinctTypes(IReadOnlyList<SearchResultItem> items)
    {
        // Case-insensitive sorting makes "PDF" and "pdf" one entry, and extensions are lowercased,
        // so the list reads like ["docx", "Folder", "pdf"].
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
            if (item.IsFolder) set.Add("Folder");
            else if (!string.IsNullOrWhiteSpace(item.Extension)) set.Add(item.Extension.ToLowerInvariant());
        return set.ToList();
    }

    public static IReadOnlyList<string> DistinctOwners(IReadOnlyList<SearchResultItem> items)
    {
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var owner = OwnerOf(item);
            if (!string.IsNullOrWhiteSpace(owner)) set.Add(owner!);
        }
        return set.ToList();
    }

    /// <summary>
    /// The owner is ModifiedBy when it is non-null and CreatedBy otherwise, so a file edited by
    /// someone else is listed under the editor.
    /// </summary>
    private static string? OwnerOf(SearchResultItem item) => item.ModifiedBy ?? item.CreatedBy;

    private static bool MatchesType(SearchResultItem item, string type)
    {
        if (string.Equals(type, "Folder", StringComparison.OrdinalIgnoreCase))
            return item.IsFolder;
        return !item.IsFolder && string.Equals(item.Extension, type, StringComparison.OrdinalIgnoreCase);
    }

    private static bool MatchesModified(DateTimeOffset? modifiedAt, ModifiedRange range, DateTimeOffset now)
    {
        // An item with no modification time never matches a range other than Any.
        if (modifiedAt is not { } at) return false;
        return range switch
        {
            ModifiedRange.Last7Days => at >= now.AddDays(-7),
            ModifiedRange.Last30Days => at >= now.AddDays(-30),
            ModifiedRange.OlderThan1Year => at <= now.AddYears(-1),
            _ => true
        };
    }

    private static bool MatchesSize(long? sizeBytes, SizeRange range)
    {
        // An unknown size never matches a specific range, and each range includes its lower bound:
        // 1,048,576 bytes counts as OneToTenMb, not UnderOneMb.
        if (sizeBytes is not { } size) return false;
        return range switch
        {
            SizeRange.UnderOneMb => size < OneMb,
            SizeRange.OneToTenMb => size >= OneMb && size < TenMb,
            SizeRange.TenToHundredMb => size >= TenMb && size < HundredMb,
            SizeRange.OverHundredMb => size >= HundredMb,
            _ => true
        };
    }
}
