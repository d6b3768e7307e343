using FenneRia.Models;
using FenneRia.Services.Services.Messaging;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.State;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// The file jobs as the window joins them (part 004's pane transfer coordinator and jobs drawer
/// state over part 012's services), signed in to the Microsoft 365 stand-in.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class UiFilesTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    /// <summary>Signed in with the files slice, and the drawer's state fed from the message bus as in the app.</summary>
    private static async Task<ServiceProvider> SignedIn()
    {
        var sp = await JobsTests.SignedIn(s => { FilesTests.Files(s); s.AddSingleton<JobsState>(); });
        // Registers the bus subscribers found in JobProgressSubscriber's assembly. The drawer
        // assertions below depend on job messages reaching JobsState.
        sp.GetRequiredService<MessagingService>().Initialize(typeof(JobProgressSubscriber).Assembly);
        return sp;
    }

    /// <summary>Library <paramref name="name"/> of site Ui holding the given files, and a local folder of <paramref name="local"/> files.</summary>
    private (string DriveId, string Dir, string Local) Library(string name, int local, params string[] files)
    {
        var dir = Path.Combine(fixture.TenantDir, "sites", "Ui", name);
        // keep.txt is always written, so a library is created with at least one file even when no
        // files are given.
        foreach (var file in files.Append("keep.txt"))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file))!);
            File.WriteAllText(Path.Combine(dir, file), file);
        }
        // The local folder is named Up, so an upload to the root lands under Dir/Up, as checked
        // below.
        var folder = Directory.CreateDirectory(Path.Combine(fixture.TenantDir, "local", name, "Up")).FullName;
        for (var i = 0; i < local; i++) File.WriteAllText(Path.Combine(folder, $"f{i}.txt"), "x");
        return (fixture.StandIn.Tenant.Libraries("Ui").Single(l => l.Name == name).DriveId, dir, folder);
    }

    private static WorkspacePaneState Pane(string driveId, string path, string? itemId) => new()
    {
        Identity = new WorkspaceLocationKey("t", WorkspaceSurfaceKind.Files, "s", driveId, null, null),
        DriveId = driveId,
        Navigation = new WorkspaceNavigationState { CurrentPath = path, CurrentItemId = itemId },
    };

    private static async Task<T> Until<T>(Func<T?> read) where T : class
    {
        // Polls every 100 ms for at most 600 tries, about 60 seconds. If the value never appears,
        // the null is returned and the caller's assertion fails on it instead of waiting forever.
        for (var i = 0; i < 600 && read() is null; i++) await Task.Delay(100);
        return read()!;
    }

    [Fact]
    public async Task A_folder_upload_runs_in_the_jobs_drawer_and_lands_in_its_recent_list()
    {
        using var sp = await SignedIn();
        var (driveId, dir, local) = Library("Upload", 2);
        var drawer = sp.GetRequiredService<JobsState>();
        var started = new List<string>();
        drawer.JobStarted += job => started.Add(job.JobId);

        var jobId = await sp.GetRequiredService<IFileTransferService>().StartUploadFolderAsync(driveId, "root", local);

        var done = await Until(() => drawer.VisibleHistory.FirstOrDefault(j => j.JobId == jobId));
        Assert.Equal(("Upload", "Completed"), (done.JobType, done.Status));
        Assert.Contains(jobId, started);
        // f1.txt exists locally only because the folder was given two files, f0 and f1.
        Assert.True(File.Exists(Path.Combine(dir, "Up", "f1.txt")));
    }

    [Fact]
    public async Task A_move_between_panes_waits_for_confirmation_and_a_folder_moved_into_itself_fails_with_the_reason()
    {
        using var sp = await SignedIn();
        var (driveId, dir, _) = Library("Panes", 0, "Beta/data.csv");
        var panes = new WorkspaceTransferCoordinator(sp.GetRequiredService<IWorkspaceTransferService>());
        var root = Pane(driveId, "", null);
        var beta = Pane(driveId, "Beta", M365StandIn.Library.ItemId("Beta"));
        var betaFolder = new DriveItemInfo { Id = M365StandIn.Library.ItemId("Beta"), Name = "Beta", IsFolder = true };

        // Cut in Beta, pasted at the root: the plan waits only for the user's confirmation.
        panes.Stage(beta, [new DriveItemInfo { Id = M365StandIn.Library.ItemId("Beta/data.csv"), Name = "data.csv" }], WorkspaceTransferOperation.Move);
        await panes.PrepareAsync(root, fromDrag: false);
        // Nothing conflicts at the root, so the missing confirmation is the only thing that keeps
        // the plan from running.
        Assert.True(panes.DraftPlan is { CanExecute: false, RequiresConfirmation: true });
        await panes.ReplanAsync(WorkspaceConflictStrategy.Ask, confirmed: true);
        Assert.True(await panes.StartAsync());
        // LastResult is read only once IsRunning is false, so the finished run is checked rather
        // than an earlier result.
        Assert.Equal(1, (await Until(() => panes.IsRunning ? null : panes.LastResult)).Completed);
        Assert.Equal((true, false), (File.Exists(Path.Combine(dir, "data.csv")), File.Exists(Path.Combine(dir, "Beta", "data.csv"))));

        // Beta cut and pasted inside itself.
        panes.Stage(root, [betaFolder], WorkspaceTransferOperation.Move);
        await panes.PrepareAsync(beta, fromDrag: false);
        await panes.ReplanAsync(WorkspaceConflictStrategy.Ask, confirmed: true);
        Assert.True(await panes.StartAsync());
        // The same wait here ensures the refused run's result replaced the first move's result.
        var refused = await Until(() => panes.IsRunning ? null : panes.LastResult);
        Assert.Equal((0, 1), (refused.Completed, refused.Failed));
        Assert.Contains(refused.Errors, e => e.Contains("A folder cannot be moved into itself."));
        // The refused move leaves Beta where it was.
        Assert.True(Directory.Exists(Path.Combine(dir, "Beta")));
    }

    [Fact]
    public async Task A_job_cancelled_from_the_drawer_shows_cancelled_there_and_first_on_the_history_page()
    {
        using var sp = await SignedIn();
        // Three hundred local files give the upload enough work that it is still running when the
        // cancel arrives.
        var (driveId, _, local) = Library("Cancel", 300);
        var jobs = sp.GetRequiredService<IJobService>();
        var drawer = sp.GetRequiredService<JobsState>();

        var jobId = await sp.GetRequiredService<IFileTransferService>().StartUploadFolderAsync(driveId, "root", local);
        Assert.True(await jobs.CancelJobAsync(jobId));

        var row = await Until(() => drawer.VisibleHistory.FirstOrDefault(j => j.JobId == jobId));
        Assert.Equal("Cancelled", row.Status);
        var history = jobs.GetAllJobHistory(100);
        // The cancelled job must be the first entry of the history list.
        Assert.Equal((jobId, JobStatus.Cancelled), (history[0].JobId, history[0].Status));
    }
}
