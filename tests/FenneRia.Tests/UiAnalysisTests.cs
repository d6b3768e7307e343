using System.Text.Json.Nodes;
using FenneRia.Common.Models;
using FenneRia.Common.Models.Search;
using FenneRia.Components.FileManager.Search;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Comparison;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.State;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// The window's compare, recycle-bin and search jobs through the state and services their screens
/// join: the split view's compare command, the site tree's bin count, the search box's scope.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class UiAnalysisTests(TempDataRoot _, StandInFixture tenant) : IClassFixture<StandInFixture>
{
    private static readonly SiteWithAccess Site = new() { SiteId = "site-1", SiteName = "Team", SiteUrl = "https://contoso.example/sites/team" };
    private static readonly LibrarySummaryRowData Documents = new() { DriveId = "drive-1", DisplayName = "Documents" };

    /// <summary>
    /// auth and sessions are null!, so the commands these tests run must not reach them.
    /// </summary>
    private static (WorkspaceStore Store, AppState App) NewStore()
    {
        var app = new AppState();
        return (new WorkspaceStore(app, new SelectionState(), new WorkspaceRequestCoordinator(),
            new WorkspaceBrowseSnapshotCache(), auth: null!, sessions: null!), app);
    }

    [Fact]
    public async Task Compare_from_a_split_keeps_both_pane_roots_and_takes_only_its_own_sessions_results()
    {
        var (store, _) = NewStore();
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        await store.ExecuteAsync(new CreateWorkspaceSplit(WorkspaceSplitOrientation.Horizontal));
        // The right pane is focused, so the rail's library opens there.
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        // Each pane gets a distinct path so that the comparison's two roots can be told apart.
        await store.ExecuteAsync(new NavigateWorkspacePane(WorkspacePaneSide.Left, "Compare/Left", "l"));
        await store.ExecuteAsync(new NavigateWorkspacePane(WorkspacePaneSide.Right, "Compare/Right", "r"));
        var split = store.ActiveSplit!;
        await store.ExecuteAsync(new OpenWorkspaceComparison(split.Left, split.Right));
        var compare = store.ActiveComparison!;
        // Opening the comparison captures both panes' current paths.
        Assert.Equal(("Compare/Left", "Compare/Right"), (compare.Left.Navigation.CurrentPath, compare.Right.Navigation.CurrentPath));
        await store.ExecuteAsync(new NavigateWorkspacePane(WorkspacePaneSide.Left, "Compare", "c"));
        // Moving the left pane afterwards leaves the comparison's left root unchanged.
        Assert.Equal("Compare/Left", compare.Left.Navigation.CurrentPath);

        var result = new ComparisonResult([], ComparisonSummary.Empty, DateTimeOffset.UtcNow, IsPartial: false);
        // Results carrying a different session id are ignored, so LastCompletedUtc stays null.
        await store.ExecuteAsync(new SetWorkspaceComparisonResults(store.ActiveTab!.TabId, Guid.NewGuid(), result, compare.CriteriaRevision));
        Assert.Null(compare.LastCompletedUtc);
        // A matching session id and criteria revision are accepted, and the results are fresh.
        await store.ExecuteAsync(new SetWorkspaceComparisonResults(store.ActiveTab!.TabId, compare.SessionId, result, compare.CriteriaRevision));
        Assert.Equal((result.CompletedAtUtc, false), (compare.LastCompletedUtc, compare.ResultsAreStale));
        // Changing the profile marks the stored results stale rather than clearing them.
        await store.ExecuteAsync(new SetWorkspaceComparisonProfile(ComparisonProfileKind.StructureOnly));
        Assert.True(compare.ResultsAreStale);

        await store.ExecuteAsync(new CloseWorkspaceComparison());
        // Closing the comparison returns the tab to the split browse it came from.
        Assert.Equal(WorkspaceTabContentMode.SplitBrowse, store.ActiveTab!.ContentMode);
    }

    [Fact]
    public async Task The_site_trees_bin_count_follows_the_pages_listing_and_drops_as_items_are_restored_and_purged()
    {
        using var sp = ServicesCoreTests.Services(s =>
        {
            s.AddHttpClient<IRecycleBinService, RecycleBinService>();
            s.AddSingleton<IRecycleBinCacheService, RecycleBinCacheService>().AddSingleton<IRecycleBinRestoreService, RecycleBinRestoreService>();
            s.AddSingleton<IRecycleBinItemsRepository, RecycleBinItemsRepository>();
        });
        var auth = sp.GetRequiredService<IAuthService>();
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(StandInFixture.TenantId, ServicesCoreTests.ClientId, "",
            StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(StandInFixture.TenantId);
        var bin = sp.GetRequiredService<IRecycleBinService>();
        var sales = (await bin.GetAllSitesAsync()).Single(s => s.SiteName == "Sales");
        sp.GetRequiredService<ISiteRepository>().UpsertSites([(sales.SiteId, sales.SiteName, sales.SiteUrl)]);
        // Each bin item is a folder named by a new GUID holding the file, plus a sibling
        // "<id>.json" naming the library, path, deleter and deletion time in round-trip format.
        // The GUID is what restore and purge target.
        var ids = new[] { "keep.txt", "back.txt", "gone.txt" }.Select(name =>
        {
            var id = Guid.NewGuid().ToString();
            var dir = Path.Combine(tenant.TenantDir, "recycle", "Sales");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, id)).FullName, name), name);
            File.WriteAllText(Path.Combine(dir, id + ".json"), new JsonObject
            {
                ["library"] = "Documents", ["path"] = name, ["deletedBy"] = StandInFixture.User, ["deletedDateTime"] = DateTime.UtcNow.ToString("o"),
            }.ToJsonString());
            return id;
        }).ToArray();
        var sites = sp.GetRequiredService<ISitesService>();

        // As the bin page does once its listing is complete.
        var page = await bin.FetchFlatPageAsync(sales.SiteUrl, null, null, 500);
        // The count comes from this persisted result, not from the listing alone.
        sp.GetRequiredService<IRecycleBinCacheService>().PersistSiteResult(sales.SiteId, page.Items.Count, page.Items);
        Assert.Equal(3, sites.RecycleBinCount(sales.SiteId));

        var jobs = sp.GetRequiredService<IJobService>();
        var jobId = await sp.GetRequiredService<IRecycleBinRestoreService>().QueueRestoreAsync(
            sales.SiteId, sales.SiteUrl, sales.SiteName, [new RecycleRestoreTarget(ids[1], false, 0)]);
        // This waits at most 100 × 100 ms = 10 s for the restore job to leave the active list.
        for (var i = 0; i < 100 && jobs.GetActiveJobs().Any(j => j.JobId == jobId); i++) await Task.Delay(100);
        // Restoring one item takes the count from 3 to 2.
        Assert.Equal(2, sites.RecycleBinCount(sales.SiteId));
        await bin.PurgeItemsAsync(sales.SiteId, [ids[2]]);
        Assert.Equal(1, sites.RecycleBinCount(sales.SiteId));
        // Purging it again fails and leaves the count alone.
        await bin.PurgeItemsAsync(sales.SiteId, [ids[2]]);
        Assert.Equal(1, sites.RecycleBinCount(sales.SiteId));
        // Emptying succeeds with one item still in the bin.
        Assert.True(await bin.EmptyRecycleBinAsync(sales.SiteUrl));
    }

    [Fact]
    public async Task The_search_box_filters_the_open_folder_until_a_wider_scope_makes_enter_a_search()
    {
        var (store, app) = NewStore();
        var search = new SearchState();
        var searches = 0;
        search.OnSearchRequested += () => searches++;
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        // At a library's root the default scope is the library. Inside a folder it is that folder.
        Assert.Equal(SearchScope.CurrentLibrary, SearchScopeResolver.ResolveDefaultScope(app));
        await store.ExecuteAsync(new NavigateWorkspace("Specs", "s"));
        Assert.Equal(SearchScope.CurrentFolder, SearchScopeResolver.ResolveDefaultScope(app));

        search.Surface = SearchState.SurfaceForRoute("/");
        search.Query = "diagram";
        // With no scope override, the query filters the open folder instead of starting a search.
        Assert.True(search.UsesCurrentFolderFilter);
        // A wider scope ends the folder filter, so RequestSearch raises OnSearchRequested once.
        search.ScopeOverride = SearchScope.CurrentSite;
        Assert.False(search.UsesCurrentFolderFilter);
        search.RequestSearch();
        Assert.Equal((true, 1), (search.IsResultsActive, searches));

        // Clearing the box drops the results and the chosen scope; a blank Enter shows no results.
        search.Clear();
        // Clear resets ScopeOverride to null, so this blank request leaves the results inactive.
        search.RequestSearch();
        Assert.Equal((false, null), (search.IsResultsActive, search.ScopeOverride));
    }
}
