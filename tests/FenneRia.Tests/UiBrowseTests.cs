using FenneRia.Components.FileBrowser;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.State;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Issue 15's browse jobs from the window: the scope rail's pins and site groups, a file's preview,
/// and the tab and view shortcuts, through the services and state the screens use.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class UiBrowseTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    [Fact]
    public async Task A_pinned_site_leads_the_rail_until_unpinned_and_a_group_keeps_one_name_and_shows_its_members()
    {
        // Group services are added, and SiteGroupRepository and its interface share one instance.
        using var sp = await JobsTests.SignedIn(s => s.AddSingleton<SiteGroupRepository>()
            .AddSingleton<ISiteGroupRepository>(p => p.GetRequiredService<SiteGroupRepository>())
            .AddSingleton<ISiteGroupService, SiteGroupService>().AddSingleton<SiteGroupsState>());
        var sites = sp.GetRequiredService<ISitesService>();
        sites.SyncUserSites([("s-eng", "Engineering", "https://x/sites/Engineering"), ("s-hr", "HR", "https://x/sites/HR")], StandInFixture.User);

        Assert.True(await sites.PinAsync("s-hr"));
        Assert.Equal(["s-hr"], sites.PinnedSites.Select(s => s.SiteId));
        Assert.True(await sites.UnpinAsync("s-hr"));
        Assert.Empty(sites.PinnedSites);

        var groups = sp.GetRequiredService<ISiteGroupService>();
        var id = groups.Create("Key sites");
        Assert.True(id > 0);
        // Settings shows "Create failed (name may already exist)." for these.
        Assert.Equal(0, groups.Create("Key sites"));
        Assert.Equal(0, groups.Create(new string('x', groups.MaxNameLength + 1)));
        Assert.True(await groups.AddMemberAsync(id, "site", "s-eng", null!) > 0);
        var rail = sp.GetRequiredService<SiteGroupsState>();
        // The rail state picks up new groups and members only when reloaded.
        await rail.ReloadAsync();
        Assert.Equal(("Key sites", "s-eng"), (rail.Groups.Single().Name, rail.Groups.Single().Members.Single().SiteId));
    }

    [Fact]
    public async Task A_text_file_previews_its_content_an_image_its_thumbnail_and_a_folder_nothing()
    {
        using var sp = await JobsTests.SignedIn(FilesTests.Files);
        var dir = Path.Combine(fixture.TenantDir, "sites", "Sales", "Documents", "Preview");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "line one\nline two");
        File.WriteAllBytes(Path.Combine(dir, "photo.png"), [0x89, (byte)'P', (byte)'N', (byte)'G']);
        var driveId = fixture.StandIn.Tenant.Libraries("Sales").Single(l => l.Name == "Documents").DriveId;
        var drive = sp.GetRequiredService<IGraphDriveService>();
        // Item ids derive from the path within the library, so they point at the files written
        // above.
        var text = new DriveItemInfo { Name = "notes.txt", Id = M365StandIn.Library.ItemId("Preview/notes.txt"), DriveId = driveId };
        var image = new DriveItemInfo { Name = "photo.png", Id = M365StandIn.Library.ItemId("Preview/photo.png"), DriveId = driveId };

        // A folder counts as Unsupported whatever its name.
        Assert.Equal(FilePreviewModal.PreviewKind.Unsupported, FilePreviewModal.KindFor(new DriveItemInfo { Name = "Preview", IsFolder = true }));
        Assert.Equal(FilePreviewModal.PreviewKind.Text, FilePreviewModal.KindFor(text));
        using (var reader = new StreamReader(await drive.GetItemContentAsync(driveId, text.Id, CancellationToken.None)))
            Assert.Equal("line one\nline two", await reader.ReadToEndAsync());
        Assert.Equal(FilePreviewModal.PreviewKind.Image, FilePreviewModal.KindFor(image));
        // The image gets thumbnail URLs, while the text file gets null.
        Assert.EndsWith("/large/content", (await drive.GetThumbnailUrlsAsync(driveId, image.Id, CancellationToken.None))?.large);
        Assert.Null(await drive.GetThumbnailUrlsAsync(driveId, text.Id, CancellationToken.None));
    }

    [Fact]
    public void Every_shortcut_raises_its_own_event_and_the_view_keys_follow_the_toolbar_hints()
    {
        var shortcuts = new KeyboardShortcutsService();
        var raised = new List<string>();
        // Every public event gets a handler that records its name.
        foreach (var e in typeof(KeyboardShortcutsService).GetEvents())
            e.AddEventHandler(shortcuts, new Action(() => raised.Add(e.Name)));

        foreach (var shortcut in shortcuts.All)
            shortcuts.Dispatch(shortcut.Id);

        // The distinct count matching the shortcut count means no two shortcuts share an event.
        // The total matching the event count checks that no event fired extra or not at all.
        Assert.Equal(shortcuts.All.Count, raised.Distinct().Count());
        Assert.Equal(typeof(KeyboardShortcutsService).GetEvents().Length, raised.Count);
        // WorkspaceToolbar titles each view button "{mode} view (Ctrl+n)".
        foreach (var mode in Enum.GetValues<FileViewMode>())
            Assert.Contains(new KeyboardShortcut($"workspace.{mode.ToString().ToLowerInvariant()}-view", $"Ctrl+{(int)mode + 1}"), shortcuts.All);
    }
}
