using FenneRia.Models;
using FenneRia.State;
using Xunit;

namespace FenneRia.Tests;

public class WorkspaceStoreTests
{
    // As Program registers it. The store is not initialized here, so it neither reads the tenant
    // from the auth service nor saves the session.
    private static (WorkspaceStore Store, AppState App, List<string> Routes) NewStore()
    {
        var app = new AppState();
        var store = new WorkspaceStore(app, new SelectionState(), new WorkspaceRequestCoordinator(),
            new WorkspaceBrowseSnapshotCache(), auth: null!, sessions: null!);
        var routes = new List<string>();
        store.NavigationRequested += routes.Add;
        return (store, app, routes);
    }

    private static readonly SiteWithAccess Site = new() { SiteId = "site-1", SiteName = "Team", SiteUrl = "https://contoso.example/sites/team" };
    private static readonly LibrarySummaryRowData Documents = new() { DriveId = "drive-1", DisplayName = "Documents" };

    [Fact]
    public async Task BackAndForward_WalkTheTabsHistory_AndANewFolderDropsTheForwardSteps()
    {
        var (store, app, _) = NewStore();
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        await store.ExecuteAsync(new NavigateWorkspace("A", "a"));
        await store.ExecuteAsync(new NavigateWorkspace("A/B", "b"));

        await store.ExecuteAsync(new NavigateWorkspaceBack());
        await store.ExecuteAsync(new NavigateWorkspaceBack());
        // Two steps back from A/B reach the library root, where the current path is null.
        Assert.Null(app.CurrentPath);
        Assert.False(store.CanGoBack);
        await store.ExecuteAsync(new NavigateWorkspaceForward());
        Assert.Equal(("A", "a"), (app.CurrentPath, app.CurrentItemId));
        Assert.True(store.CanGoForward);

        // Navigating from A to A/C drops the forward step to A/B.
        await store.ExecuteAsync(new NavigateWorkspace("A/C", "c"));
        Assert.False(store.CanGoForward);
        await store.ExecuteAsync(new NavigateWorkspaceBack());
        Assert.Equal("A", store.ActiveTab!.Navigation.CurrentPath);

        // Opening the library again focuses its tab rather than adding one.
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        Assert.Single(store.State.Tabs);
        Assert.Equal("drive-1", app.CurrentLibrary?.DriveId);
    }

    [Fact]
    public async Task ClosingTheActiveTab_ActivatesItsNeighbour_AndReopenPutsItBack()
    {
        var (store, app, routes) = NewStore();
        await store.ExecuteAsync(new OpenLibraryWorkspace(Site, Documents));
        var files = store.ActiveTab!;
        await store.ExecuteAsync(new OpenRecycleBinWorkspace(Site));
        var bin = store.ActiveTab!;
        Assert.Equal("/recycle-bin", routes[^1]);
        // Moving the bin tab to index 0 leaves the files tab as its only neighbour. It also sets
        // the position that the reopen below must restore.
        await store.ExecuteAsync(new MoveWorkspaceTab(bin.TabId, 0));

        await store.ExecuteAsync(new CloseWorkspaceTab(bin.TabId));
        Assert.Equal(files.TabId, store.State.ActiveTabId);
        Assert.Equal("/explore", routes[^1]);
        Assert.Equal("drive-1", app.CurrentLibrary?.DriveId);

        await store.ExecuteAsync(new ReopenClosedWorkspaceTab());
        // The reopened tab goes back to its former index, not to the end.
        Assert.Equal([bin.TabId, files.TabId], store.State.Tabs.Select(tab => tab.TabId));
        Assert.Same(bin, store.ActiveTab);
        Assert.Equal("/recycle-bin", routes[^1]);
        // Reopening takes the tab off the recently closed list.
        Assert.Empty(store.State.RecentlyClosed);

        await store.ExecuteAsync(new CloseOtherWorkspaceTabs(files.TabId));
        await store.ExecuteAsync(new CloseWorkspaceTab(files.TabId));
        Assert.Null(store.ActiveTab);
        // CloseOther closes the bin tab, then the files tab is closed, so both are remembered.
        Assert.Equal(2, store.State.RecentlyClosed.Count);
    }
}
