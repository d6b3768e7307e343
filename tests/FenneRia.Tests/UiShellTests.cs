using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Feedback;
using FenneRia.Services.Services.Observability;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.Services.Services.Time;
using FenneRia.Services.Services.Workspace;
using FenneRia.State;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// The shell's jobs (issue 15): sign-in with the tenant named by its domain, the crash-recovery
/// prompt after a run that stopped mid-job, and the crash prompt of the next start.
/// </summary>
[Collection(nameof(TempDataRoot))]
public class UiShellTests(TempDataRoot data, StandInFixture _) : IClassFixture<StandInFixture>
{
    private const string Domain = "fenneria-test.onmicrosoft.com";

    [Fact]
    public async Task A_domain_typed_as_tenant_id_signs_in_under_the_tenant_guid_the_token_carries()
    {
        using var sp = ServicesCoreTests.Services();
        var auth = sp.GetRequiredService<IAuthService>();

        // The sign-in card, then the "Add tenant" form.
        await auth.LoginAsServiceAccountAsync(Domain, ServicesCoreTests.ClientId, "", StandInFixture.User, StandInFixture.Password);
        // The tenant id passed here comes from the first sign-in, which already holds the GUID
        // rather than the domain.
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(auth.CurrentTenant!.TenantId);
        var added = await auth.PrepareServiceAccountLoginAsync(Domain, ServicesCoreTests.ClientId, "",
            StandInFixture.User, StandInFixture.Password, CancellationToken.None);

        // The active session and the prepared one are both keyed by the GUID from the token, not
        // by the domain that was typed.
        Assert.Equal((StandInFixture.TenantId, StandInFixture.TenantId), (auth.CurrentTenant.TenantId, added.Tenant.TenantId));
        // The tenant's database is stored under a folder named by that GUID.
        Assert.True(File.Exists(Path.Combine(data.Root, "tenants", StandInFixture.TenantId, DbConnectionFactory.TenantDbFileName)));
    }

    [Fact]
    public async Task A_job_left_running_is_offered_by_the_recovery_dialog_after_the_next_sign_in()
    {
        string jobId;
        // The job is created and the provider disposed without finishing it, which leaves the job
        // running.
        using (var before = await JobsTests.SignedIn())
            jobId = await before.GetRequiredService<IJobService>().CreateJobAsync(JobType.Scan, "drive-left-running");

        // A fresh provider models the next start of the app over the same data root.
        using var sp = ServicesCoreTests.Services(Shell);
        var auth = sp.GetRequiredService<IAuthService>();
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(StandInFixture.TenantId,
            ServicesCoreTests.ClientId, "", StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        try
        {
            await sp.GetRequiredService<TenantSessionCoordinator>().InitializeStartupSessionAsync();

            Assert.Single(sp.GetRequiredService<CrashRecoveryState>().Jobs, j => j.JobId == jobId);
        }
        finally
        {
            // The finally block cancels and awaits the background post-login work before the using
            // disposes the provider.
            await sp.GetRequiredService<IPostLoginInitializer>().CancelAndWaitAsync();
        }
    }

    [Fact]
    public async Task A_recorded_backend_crash_is_offered_once_sanitized_at_the_next_start()
    {
        using var sp = ServicesCoreTests.Services(s => s
            .Configure<FeedbackOptions>(o => o.CrashReportsDirectory = Path.Combine(data.Root, "crash-reports"))
            .AddSingleton<IPrivacySanitizer, PrivacySanitizer>()
            .AddSingleton<ICrashReportService, CrashReportService>()
            .AddSingleton<IFeedbackSettingsStore, SettingsFeedbackStore>()
            .AddSingleton<PendingCrashPromptService>());
        // As Program's unhandled-exception hook records it.
        sp.GetRequiredService<ICrashReportService>().RecordBackendCrash(
            new InvalidOperationException("Index write failed for bob@contoso.com"), "AppDomain.UnhandledException");
        var prompts = sp.GetRequiredService<PendingCrashPromptService>();

        var prompt = await prompts.GetUnacknowledgedAsync(CancellationToken.None);

        Assert.NotNull(prompt);
        Assert.Equal((typeof(InvalidOperationException).FullName, "backend"), (prompt.Summary.ExceptionType, prompt.Summary.FeatureArea));
        // The address in the exception message must not survive sanitizing.
        Assert.DoesNotContain("bob@contoso.com", prompt.Summary.MessageSanitized);
        await prompts.AcknowledgeAsync(prompt, PendingCrashPromptOutcome.SavedLocally, CancellationToken.None);
        // After acknowledgement the crash is not offered again.
        Assert.Null(await prompts.GetUnacknowledgedAsync(CancellationToken.None));
    }

    /// <summary>The window's state that the tenant session projects into, as Program registers it.</summary>
    private static void Shell(IServiceCollection s)
    {
        s.AddSingleton<AppState>().AddSingleton<SelectionState>().AddSingleton<WorkspaceRequestCoordinator>();
        s.AddSingleton<WorkspaceBrowseSnapshotCache>().AddSingleton<WorkspaceStore>();
        s.AddSingleton<FileManagerWorkspaceSessionRepository>();
        // The interface resolves the concrete singleton, so both registrations share one instance.
        // The same applies to the site group repository below.
        s.AddSingleton<IFileManagerWorkspaceSessionRepository>(sp => sp.GetRequiredService<FileManagerWorkspaceSessionRepository>());
        s.AddSingleton<IFileManagerWorkspaceSessionStore, FileManagerWorkspaceSessionStore>();
        s.AddSingleton<SiteGroupRepository>().AddSingleton<ISiteGroupRepository>(sp => sp.GetRequiredService<SiteGroupRepository>());
        s.AddSingleton<ISiteGroupService, SiteGroupService>().AddSingleton<SiteGroupsState>();
        s.AddSingleton<BrowseStatsState>().AddSingleton<SearchState>().AddSingleton<UploadProgressState>().AddSingleton<JobsState>();
        // Replace swaps out whatever IOrphanRecoverySink the base services register. Orphaned jobs
        // found at sign-in then go into the same CrashRecoveryState singleton the test reads.
        s.AddSingleton<CrashRecoveryState>().Replace(ServiceDescriptor.Singleton<IOrphanRecoverySink>(sp => sp.GetRequiredService<CrashRecoveryState>()));
        s.AddSingleton<IDisplayTimeService, DisplayTimeService>().AddSingleton<TenantSessionCoordinator>();
    }
}
