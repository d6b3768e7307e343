using FenneRia.Common.Models.Search;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Search;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's search slice as the search box and the advanced search call it (part 004), over a site
/// of the Microsoft 365 stand-in whose two libraries a site scan has indexed.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class SearchTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    /// <summary>Signed in, with the search services as Program registers them.</summary>
    private static Task<ServiceProvider> SignedIn() => JobsTests.SignedIn(s => Search(s));

    /// <summary>The search services, registered as Program registers them.</summary>
    internal static IServiceCollection Search(IServiceCollection s) => s
        .AddSingleton<IRecycleBinItemsRepository, RecycleBinItemsRepository>().AddSingleton<IFileManagerSearchService, FileManagerSearchService>()
        .AddSingleton<ISearchResultsStore, SearchResultsStore>().AddSingleton<ISearchDispatcher, SearchDispatcher>();

    [Fact]
    public async Task A_search_over_the_scanned_index_finds_files_by_name_extension_size_and_modified_range()
    {
        using var sp = await SignedIn();
        var old = new DateTime(2019, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        foreach (var (path, size, modified) in new[] { ("Docs/Budget 2024.xlsx", 5000, DateTime.UtcNow), ("Docs/budget notes.txt", 100, DateTime.UtcNow),
                     ("Docs/Photos/trip.jpg", 20000, DateTime.UtcNow), ("Archive/Budget 2019.xlsx", 800, old), ("Archive/old.txt", 50, old) })
        {
            // The first path segment is the library, so Docs gets three files (one in the Photos
            // folder) and Archive gets two.
            var file = Path.Combine(fixture.TenantDir, "sites", "Records", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The size is a count of 'x' characters, and each is one byte in UTF-8, so 5000
            // characters index as SizeBytes 5000.
            File.WriteAllText(file, new string('x', size));
            // The time is set after the content is written, because writing the file again would
            // reset it. The Archive files carry the 2019 date that the modified-range search picks
            // out.
            File.SetLastWriteTimeUtc(file, modified);
        }
        var site = (await sp.GetRequiredService<IGraphBrowsingService>().GetSitesForCurrentUserAsync()).Single(s => s.SiteName == "Records");
        sp.GetRequiredService<ISitesService>().SyncUserSites([(site.SiteId, site.SiteName, site.SiteUrl)], StandInFixture.User);
        // Each library is scanned as a background job, so the loop below waits for every library's
        // latest scan job to complete.
        await sp.GetRequiredService<ISiteScanService>().ScanSitesAsync([site.SiteId], ScanDepth.Standard);
        var jobs = sp.GetRequiredService<IJobService>();
        var docs = fixture.StandIn.Tenant.Libraries("Records").Single(l => l.Name == "Docs").DriveId;
        foreach (var library in fixture.StandIn.Tenant.Libraries("Records"))
            for (var i = 0; i < 600 && jobs.GetJobHistory(library.DriveId, 1, JobType.Scan)[0].Status != JobStatus.Completed; i++) await Task.Delay(100);
        var dispatcher = sp.GetRequiredService<ISearchDispatcher>();

        // The search box in a library: answered inline.
        var inLibrary = await dispatcher.DispatchAsync(new SearchCriteria { QueryText = "BUDGET", Scope = SearchScope.CurrentLibrary },
            new SearchContext { CurrentSiteId = site.SiteId, CurrentDriveId = docs }, CancellationToken.None);
        Assert.False(inLibrary.IsBroadJob);
        // "BUDGET" matches both cases of "budget". The Archive copy stays out because the scope is
        // the current library, Docs. Order() makes the check independent of result order.
        Assert.Equal(["Budget 2024.xlsx", "budget notes.txt"], inLibrary.Result!.Items.Select(i => i.Name).Order());
        var hit = inLibrary.Result.Items.Single(i => i.Name == "Budget 2024.xlsx");
        Assert.Equal(("xlsx", 5000L, "Records / Docs"), (hit.Extension, hit.SizeBytes, hit.Location));

        // The advanced search over the site's two libraries: a background search job fills the store.
        async Task<string[]> Across(SearchCriteria criteria)
        {
            // This sets the scope on the caller's criteria object, so every call below searches
            // the selected site.
            criteria.Scope = SearchScope.SelectedSites;
            criteria.SelectedSiteIds = [site.SiteId];
            // The context is empty, so SelectedSiteIds alone says where to search.
            var dispatch = await dispatcher.DispatchAsync(criteria, new SearchContext(), CancellationToken.None);
            Assert.True(dispatch.IsBroadJob);
            var store = sp.GetRequiredService<ISearchResultsStore>();
            SearchResultSet? result = null;
            // TryGet stays false until the job has stored its result set, for at most 60 s. A
            // timeout leaves result null, and the next line throws.
            for (var i = 0; i < 600 && !store.TryGet(dispatch.SearchId, out result); i++) await Task.Delay(100);
            return result!.Items.Select(i => i.Name).Order().ToArray();
        }
        Assert.Equal(["Budget 2019.xlsx", "Budget 2024.xlsx"], await Across(new SearchCriteria { FileTypes = ["xlsx"] }));
        // The 1000–50000 byte range keeps 5000 and 20000 and drops 100, 800 and 50. Without
        // IncludeFolders = false, folders could also match.
        Assert.Equal(["Budget 2024.xlsx", "trip.jpg"], await Across(new SearchCriteria { IncludeFolders = false, MinSizeBytes = 1000, MaxSizeBytes = 50000 }));
        // The window runs from 2019-05-31 to 2019-06-02, so only the two Archive files fall inside
        // it.
        Assert.Equal(["Budget 2019.xlsx", "old.txt"], await Across(new SearchCriteria
        {
            IncludeFolders = false, ModifiedAfter = old.AddDays(-1), ModifiedBefore = old.AddDays(1),
        }));
    }

    [Fact]
    public async Task Recent_searches_are_kept_per_surface_newest_first_without_repeats()
    {
        // The first provider is disposed before the read-back, so the recents must come from
        // stored data, not memory.
        using (var first = await SignedIn())
        {
            var saving = first.GetRequiredService<IFileManagerSearchService>();
            await saving.SaveRecentSearchAsync(new SearchCriteria { QueryText = "budget", Scope = SearchScope.CurrentSite });
            await saving.SaveRecentSearchAsync(new SearchCriteria { FileTypes = ["pdf"], Scope = SearchScope.AllSites });
            // The repeat replaces the earlier entry rather than adding one, and becomes the
            // newest.
            await saving.SaveRecentSearchAsync(new SearchCriteria { QueryText = "budget", Scope = SearchScope.CurrentSite });
            // A search saved on the RecycleBin surface stays out of the Files list.
            await saving.SaveRecentSearchAsync(new SearchCriteria { QueryText = "deleted", Surface = SearchSurface.RecycleBin });
        }

        // A new start of the app reads them back.
        using var sp = await SignedIn();
        var search = sp.GetRequiredService<IFileManagerSearchService>();
        var recents = await search.GetRecentSearchesAsync(SearchSurface.Files);
        // Criteria with no query text get the label "Filtered search". The repeated "budget" now
        // comes before the pdf search.
        Assert.Equal(["budget", "Filtered search"], recents.Select(r => r.Label));
        Assert.Equal((SearchScope.AllSites, "pdf"), (recents[1].Criteria.Scope, recents[1].Criteria.FileTypes.Single()));
        Assert.Equal("deleted", Assert.Single(await search.GetRecentSearchesAsync(SearchSurface.RecycleBin)).Label);
    }
}
