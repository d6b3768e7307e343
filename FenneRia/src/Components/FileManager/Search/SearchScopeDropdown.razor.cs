/*
 * Backs a dropdown where the user picks a search scope or reruns a recent search, writes that
 * choice into the shared SearchState and then raises OnClose. On initialization it loads the
 * recent searches for the current surface and collapses duplicates. Loading failures are logged
 * and leave an empty list. ActiveScope prefers an explicit override; otherwise it resolves a
 * default from AppState, except on the file browser surface, which falls back to CurrentFolder.
 * Each selection handler updates state first, then asks SearchState to run a search, filter the
 * current folder or open advanced search, and closes last.
 */
using Microsoft.AspNetCore.Components;
using FenneRia.Common.Models.Search;
using FenneRia.Services.Services.Search;
using FenneRia.State;

namespace FenneRia.Components.FileManager.Search;

/// <summary>
/// Search scope picker popover with recent searches.
/// </summary>
public partial class SearchScopeDropdown
{
    /// <summary>Fired when the dropdown should close.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    [Inject]
    private IFileManagerSearchService SearchService { get; set; } = default!;

    [Inject]
    private AppState AppState { get; set; } = default!;

    [Inject]
    private SearchState SearchState { get; set; } = default!;

    /// <summary>
    /// SelectedSites is listed with the others, but SelectScope ignores it, so it acts only as a
    /// disabled entry.
    /// </summary>
    private static readonly IReadOnlyList<SearchScope> ScopeOptions =
        [SearchScope.CurrentFolder, SearchScope.CurrentSite, SearchScope.CurrentLibrary, SearchScope.SelectedSites];

    private const int MaxRecentShown = 5;
    private IReadOnlyList<RecentSearch> _recents = Array.Empty<RecentSearch>();
    /// <summary>
    /// Starts true so the list reads as loading until OnInitializedAsync finishes; the finally
    /// block clears it on success and on failure alike.
    /// </summary>
    private bool _loadingRecents = true;

    private const string SelectedSitesDisabledReason = "Choose sites in Advanced Search";

    /// <summary>
    /// Example: with no override on a surface other than FileBrowser, the scope comes from
    /// SearchScopeResolver; on FileBrowser it is CurrentFolder.
    /// </summary>
    private SearchScope ActiveScope =>
        SearchState.ScopeOverride
        ?? (SearchState.Surface != SearchSurface.FileBrowser
            ? SearchScopeResolver.ResolveDefaultScope(AppState)
            : SearchScope.CurrentFolder);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            var recents = await SearchService.GetRecentSearchesAsync(SearchState.Surface);
            _recents = DedupeByEffectiveSearch(recents);
        }
        catch (Exception ex)
        {
            // Resets the list so a failed load shows no recents instead of leaving partial data
            // behind.
            _recents = Array.Empty<RecentSearch>();
            Serilog.Log.Warning(ex, "SearchScopeDropdown: failed to load recent searches for surface {Surface}", SearchState.Surface);
        }
        finally
        {
            _loadingRecents = false;
        }
    }

    /// <summary>
    /// Collapses rows sharing the same normalized query text and scope, keeping the first occurrence.
    /// </summary>
    private static IReadOnlyList<RecentSearch> DedupeByEffectiveSearch(IReadOnlyList<RecentSearch> source)
    {
        // Tuple keys compare by value, so "Report " and "report" with the same scope collapse,
        // while "report" under CurrentSite and under CurrentFolder stay as two rows. The first one
        // in the service's order wins.
        var seen = new HashSet<(string QueryText, SearchScope Scope)>();
        var deduped = new List<RecentSearch>(source.Count);
        foreach (var r in source)
        {
            var key = (NormalizeQueryText(r.Criteria.QueryText), r.Criteria.Scope);
            if (seen.Add(key))
            {
                deduped.Add(r);
            }
        }
        return deduped;
    }

    /// <summary>
    /// Null becomes empty, so recents with no text and the same scope share a key even when their
    /// structured filters differ.
    /// </summary>
    private static string NormalizeQueryText(string? queryText) =>
        (queryText ?? string.Empty).Trim().ToLowerInvariant();

    private static string DescribeRecent(RecentSearch recent)
    {
        var criteria = recent.Criteria;
        // Query text takes priority over filters and is shown trimmed with its original casing.
        if (!string.IsNullOrWhiteSpace(criteria.QueryText))
        {
            return criteria.QueryText.Trim();
        }

        var parts = new List<string>();
        if (criteria.FileTypes.Count > 0)
        {
            parts.Add(string.Join("/", criteria.FileTypes));
        }

        var size = DescribeSizeRange(criteria.MinSizeBytes, criteria.MaxSizeBytes);
        if (size is not null)
        {
            parts.Add(size);
        }

        var modified = DescribeDateRange("modified", criteria.ModifiedAfter, criteria.ModifiedBefore);
        if (modified is not null)
        {
            parts.Add(modified);
        }

        var created = DescribeDateRange("created", criteria.CreatedAfter, criteria.CreatedBefore);
        if (created is not null)
        {
            parts.Add(created);
        }

        if (!string.IsNullOrWhiteSpace(criteria.OwnerOrModifiedBy))
        {
            parts.Add("by " + criteria.OwnerOrModifiedBy);
        }

        if (!string.IsNullOrWhiteSpace(criteria.PathContains))
        {
            parts.Add("path contains \"" + criteria.PathContains + "\"");
        }

        if (criteria.LargeFilesOnly)
        {
            parts.Add("large files");
        }

        if (criteria.StaleFilesOnly)
        {
            parts.Add("stale files");
        }

        if (criteria.PossibleDuplicatesOnly)
        {
            parts.Add("possible duplicates");
        }

        if (criteria.EmptyFoldersOnly)
        {
            parts.Add("empty folders");
        }

        // Example: file types docx and pdf, a minimum size and LargeFilesOnly give "docx/pdf ·
        // larger than <size> · large files". Criteria that set only sites, libraries or include
        // flags fall back to "Filtered search".
        return parts.Count > 0 ? string.Join(" · ", parts) : "Filtered search";
    }

    /// <summary>Friendly byte-range fragment; null when neither bound is set.</summary>
    private static string? DescribeSizeRange(long? minBytes, long? maxBytes)
    {
        if (minBytes is null && maxBytes is null)
        {
            return null;
        }

        if (minBytes is not null && maxBytes is not null)
        {
            return Helpers.FileSizeFormatter.Format(minBytes) + "–" + Helpers.FileSizeFormatter.Format(maxBytes);
        }

        // At most one bound is set here, so the phrase follows whichever bound is present.
        return minBytes is not null
            ? "larger than " + Helpers.FileSizeFormatter.Format(minBytes)
            : "smaller than " + Helpers.FileSizeFormatter.Format(maxBytes);
    }

    /// <summary>
    /// Friendly date-range fragment (approximate "last N days" for a lower bound anchored
    /// near now); null when neither bound is set.
    /// </summary>
    private static string? DescribeDateRange(string label, DateTimeOffset? after, DateTimeOffset? before)
    {
        if (after is null && before is null)
        {
            return null;
        }

        if (after is not null && before is null)
        {
            // The age is rounded to whole days: 1.4 days becomes 1, "today"; 6.6 becomes 7, "last
            // 7 days"; 400 prints the date. A future bound gives a negative count and also reads
            // as "today".
            var days = (int)Math.Round((DateTimeOffset.UtcNow - after.Value).TotalDays);
            return days switch
            {
                <= 1 => label + " today",
                <= 7 => label + " last 7 days",
                <= 30 => label + " last 30 days",
                <= 366 => label + " last year",
                _ => $"{label} after {after.Value:MMM d, yyyy}"
            };
        }

        if (before is not null && after is null)
        {
            return $"{label} before {before.Value:MMM d, yyyy}";
        }

        // Both bounds are set here, so the null-forgiving operators cannot fail.
        return $"{label} {after!.Value:MMM d, yyyy}–{before!.Value:MMM d, yyyy}";
    }

    private async Task SelectScope(SearchScope scope)
    {
        // Returns without changing state or closing, so picking this entry does nothing; sites are
        // chosen in advanced search.
        if (scope == SearchScope.SelectedSites)
        {
            return;
        }

        SearchState.ScopeOverride = scope;

        // A search reruns only when there is query text; with an empty query the override is just
        // stored for the next search.
        if (!string.IsNullOrWhiteSpace(SearchState.Query))
        {
            if (SearchState.UsesCurrentFolderFilter)
            {
                SearchState.RequestCurrentFolderFilter();
            }
            else
            {
                SearchState.RequestSearch();
            }
        }

        await Close();
    }

    private async Task SelectRecent(RecentSearch recent)
    {
        // Structured-filter recents reopen the advanced search with the filters intact.
        if (HasStructuredFilters(recent.Criteria))
        {
            // The whole criteria object goes in as prefill, so every filter, scope and selection
            // carries over.
            SearchState.RequestAdvancedSearch(prefill: recent.Criteria);
        }
        else
        {
            // These are set before the request so the search that follows runs with the recent's
            // text, surface and scope.
            SearchState.Query = recent.Criteria.QueryText ?? string.Empty;
            SearchState.Surface = recent.Criteria.Surface;
            SearchState.ScopeOverride = recent.Criteria.Scope;

            if (SearchState.UsesCurrentFolderFilter)
            {
                SearchState.RequestCurrentFolderFilter();
            }
            else
            {
                SearchState.RequestSearch();
            }
        }

        await Close();
    }

    /// <summary>
    /// True when any setting differs from a plain text search, including folders or files being
    /// excluded and any selected site or library ids. Such recents go to advanced search, not a
    /// quick rerun.
    /// </summary>
    private static bool HasStructuredFilters(SearchCriteria c) =>
        c.FileTypes.Count > 0
        || c.MinSizeBytes is not null
        || c.MaxSizeBytes is not null
        || c.ModifiedAfter is not null
        || c.ModifiedBefore is not null
        || c.CreatedAfter is not null
        || c.CreatedBefore is not null
        || !string.IsNullOrWhiteSpace(c.OwnerOrModifiedBy)
        || !string.IsNullOrWhiteSpace(c.PathContains)
        || c.EmptyFoldersOnly
        || c.LargeFilesOnly
        || c.StaleFilesOnly
        || c.PossibleDuplicatesOnly
        || !c.IncludeFolders
        || !c.IncludeFiles
        || c.SelectedSiteIds.Count > 0
        || c.SelectedLibraryIds.Count > 0;

    private async Task SelectAdvanced()
    {
        // No prefill, so advanced search opens without criteria taken from this dropdown.
        SearchState.RequestAdvancedSearch();
        await Close();
    }

    /// <summary>
    /// Only raises the callback; the parent decides how the dropdown is hidden.
    /// </summary>
    private Task Close() => OnClose.InvokeAsync();
}
