using FenneRia.Common.Models.Sync;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Comparison;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using M365StandIn;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static FenneRia.Services.Services.Comparison.ComparisonOverallStatus;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's compare-and-reconcile and sync services as Program registers them, signed in to the
/// Microsoft 365 stand-in, over libraries written into the stand-in's tenant folder.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class CompareSyncTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    private static Task<ServiceProvider> SignedIn() => JobsTests.SignedIn(s =>
    {
        s.AddSingleton<IGraphDriveService, GraphDriveService>().AddSingleton<ChunkedUploadService>().AddSingleton<ITransferThrottle, TransferThrottle>();
        s.AddSingleton<IFileTransferService, FileTransferService>().AddSingleton<DownloadWorkListEnumerator>();
        s.AddSingleton<IComparisonHierarchyMaterializer, ComparisonHierarchyMaterializer>().AddSingleton<IHierarchyComparisonService, HierarchyComparisonService>();
        s.AddSingleton<IReconciliationPlanner, ReconciliationPlanner>().AddSingleton<IReconciliationValidator, ReconciliationValidator>();
        s.AddSingleton<IReconciliationExecutionService, ReconciliationExecutionService>().AddSingleton<IComparisonJobDispatcher, ComparisonJobDispatcher>();
        s.AddSingleton<IFileBrowsingService, FileBrowsingService>().AddSingleton<IWorkspaceTransferService, WorkspaceTransferService>().AddSingleton<IJobFactory, WorkspaceTransferJobFactory>();
        s.AddSingleton<ISyncRepository, SyncRepository>().AddSingleton<ILocalContentSearch, LocalContentSearch>();
        s.AddSingleton<ISyncExecutionService, SyncExecutionService>().AddSingleton<ISyncService, SyncService>().AddSingleton<IJobFactory, SyncJobFactory>();
    });

    private Library Library(string name, params (string Path, string Text)[] files)
    {
        foreach (var (path, text) in files)
        {
            var file = Path.Combine(fixture.TenantDir, "sites", "Sales", name, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, text);
        }
        return fixture.StandIn.Tenant.Libraries("Sales").Single(l => l.Name == name);
    }

    [Fact]
    public async Task Two_folders_compare_item_by_item_and_the_plan_copies_left_to_right_until_its_source_changes()
    {
        using var sp = await SignedIn();
        var lib = Library("Compared", ("Left/same.txt", "same"), ("Left/changed.txt", "old text"), ("Left/left-only.txt", "L"),
            ("Right/same.txt", "same"), ("Right/changed.txt", "new"), ("Right/right-only.txt", "R"));
        ComparisonRoot Root(string folder) => new(lib.DriveId, folder, folder, M365StandIn.Library.ItemId(folder));
        async Task<ComparisonResult> Compare() => await (await sp.GetRequiredService<IComparisonJobDispatcher>().QueueAsync(
            new ComparisonRequest(Root("Left"), Root("Right"), ComparisonProfile.Quick))).Completion;

        var result = await Compare();
        Assert.Equal(new Dictionary<string, ComparisonOverallStatus>
        {
            ["changed.txt"] = ContentDifferent, ["left-only.txt"] = LeftOnly, ["right-only.txt"] = RightOnly, ["same.txt"] = Equal,
        }, result.Rows.ToDictionary(r => r.RelativePath, r => r.Status));

        // The page plans every difference; updating the right side copies the left's items over and leaves the right-only one.
        var plan = sp.GetRequiredService<IReconciliationPlanner>().Build(Guid.NewGuid(),
            result.Rows.Where(r => ComparisonStatusFilters.IsDifference(r.Status)), ReconciliationPreset.UpdateRightFromLeft);
        Assert.Equal([("changed.txt", ReconciliationAction.Replace, ReconciliationDirection.LeftToRight),
            ("left-only.txt", ReconciliationAction.Copy, ReconciliationDirection.LeftToRight)], plan.Entries.Select(e => (e.Source!.Name, e.Action, e.Direction)).Order());
        var validator = sp.GetRequiredService<IReconciliationValidator>();
        var execution = sp.GetRequiredService<IReconciliationExecutionService>();
        // Replacing changed.txt overwrites the right's content, so the run waits for the user's confirmation.
        var unconfirmed = await execution.PrepareAsync(validator.Validate(plan, result.Rows, false), Root("Left"), Root("Right"), result.Rows, confirm: false);
        Assert.Equal((false, true), (unconfirmed.CanExecute, unconfirmed.RequiresConfirmation));
        var preview = await execution.PrepareAsync(validator.Validate(plan, result.Rows, false), Root("Left"), Root("Right"), result.Rows, confirm: true);
        foreach (var transfer in await execution.QueueAsync(preview))
            await transfer.Completion.WaitAsync(TimeSpan.FromMinutes(1));
        Assert.Equal(("old text", "L", "R"), (File.ReadAllText(lib.Full("Right/changed.txt")), File.ReadAllText(lib.Full("Right/left-only.txt")),
            File.ReadAllText(lib.Full("Right/right-only.txt"))));

        // Someone removes a planned source; once the left pane is refreshed, the plan no longer validates against a new comparison.
        await sp.GetRequiredService<IGraphDriveService>().DeleteItemAsync(lib.DriveId, M365StandIn.Library.ItemId("Left/left-only.txt"));
        await sp.GetRequiredService<IFileBrowsingService>().BrowseAsync(lib.DriveId, itemId: M365StandIn.Library.ItemId("Left"), forceRefresh: true);
        var current = (await Compare()).Rows;
        var revalidated = validator.Validate(plan, current, false);
        var gone = revalidated.Entries.Single(e => e.Source!.Name == "left-only.txt");
        Assert.Equal((ReconciliationValidationState.Blocked, "The aligned comparison row no longer exists."), (gone.ValidationState, gone.ValidationMessage));
        Assert.False((await execution.PrepareAsync(revalidated, Root("Left"), Root("Right"), current, confirm: false)).CanExecute);
    }

    [Fact]
    public async Task A_download_sync_brings_a_folder_down_then_only_what_changed_and_a_second_or_two_way_sync_needs_a_licence()
    {
        using var sp = await SignedIn();
        var lib = Library("Synced", ("Reports/a.txt", "alpha"), ("Reports/q/b.txt", "beta"), ("elsewhere.txt", "x"));
        var local = Directory.CreateTempSubdirectory("fenneria-sync-").FullName;
        var jobs = sp.GetRequiredService<IJobService>();
        var syncs = sp.GetRequiredService<ISyncService>();
        // A sync is made over an indexed library (the settings page and Connect pick indexed folders).
        async Task Indexed() => Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync((await sp.GetRequiredService<ISiteScanService>()
            .EnsureIndexAsync(new IndexScanRequest(lib.DriveId, ForceRefresh: true))).JobId));
        async Task Synced(string syncId) => Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync((await syncs.StartSyncAsync(syncId))!));
        await Indexed();

        var bothWays = Assert.Throws<LicenseRequiredException>(() =>
            syncs.CreateDefinition(lib.DriveId, M365StandIn.Library.ItemId("Reports"), "Reports", local, SyncDirection.Bidirectional, 0));
        Assert.Equal("The 'sync-bidirectional' feature requires a Pro license.", bothWays.Message);
        var sync = syncs.CreateDefinition(lib.DriveId, M365StandIn.Library.ItemId("Reports"), "Reports", local, SyncDirection.Down, 0);
        await Synced(sync.SyncId);
        Assert.Equal(["a.txt", "q/b.txt"], Directory.GetFiles(local, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(local, f).Replace('\\', '/')).Order());
        Assert.Equal(("alpha", "beta"), (File.ReadAllText(Path.Combine(local, "a.txt")), File.ReadAllText(Path.Combine(local, "q", "b.txt"))));

        var untouched = File.GetLastWriteTimeUtc(Path.Combine(local, "q", "b.txt"));
        File.WriteAllText(lib.Full("Reports/a.txt"), "alpha, second edition");
        await Indexed();
        await Synced(sync.SyncId);
        Assert.Equal("alpha, second edition", File.ReadAllText(Path.Combine(local, "a.txt")));
        Assert.Equal(untouched, File.GetLastWriteTimeUtc(Path.Combine(local, "q", "b.txt")));
        Assert.Equal(2, syncs.CountByState(sync.SyncId)[SyncItemState.Synced]);
        // Connect's content search reads inside the synced folder.
        Assert.Equal([Path.Combine(local, "a.txt")], (await sp.GetRequiredService<ILocalContentSearch>()
            .SearchAsync(local, "SECOND edition", 10, CancellationToken.None)).Select(h => h.FullPath));

        var second = Assert.Throws<LicenseRequiredException>(() => syncs.CreateDefinition(lib.DriveId, "", "", local + "-2", SyncDirection.Down, 0));
        Assert.Equal("The 'sync-multiple-folders' feature requires a Pro license.", second.Message);
        Directory.Delete(local, true);
    }
}
