using System.Text.Json.Nodes;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's jobs slice through JobService and the services as Program registers them, signed in
/// to the Microsoft 365 stand-in, over a library written into the stand-in's tenant folder.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class JobsTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    internal static async Task<ServiceProvider> SignedIn(Action<IServiceCollection>? more = null)
    {
        var sp = ServicesCoreTests.Services(more);
        var auth = sp.GetRequiredService<IAuthService>();
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(StandInFixture.TenantId,
            ServicesCoreTests.ClientId, "", StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(auth.CurrentTenant!.TenantId);
        return sp;
    }

    /// <summary>A new library of site Sales: two equal files, a nested folder, a name with a comma and quotes.</summary>
    private (string DriveId, string Dir) Library(string name)
    {
        var dir = Path.Combine(fixture.TenantDir, "sites", "Sales", name);
        foreach (var (path, size, fill) in new[] { ("Plans/2024/Q1.txt", 1000, 'a'), ("Plans/2024/Q1 copy.txt", 1000, 'a'),
                     ("Plans/notes.md", 300, 'n'), ("Budget, \"final\".csv", 2000, 'b') })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, path))!);
            File.WriteAllText(Path.Combine(dir, path), new string(fill, size));
        }
        return (fixture.StandIn.Tenant.Libraries("Sales").Single(l => l.Name == name).DriveId, dir);
    }

    /// <summary>The status of the drive's latest job of that type once it is <paramref name="expected"/>, or after a minute.</summary>
    private static async Task<JobStatus> Reaches(IServiceProvider sp, string driveId, JobType type, JobStatus expected)
    {
        var jobs = sp.GetRequiredService<IJobService>();
        var jobId = jobs.GetJobHistory(driveId, 1, type)[0].JobId;
        for (var i = 0; i < 600 && jobs.GetJobRecord(jobId)!.Status != expected; i++) await Task.Delay(100);
        return jobs.GetJobRecord(jobId)!.Status;
    }

    private static string PathOf(DriveItemInfo i) => i.ParentPath.Length == 0 ? i.Name : i.ParentPath + "/" + i.Name;

    [Fact]
    public async Task A_scan_indexes_the_library_and_a_later_scan_picks_up_an_added_file_through_delta()
    {
        using var sp = await SignedIn();
        var (driveId, dir) = Library("Scanned");
        var scans = sp.GetRequiredService<ISiteScanService>();
        var index = sp.GetRequiredService<IDriveIndexRepository>();

        Assert.Equal(ScanDispatchOutcome.Scanned, await scans.ScanLibraryAsync(driveId));
        Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Scan, JobStatus.Completed));

        var items = index.QueryItems(driveId).Where(i => i.Name != "root").ToDictionary(PathOf, i => (i.IsFolder, i.Size));
        Assert.Equal(new Dictionary<string, (bool, long)>
        {
            ["Plans"] = (true, 2300), ["Plans/2024"] = (true, 2000), ["Plans/2024/Q1.txt"] = (false, 1000),
            ["Plans/2024/Q1 copy.txt"] = (false, 1000), ["Plans/notes.md"] = (false, 300), ["Budget, \"final\".csv"] = (false, 2000),
        }, items);
        // The index is fresh, so another scan is not started.
        Assert.Equal(ScanDispatchOutcome.UpToDate, await scans.ScanLibraryAsync(driveId));

        File.WriteAllText(Path.Combine(dir, "Plans", "2024", "Q2.txt"), new string('q', 42));
        sp.GetRequiredService<ISettingsService>().Set("cacheTtlMinutes", "0");
        try
        {
            Assert.Equal(ScanDispatchOutcome.Scanned, await scans.ScanLibraryAsync(driveId));
            Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Scan, JobStatus.Completed));
        }
        finally { sp.GetRequiredService<ISettingsService>().Set("cacheTtlMinutes", "60"); }

        var added = index.QueryItems(driveId).Single(i => i.Name == "Q2.txt");
        Assert.Equal(("Plans/2024", 42L), (added.ParentPath, added.Size));
    }

    [Fact]
    public async Task Storage_analysis_reports_the_largest_folders_the_extensions_and_the_exact_duplicates()
    {
        using var sp = await SignedIn();
        var (driveId, _) = Library("Analysed");
        await sp.GetRequiredService<ISiteScanService>().ScanLibraryAsync(driveId);
        Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Scan, JobStatus.Completed));
        var analysis = sp.GetRequiredService<IAnalysisService>();

        Assert.Equal([("Plans", 2300L, 3), ("Plans/2024", 2000L, 2)],
            analysis.QueryLargestFolders(driveId).Where(f => f.Path.Length > 0).Select(f => (f.Path, f.TotalSize, f.FileCount)).Take(2));
        Assert.Equal([(".txt", 2, 2000L), (".csv", 1, 2000L), (".md", 1, 300L)],
            analysis.QueryExtensionBreakdown(driveId).Select(e => (e.Extension, e.Count, e.TotalSize)).OrderBy(e => e.Item1 == ".txt" ? 0 : 1).ThenBy(e => e.Item1));
        var duplicates = Assert.Single(analysis.QueryDuplicates(driveId));
        Assert.Equal((1000L, "Q1 copy.txt|Q1.txt"), (duplicates.Size, string.Join("|", duplicates.Files.Select(f => f.Name).Order())));
        Assert.Equal((4300L, 4), (analysis.QuerySummary(driveId).TotalSize, analysis.QuerySummary(driveId).FileCount));
    }

    [Fact]
    public async Task With_permissions_included_a_site_scan_records_the_grants_and_an_anyone_link_finding()
    {
        using var sp = await SignedIn();
        var dir = Directory.CreateDirectory(Path.Combine(fixture.TenantDir, "sites", "Legal", "Contracts")).FullName;
        File.WriteAllText(Path.Combine(dir, "NDA.docx"), "nda");
        var permissions = JsonNode.Parse(File.ReadAllText(fixture.StandIn.Tenant.PermissionsFile))!.AsObject();
        permissions["Legal/Contracts"] = JsonNode.Parse("""[ { "roles": [ "read" ], "link": "anonymous", "type": "view" } ]""");
        File.WriteAllText(fixture.StandIn.Tenant.PermissionsFile, permissions.ToJsonString());
        // The sign-in's site sync (004 TenantSessionCoordinator) stores the site and its URL.
        var site = (await sp.GetRequiredService<IGraphBrowsingService>().GetSitesForCurrentUserAsync()).Single(s => s.SiteName == "Legal");
        sp.GetRequiredService<ISitesService>().SyncUserSites([(site.SiteId, site.SiteName, site.SiteUrl)], StandInFixture.User);
        var settings = sp.GetRequiredService<ISettingsService>();
        var driveId = fixture.StandIn.Tenant.Libraries("Legal").Single().DriveId;

        settings.Set("includePermissions", "true");
        try
        {
            await sp.GetRequiredService<ISiteScanService>().ScanSitesAsync([site.SiteId], ScanDepth.Standard);
            Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Scan, JobStatus.Completed));
        }
        finally { settings.Set("includePermissions", "false"); }

        var nda = sp.GetRequiredService<IDriveIndexRepository>().QueryItems(driveId).Single(i => i.Name == "NDA.docx");
        Assert.Contains(sp.GetRequiredService<IPermissionGrantRepository>().QueryByDrive(driveId), g => g.ItemId == nda.Id);
        var finding = Assert.Single(sp.GetRequiredService<IExposureFindingRepository>().Query(), f => f.DriveId == driveId);
        Assert.Equal(("PROTECT-LINK-ANYONE", nda.Id, site.SiteId), (finding.RuleId, finding.ItemId, finding.SiteId));
    }

    [Fact]
    public async Task Exporting_the_library_listing_writes_one_csv_row_per_item_with_quoted_names()
    {
        using var sp = await SignedIn();
        var (driveId, _) = Library("Exported");
        var csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "listing.csv");

        Assert.Equal(ExportDispatchOutcome.Queued, await sp.GetRequiredService<IExportService>().QueueExportAsync(
            new ExportRequest { DriveId = driveId, DestPath = csv, FileName = "listing.csv" }));
        Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Export, JobStatus.Completed));

        var lines = File.ReadAllLines(csv);
        Assert.Equal("Name,Path,Type,Size,LastModified,LastModifiedBy,WebUrl", lines[0]);
        Assert.Equal(sp.GetRequiredService<IDriveIndexRepository>().QueryItems(driveId).Count(), lines.Length - 1);
        Assert.Contains(lines, l => l.StartsWith("\"Budget, \"\"final\"\".csv\",\"Budget, \"\"final\"\".csv\",file,2000,"));
        Assert.Contains(lines, l => l.StartsWith("Q1 copy.txt,Plans/2024/Q1 copy.txt,file,1000,"));
    }

    [Fact]
    public async Task A_running_job_is_cancelled_and_a_paused_scan_resumes_to_completion()
    {
        using var sp = await SignedIn();
        var (driveId, _) = Library("Paused");
        var jobs = sp.GetRequiredService<IJobService>();
        jobs.SetJobConcurrency(1);
        var blocker = new Blocker(driveId);
        var blockerId = (await jobs.QueueJobsAsync([blocker]))[0];
        await blocker.Started.Task;

        // The scan waits behind the running job, is paused there, and commits Paused once it is reached.
        Assert.Equal(ScanDispatchOutcome.Scanned, await sp.GetRequiredService<ISiteScanService>().ScanLibraryAsync(driveId));
        var scanId = jobs.GetJobHistory(driveId, 1, JobType.Scan)[0].JobId;
        Assert.True(await jobs.PauseJobByUserAsync(scanId));
        Assert.True(await jobs.CancelJobAsync(blockerId));
        Assert.Equal(JobStatus.Paused, await Reaches(sp, driveId, JobType.Scan, JobStatus.Paused));
        Assert.Equal(JobStatus.Cancelled, jobs.GetJobRecord(blockerId)!.Status);
        Assert.Empty(sp.GetRequiredService<IDriveIndexRepository>().QueryItems(driveId));

        Assert.Equal(scanId, (await jobs.ResumeJobAsync(scanId)).JobId);
        Assert.Equal(JobStatus.Completed, await Reaches(sp, driveId, JobType.Scan, JobStatus.Completed));
        Assert.Contains(sp.GetRequiredService<IDriveIndexRepository>().QueryItems(driveId), i => i.Name == "notes.md");
    }

    [Fact]
    public async Task A_job_left_running_when_the_process_stopped_is_offered_as_orphaned_on_the_next_start()
    {
        var (driveId, _) = Library("Orphaned");
        string jobId;
        using (var first = await SignedIn())
            jobId = await first.GetRequiredService<IJobService>().CreateJobAsync(JobType.Scan, driveId);

        var offered = new Offered();
        using var next = await SignedIn(s => s.AddSingleton<IOrphanRecoverySink>(offered));

        var orphan = Assert.Single(offered.Jobs, j => j.JobId == jobId);
        Assert.Equal(("Scan", driveId), (orphan.JobType, orphan.DriveId));
        var row = next.GetRequiredService<IJobService>().GetJobRecord(jobId)!;
        Assert.Equal((JobStatus.Paused, JobFailureReason.Orphaned), (row.Status, row.FailureReason));
    }

    /// <summary>A job that runs until it is cancelled.</summary>
    private sealed class Blocker(string driveId) : IJob
    {
        public TaskCompletionSource Started { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public JobType Type => JobType.Copy;
        public string? DriveId => driveId;
        public bool Silent => false;
        public JobProgressKind ProgressType => JobProgressKind.Indeterminate;
        public string ToRequestJson() => "{}";

        public async Task ExecuteAsync(IJobContext ctx, CancellationToken ct)
        {
            Started.SetResult();
            await Task.Delay(Timeout.Infinite, ct);
        }
    }

    /// <summary>The crash-recovery dialog's side (part 004): what it is offered.</summary>
    private sealed class Offered : IOrphanRecoverySink
    {
        public List<RecoveredJobInfo> Jobs { get; } = [];
        public void Publish(IReadOnlyList<RecoveredJobInfo> jobs) => Jobs.AddRange(jobs);
    }
}
