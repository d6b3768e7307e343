using System.Text.Json.Nodes;
using Dapper;
using FenneRia.Common.Models;
using FenneRia.Integration.Graph.Auth;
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
/// Part 012's recycle bin, tenant database move, updates and retention through the services as
/// Program registers them, against the Microsoft 365 stand-in.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class MaintenanceTests(TempDataRoot data, StandInFixture tenant) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// Every test builds its own provider over the shared registrations. `more` runs after them, so
    /// a test can add configuration, as the update test does with UpdateOptions.
    /// </summary>
    private static ServiceProvider Services(Action<IServiceCollection>? more = null) => ServicesCoreTests.Services(s =>
    {
        // Both token interfaces resolve through AuthService rather than through registrations of
        // their own. The recycle-bin HTTP client therefore gets its tokens from the session that
        // SignInAsync activates.
        s.AddSingleton<IGraphAccessTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        s.AddSingleton<IResourceScopedTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        s.AddHttpClient<IRecycleBinService, RecycleBinService>();
        s.AddSingleton<IRecycleBinCacheService, RecycleBinCacheService>().AddSingleton<IRecycleBinRestoreService, RecycleBinRestoreService>();
        s.AddSingleton<IRecycleBinSnapshotRepository, RecycleBinSnapshotRepository>().AddSingleton<IRecycleBinItemsRepository, RecycleBinItemsRepository>();
        // The concrete type is registered once and the interface forwards to it, so both lookups
        // return the same instance. UpdateService on the next line follows the same pattern.
        s.AddSingleton<TenantDbMigrationService>().AddSingleton<ITenantDbMigrationService>(sp => sp.GetRequiredService<TenantDbMigrationService>());
        s.AddSingleton<IUpdateClient, UpdateClient>().AddSingleton<UpdateService>().AddSingleton<IUpdateService>(sp => sp.GetRequiredService<UpdateService>());
        more?.Invoke(s);
    });

    private static async Task SignInAsync(ServiceProvider sp)
    {
        var auth = sp.GetRequiredService<IAuthService>();
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(StandInFixture.TenantId, ServicesCoreTests.ClientId, "",
            StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(StandInFixture.TenantId);
    }

    /// <summary>A deleted item in the stand-in's recycle folder of site Sales, library Documents.</summary>
    private string Deleted(string path, int minutesAgo)
    {
        // A new GUID for each item keeps entries apart. The id is both the item's folder name and
        // the name of its JSON sidecar.
        var id = Guid.NewGuid().ToString();
        var bin = Path.Combine(tenant.TenantDir, "recycle", "Sales");
        // The item's content is a file named after the last path segment, and its text is the
        // original path. The restore check later reads that text back from the restored file.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(bin, id)).FullName, Path.GetFileName(path)), path);
        // The sidecar holds the metadata the bin listing reports. deletedDateTime is written in
        // round-trip "o" format, minutesAgo in the past, and the date filter below depends on it.
        File.WriteAllText(Path.Combine(bin, id + ".json"), new JsonObject
        {
            ["library"] = "Documents", ["path"] = path, ["deletedBy"] = StandInFixture.User,
            ["deletedDateTime"] = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("o"),
        }.ToJsonString());
        return id;
    }

    [Fact]
    public async Task A_sites_recycle_bin_lists_what_was_deleted_and_restores_purges_and_empties_it()
    {
        using var sp = Services();
        await SignInAsync(sp);
        var bin = sp.GetRequiredService<IRecycleBinService>();
        // As the site list does: the tenant's sites go into the local site list.
        var sales = (await bin.GetAllSitesAsync()).Single(s => s.SiteName == "Sales");
        sp.GetRequiredService<ISiteRepository>().UpsertSites([(sales.SiteId, sales.SiteName, sales.SiteUrl)]);
        // Creates the Reports folder in the library so the restored q1.txt has its original parent
        // folder to go back into.
        Directory.CreateDirectory(Path.Combine(tenant.TenantDir, "sites", "Sales", "Documents", "Reports"));
        var report = Deleted("Reports/q1.txt", minutesAgo: 1);
        var old = Deleted("old.txt", minutesAgo: 20);
        Deleted("draft.txt", minutesAgo: 30);

        // A page size of 2 over three items splits them. The first page returns two items and a
        // continuation, and the second page returns the last item with Done set.
        var first = await bin.FetchFlatPageAsync(sales.SiteUrl, null, null, pageSize: 2);
        var rest = await bin.FetchFlatPageAsync(sales.SiteUrl, null, null, 2, first.Continuation);
        Assert.Equal((false, true, sales.SiteId), (first.Done, rest.Done, first.SiteId));
        // The listing comes back most recently deleted first: 1, 20, then 30 minutes ago.
        Assert.Equal(["q1.txt", "old.txt", "draft.txt"], first.Items.Concat(rest.Items).Select(i => i.Name));
        Assert.Equal(("sites/Sales/Documents/Reports", StandInFixture.User), (first.Items[0].DirName, first.Items[0].DeletedBy));
        // A start ten minutes ago keeps only the item deleted one minute ago. The items deleted 20
        // and 30 minutes ago fall before it.
        var recent = await bin.FetchFlatPageAsync(sales.SiteUrl, DateTime.UtcNow.AddMinutes(-10), null, 500);
        Assert.Equal("q1.txt", Assert.Single(recent.Items).Name);

        var jobs = sp.GetRequiredService<IJobService>();
        var jobId = await sp.GetRequiredService<IRecycleBinRestoreService>().QueueRestoreAsync(
            sales.SiteId, sales.SiteUrl, sales.SiteName, [new RecycleRestoreTarget(report, false, 3)]);
        // Polls up to 100 times at 100 ms, about 10 seconds, until the job leaves the active list.
        // Job status is not asserted, so a slow or failed restore shows up as the file check
        // failing.
        for (var i = 0; i < 100 && jobs.GetActiveJobs().Any(j => j.JobId == jobId); i++) await Task.Delay(100);
        Assert.Equal("Reports/q1.txt", File.ReadAllText(Path.Combine(tenant.TenantDir, "sites", "Sales", "Documents", "Reports", "q1.txt")));

        var purged = await bin.PurgeItemsAsync(sales.SiteId, [old]);
        Assert.Equal((1, 0), (purged.ItemsPurged, purged.ItemsFailed));
        // Gone for good: a second purge is refused with SharePoint's message.
        var again = await bin.PurgeItemsAsync(sales.SiteId, [old]);
        Assert.Equal((0, 1), (again.ItemsPurged, again.ItemsFailed));
        Assert.Contains("does not exist", again.ErrorMessage);

        // Empties the bin, which still holds draft.txt. Both the item folder and its sidecar must
        // go, so the recycle folder ends with no entries at all.
        Assert.True(await bin.EmptyRecycleBinAsync(sales.SiteUrl));
        Assert.Empty((await bin.FetchFlatPageAsync(sales.SiteUrl, null, null, 500)).Items);
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(tenant.TenantDir, "recycle", "Sales")));
    }

    [Fact]
    public async Task Moving_the_tenant_database_keeps_its_rows_and_a_rejected_destination_is_reported()
    {
        string jobId;
        using (var before = Services())
        {
            await SignInAsync(before);
            // This provider creates the job and is disposed before the move. The row can only be
            // read again if the move carried the database file with it.
            jobId = before.GetRequiredService<IJobRepository>().CreateJob(JobType.Export, "drive-1");
        }

        // The next start moves the folder before signing in, as the sign-in screen does.
        var destination = Directory.CreateTempSubdirectory("tenant-dbs-").FullName;
        using var sp = Services();
        var migration = sp.GetRequiredService<ITenantDbMigrationService>();
        await migration.ExecuteAsync(destination);
        await SignInAsync(sp);

        Assert.Equal(destination, sp.GetRequiredService<ISettingsService>().ResolveTenantDbBasePath());
        Assert.Equal(JobType.Export, sp.GetRequiredService<IJobRepository>().GetJobRecord(jobId).JobType);
        Assert.True(File.Exists(Path.Combine(destination, StandInFixture.TenantId, DbConnectionFactory.TenantDbFileName)));
        // The tenant's folder under the default root no longer exists, so the database was moved
        // rather than copied.
        Assert.False(Directory.Exists(Path.Combine(data.Root, "tenants", StandInFixture.TenantId)));

        // The sign-in screen stores the refusal's message, which Settings then shows.
        var inside = Path.Combine(destination, StandInFixture.TenantId);
        // A destination inside the current folder throws instead of moving. Its message is what
        // the assertion checks for.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => migration.ExecuteAsync(inside));
        Assert.Contains("inside the current database folder", refused.Message);

        // Back to the default folder, which is stored as no override.
        await migration.ExecuteAsync(Path.Combine(data.Root, "tenants"));
        Assert.False(sp.GetRequiredService<ISettingsService>().IsTenantDbPathCustom());
    }

    [Theory]
    [InlineData(null)]          // the shipped settings: no update server
    [InlineData("releases")]    // a feed: Velopack's own installation check
    public async Task An_update_check_on_this_build_says_it_is_not_installed(string? feed)
    {
        Velopack.VelopackApp.Build().Run();   // as Program.Main does first
        // With a feed name, the feed is a real folder under the data root. The check then reaches
        // Velopack's own installation test instead of stopping for lack of an update server.
        var folder = feed is null ? "" : Directory.CreateDirectory(Path.Combine(data.Root, feed)).FullName;
        using var sp = Services(s => s.Configure<UpdateOptions>(o => o.FeedUrl = folder));
        var updates = sp.GetRequiredService<IUpdateService>();

        // The test host is not an installed build, so both cases return no update and report the
        // not-installed state.
        Assert.Null(await updates.CheckForUpdatesAsync());

        Assert.False(updates.IsInstalled);
        Assert.Equal(UpdatePhase.NotApplicable, updates.CurrentState.Phase);
        Assert.Contains("not installed", updates.CurrentState.Message);
    }

    [Fact]
    public async Task Retention_removes_job_rows_older_than_its_setting_and_keeps_newer_ones()
    {
        using var sp = Services();
        await SignInAsync(sp);
        var jobs = sp.GetRequiredService<IJobRepository>();
        var (oldJob, newJob) = (jobs.CreateJob(JobType.Export, "drive-1"), jobs.CreateJob(JobType.Export, "drive-1"));
        // Both jobs are completed first, so their CompletedAt is set. Only that column is changed
        // afterwards.
        jobs.UpdateJobStatus(oldJob, JobStatus.Completed);
        jobs.UpdateJobStatus(newJob, JobStatus.Completed);
        // The old job's CompletedAt is rewritten directly to 31 days ago. That age must exceed the
        // retention setting for the purge to remove the row, while the new job keeps its current
        // completion time.
        sp.GetRequiredService<DbConnectionFactory>().ExecuteWrite(c => c.Execute(
            "UPDATE Jobs SET CompletedAt = @At WHERE JobId = @Id", new { At = DateTime.UtcNow.AddDays(-31).ToString("o"), Id = oldJob }));

        sp.GetRequiredService<DataRetentionService>().PurgeExpiredData();

        Assert.Null(jobs.GetJobRecord(oldJob));
        Assert.NotNull(jobs.GetJobRecord(newJob));
    }
}
