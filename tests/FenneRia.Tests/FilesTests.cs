using System.Security.Cryptography;
using FenneRia.Models;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using M365StandIn;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph.Models;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's files slice: the services behind the file browser as Program registers them, signed
/// in to the Microsoft 365 stand-in, over libraries written into the stand-in's tenant folder.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class FilesTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    /// <summary>Signed in, with the files slice registered as Program registers it.</summary>
    private static Task<ServiceProvider> SignedIn() => JobsTests.SignedIn(Files);

    /// <summary>The files slice, registered as Program registers it.</summary>
    internal static void Files(IServiceCollection s)
    {
        s.AddSingleton<IFileBrowsingService, FileBrowsingService>();
        s.AddSingleton<IWorkspaceTransferService, WorkspaceTransferService>();
        s.AddSingleton<ITransferThrottle, TransferThrottle>();
        s.AddSingleton<IFileTransferService, FileTransferService>();
        s.AddSingleton<DownloadWorkListEnumerator>();
        s.AddSingleton<IGraphDriveService, GraphDriveService>();
        s.AddSingleton<ChunkedUploadService>();
        s.AddSingleton<IJobFactory, DownloadJobFactory>().AddSingleton<IJobFactory, UploadJobFactory>()
            .AddSingleton<IJobFactory, WorkspaceTransferJobFactory>();
    }

    /// <summary>Library <paramref name="name"/> of site Files, holding the given files.</summary>
    private Library Library(string name, params (string Path, string Text)[] files)
    {
        var dir = Directory.CreateDirectory(Path.Combine(fixture.TenantDir, "sites", "Files", name)).FullName;
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), text);
        }
        return fixture.StandIn.Tenant.Libraries("Files").Single(l => l.Name == name);
    }

    private static async Task<JobStatus> Finished(IServiceProvider sp, string jobId)
    {
        var jobs = sp.GetRequiredService<IJobService>();
        for (var i = 0; i < 600 && jobs.GetJobRecord(jobId)!.Status is not (JobStatus.Completed or JobStatus.Failed); i++)
            await Task.Delay(100);
        return jobs.GetJobRecord(jobId)!.Status;
    }

    [Fact]
    public async Task A_sites_libraries_and_every_page_of_a_folders_children_are_listed_and_the_listing_is_cached()
    {
        using var sp = await SignedIn();
        var many = Library("Listed", [.. Enumerable.Range(0, 205).Select(i => ($"Many/f{i:000}.txt", "x")), ("Deep/Sub/s.txt", "s")]);
        Library("Other");
        var tenant = fixture.StandIn.Tenant;
        var sites = sp.GetRequiredService<ISitesService>();
        sites.SyncUserSites([(tenant.SiteId("Files"), "Files", tenant.SiteUrl("Files"))], StandInFixture.User);

        var libraries = await sites.RefreshLibrariesAsync(tenant.SiteId("Files"));

        Assert.Superset(new HashSet<string> { "Listed", "Other" }, libraries.Select(l => l.LibraryName).ToHashSet());
        var browse = sp.GetRequiredService<IFileBrowsingService>();
        // 205 children are more than one page of Graph's listing.
        var listed = await browse.BrowseAsync(many.DriveId, itemId: M365StandIn.Library.ItemId("Many"));
        Assert.Equal((205, true, false), (listed.Items.Select(i => i.Name).Distinct().Count(), listed.IsCompleteListing, listed.FromCache));
        var again = await browse.BrowseAsync(many.DriveId, itemId: M365StandIn.Library.ItemId("Many"));
        Assert.Equal((205, true), (again.Items.Count, again.FromCache));

        // A path below the cached root that the index cannot resolve yet is listed from Graph,
        // and the root's cached children stay as they were.
        await browse.BrowseAsync(many.DriveId);
        var byPath = await browse.BrowseAsync(many.DriveId, path: "Deep/Sub");
        Assert.Equal(["s.txt"], byPath.Items.Select(i => i.Name));
        Assert.Equal(["Deep", "Many"], (await browse.BrowseAsync(many.DriveId)).Items.Select(i => i.Name).Order());
    }

    [Fact]
    public async Task An_items_details_and_its_inherited_permissions_are_read()
    {
        using var sp = await SignedIn();
        File.WriteAllText(Path.Combine(fixture.TenantDir, "sites", "Sales", "Documents", "Plan.txt"), "plan");
        var driveId = fixture.StandIn.Tenant.Libraries("Sales").Single().DriveId;
        var graph = sp.GetRequiredService<IGraphBrowsingService>();

        var item = await graph.GetItemAsync(driveId, M365StandIn.Library.ItemId("Plan.txt"));
        var grants = await graph.GetPermissionsAsync(driveId, item!.Id);

        Assert.Equal(("Plan.txt", 4L, false, "Megan Bowen"), (item.Name, item.Size, item.IsFolder, item.LastModifiedBy));
        Assert.Equal(["anonymous", "Megan Bowen", "Sales Members"],
            grants.Select(g => g.IsSharingLink ? g.LinkScope : g.GrantedTo).Order());
    }

    [Fact]
    public async Task A_folder_is_created_renamed_given_a_file_and_deleted_to_the_recycle_bin()
    {
        using var sp = await SignedIn();
        var lib = Library("Edited", ("memo.txt", "memo"));
        var drive = sp.GetRequiredService<IGraphDriveService>();

        var (createdId, _) = await drive.CreateChildItemAsync(lib.DriveId, "root", new DriveItem { Name = "Drafts", Folder = new Folder() });
        Assert.True(Directory.Exists(Path.Combine(lib.Dir, "Drafts")));
        var (renamedId, renamed) = await drive.RenameItemAsync(lib.DriveId, createdId, "Final");
        Assert.Equal(("Final", false), (renamed, Directory.Exists(Path.Combine(lib.Dir, "Drafts"))));
        await drive.MoveItemAsync(lib.DriveId, M365StandIn.Library.ItemId("memo.txt"), lib.DriveId, renamedId);
        Assert.Equal((true, false), (File.Exists(Path.Combine(lib.Dir, "Final", "memo.txt")), File.Exists(Path.Combine(lib.Dir, "memo.txt"))));
        await drive.DeleteItemAsync(lib.DriveId, renamedId);

        Assert.False(Directory.Exists(Path.Combine(lib.Dir, "Final")));
        Assert.Contains(fixture.StandIn.Tenant.RecycleBin("Files"), r => r.Library.Name == "Edited" && r.Path == "Final");
    }

    [Fact]
    public async Task A_folder_with_a_file_for_an_upload_session_is_uploaded_and_downloaded_back_byte_for_byte()
    {
        using var sp = await SignedIn();
        var lib = Library("Transfers");
        var local = Directory.CreateTempSubdirectory("fenneria-transfer-").FullName;
        var source = Directory.CreateDirectory(Path.Combine(local, "up", "Video", "raw")).Parent!.FullName;
        var bytes = RandomNumberGenerator.GetBytes(5 * 1024 * 1024 + 123);
        File.WriteAllBytes(Path.Combine(source, "raw", "clip.bin"), bytes);
        var transfers = sp.GetRequiredService<IFileTransferService>();

        var uploaded = new TaskCompletionSource<(int, int)>();
        var uploadJob = await transfers.StartUploadFolderAsync(lib.DriveId, "root", source, (ok, failed) => uploaded.TrySetResult((ok, failed)));
        Assert.Equal((1, 0), await uploaded.Task.WaitAsync(TimeSpan.FromMinutes(1)));
        Assert.Equal(JobStatus.Completed, await Finished(sp, uploadJob));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(lib.Dir, "Video", "raw", "clip.bin")));
        var remote = await sp.GetRequiredService<IGraphBrowsingService>().GetItemAsync(lib.DriveId, M365StandIn.Library.ItemId("Video/raw/clip.bin"));
        Assert.Equal(remote!.QuickXorHash, QuickXorHash.ComputeFile(Path.Combine(source, "raw", "clip.bin")));

        var downloaded = new TaskCompletionSource<(int, int)>();
        var folder = new DriveItemInfo { Id = M365StandIn.Library.ItemId("Video"), Name = "Video", IsFolder = true };
        var downloadJob = await transfers.StartDownloadAsync(lib.DriveId, [folder], false, null, Path.Combine(local, "down"),
            (ok, failed) => downloaded.TrySetResult((ok, failed)));
        Assert.Equal((1, 0), await downloaded.Task.WaitAsync(TimeSpan.FromMinutes(1)));
        Assert.Equal(JobStatus.Completed, await Finished(sp, downloadJob));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(local, "down", "Video", "raw", "clip.bin")));
        Directory.Delete(local, true);
    }

    [Fact]
    public async Task A_folder_is_copied_from_one_library_to_another_and_the_source_stays()
    {
        using var sp = await SignedIn();
        var from = Library("From", ("Specs/a.txt", "alpha"), ("Specs/deep/b.txt", "beta"));
        var to = Library("To");
        var workspace = sp.GetRequiredService<IWorkspaceTransferService>();

        var plan = await workspace.PlanAsync(new WorkspaceTransferRequest(
            [new WorkspaceTransferSource(from.DriveId, M365StandIn.Library.ItemId("Specs"), "Specs", true, 0, "Specs")],
            new WorkspaceTransferDestination(to.DriveId, "", "To"), WorkspaceTransferOperation.Copy, WorkspaceConflictStrategy.Ask));
        var result = await (await workspace.QueueAsync(plan)).Completion.WaitAsync(TimeSpan.FromMinutes(1));

        Assert.Equal((1, 0, 0), (result.Completed, result.Skipped, result.Failed));
        Assert.Equal(("alpha", "beta"), (File.ReadAllText(Path.Combine(to.Dir, "Specs", "a.txt")), File.ReadAllText(Path.Combine(to.Dir, "Specs", "deep", "b.txt"))));
        Assert.True(File.Exists(Path.Combine(from.Dir, "Specs", "deep", "b.txt")));

        // Copying it again with Replace overwrites what is there, so the plan waits for confirmation.
        var replace = await workspace.PlanAsync(plan.Request with { ConflictStrategy = WorkspaceConflictStrategy.Replace });
        Assert.Equal((false, true), (replace.CanExecute, replace.RequiresConfirmation));
    }
}
