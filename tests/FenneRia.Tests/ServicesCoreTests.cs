using Azure.Identity;
using FenneRia.Integration.Graph;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Licensing.Common;
using FenneRia.Persistence.Configuration;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Accessibility;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Messaging;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Protect;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Part 012's first slice through the services as Program.ConfigureServices registers them, with
/// a temporary data root and the Microsoft 365 stand-in's tenant configured as the service account.
/// </summary>
[Collection(nameof(TempDataRoot))]
public sealed class ServicesCoreTests(TempDataRoot data, StandInFixture _) : IClassFixture<StandInFixture>
{
    internal const string ClientId = "4b9f6c2d-8e1a-4d7b-9c3e-5a6f7b8c9d0e";

    /// <summary>
    /// Each call builds a fresh container, so singletons such as AuthService are not shared between
    /// tests.
    /// </summary>
    internal static ServiceProvider Services(Action<IServiceCollection>? more = null)
    {
        // The shipped settings: the service account in "Graph", no licence host.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Graph:TenantId"] = StandInFixture.TenantId, ["Graph:ClientId"] = ClientId,
            ["Graph:ServiceAccountUsername"] = StandInFixture.User, ["Graph:ServiceAccountPassword"] = StandInFixture.Password,
        }).Build();
        // IConfiguration is registered so that services reading settings see the same in-memory
        // values bound below.
        var s = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(config);
        s.AddHttpClient();
        s.Configure<GraphOptions>(config.GetSection("Graph"));
        // The concrete type is registered once and the interface forwards to it. Both therefore
        // resolve to one instance, and the other forwarding pairs below follow the same rule.
        s.AddSingleton<CredentialStore>().AddSingleton<ICredentialStore>(sp => sp.GetRequiredService<CredentialStore>());
        s.AddSingleton<ITenantProfileStore, TenantProfileStore>();
        // This one AuthService instance also serves as IAuthService, IGraphAccessTokenProvider,
        // IGraphClientFactory and IResourceScopedTokenProvider.
        s.AddSingleton(sp => new AuthService(sp.GetRequiredService<IOptions<GraphOptions>>(), sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<ICredentialStore>(), sp.GetRequiredService<ISettingsService>(),
            sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ITenantProfileStore>()));
        s.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());
        s.AddOptions<CacheOptions>().Bind(config.GetSection("Cache"));
        s.AddSingleton<DbConnectionFactory>().AddSingleton<ISettingsRepository, SettingsRepository>();
        // The log level controller is the local LogLevel class below.
        s.AddSingleton<ILogLevelController, LogLevel>().AddSingleton<ISessionSettings, SessionSettings>().AddSingleton<ISettingsService, SettingsService>();
        s.Configure<FenneRiaLicensingOptions>(config.GetSection("FenneRiaLicensing"));
        s.AddSingleton<LicenseRepository>().AddSingleton<ILicenseResponseVerifier, EcdsaResponseVerifier>();
        s.AddSingleton<IInstallationIdProvider, InstallationIdProvider>();
        s.AddHttpClient<ILicenseProvider, FenneRiaLicenseProvider>();
        s.AddSingleton<LicenseService>().AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        s.AddSingleton<IJobRepository, JobRepository>().AddSingleton<ISiteRepository, SiteRepository>();
        s.AddSingleton<IDriveIndexRepository, DriveIndexRepository>().AddSingleton<IAnalysisRepository, AnalysisRepository>();
        s.AddSingleton<IAuditLogRepository, AuditLogRepository>().AddSingleton<IUserRepository, UserRepository>();
        s.AddSingleton<IUserService, UserService>().AddSingleton<MessagingService>();
        s.AddSingleton<FenneRia.Messaging.IMessagingService>(sp => sp.GetRequiredService<MessagingService>());
        // GetService yields null for unregistered services, so JobService still builds without
        // them. The provider itself is passed as the last argument.
        s.AddSingleton<IJobService>(sp => new JobService(sp.GetRequiredService<IJobRepository>(), sp.GetRequiredService<ISiteRepository>(),
            sp.GetRequiredService<IDriveIndexRepository>(), sp.GetRequiredService<FenneRia.Messaging.IMessagingService>(),
            sp.GetRequiredService<ILogger<JobService>>(), sp.GetService<IUserService>(), sp.GetService<ISettingsService>(), null, sp));
        s.Configure<RetentionOptions>(config.GetSection("Retention")).AddSingleton<DataRetentionService>();
        s.AddSingleton<StartupRecoveryService>().AddSingleton<IOrphanRecoverySink, NoOrphans>();
        s.AddSingleton<PostLoginInitializer>().AddSingleton<IPostLoginInitializer>(sp => sp.GetRequiredService<PostLoginInitializer>());
        // The jobs slice: Graph reads, scan, analysis, export and the scan dispatcher.
        s.AddSingleton<IGraphAccessTokenProvider>(sp => sp.GetRequiredService<AuthService>()).AddSingleton<IGraphClientFactory>(sp => sp.GetRequiredService<AuthService>());
        s.Configure<PerformanceOptions>(config.GetSection("Performance")).AddSingleton<IPerformanceOptionsProvider, PerformanceOptionsProvider>();
        s.AddHttpClient("GraphBrowseNav");
        s.AddHttpClient("GraphBrowseBulk");
        s.AddSingleton<GraphBrowsingService>().AddSingleton<IGraphBrowsingService>(sp => sp.GetRequiredService<GraphBrowsingService>());
        s.AddSingleton<IRecycleBinSnapshotRepository, RecycleBinSnapshotRepository>().AddSingleton<ISitesService, SitesService>();
        s.AddSingleton<IAnalyticsAggregatesRepository, AnalyticsAggregatesRepository>();
        s.AddSingleton(sp => new AnalysisService(sp.GetRequiredService<IAnalysisRepository>(), sp.GetRequiredService<IAnalyticsAggregatesRepository>(),
            sp.GetRequiredService<ILogger<AnalysisService>>(), sp.GetRequiredService<ISettingsService>(), sp.GetRequiredService<IJobService>()));
        s.AddSingleton<IAnalysisService>(sp => sp.GetRequiredService<AnalysisService>());
        s.AddSingleton<ScanExecutionService>().AddSingleton<IScanExecutionService>(sp => sp.GetRequiredService<ScanExecutionService>());
        // There are three IJobFactory registrations. IEnumerable<IJobFactory> resolves all three
        // in this order, while a single IJobFactory resolves to the last.
        s.AddSingleton<IJobFactory, ScanJobFactory>().AddSingleton<IJobFactory, ExportJobFactory>().AddSingleton<IJobFactory, AnalysisRecoveryJobFactory>();
        s.AddSingleton<IExportService, ExportService>();
        s.AddSingleton<SiteScanService>().AddSingleton<ISiteScanService>(sp => sp.GetRequiredService<SiteScanService>());
        s.AddSingleton<IResourceScopedTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        s.AddHttpClient<IPermissionSource, SearchPermissionSource>();
        s.AddSingleton<IPermissionAcquisitionService, PermissionAcquisitionService>().AddSingleton<IPermissionGrantRepository, PermissionGrantRepository>();
        s.AddSingleton<IExposureFindingRepository, ExposureFindingRepository>().AddSingleton<IExceptionRuleRepository, ExceptionRuleRepository>();
        s.AddSingleton<IExposureAnalysisService, ExposureAnalysisService>();
        // This runs after all defaults, so a caller's registration of the same service wins when
        // resolved singly.
        more?.Invoke(s);
        return s.BuildServiceProvider();
    }

    [Fact]
    public async Task A_service_account_sign_in_makes_the_tenant_current_and_post_login_builds_its_database()
    {
        using var sp = Services();
        var auth = sp.GetRequiredService<IAuthService>();

        // Preparing alone makes no tenant current, as the wrong-password test shows. Activating
        // the prepared session does.
        auth.ActivatePreparedSession(await auth.PrepareServiceAccountLoginAsync(
            StandInFixture.TenantId, ClientId, "", StandInFixture.User, StandInFixture.Password, CancellationToken.None));
        // This creates the tenant database under the data root, at tenants/<tenant id>.
        sp.GetRequiredService<IPostLoginInitializer>().InitializeTenantRequired(auth.CurrentTenant!.TenantId);

        Assert.Equal((StandInFixture.TenantId, TenantAuthKind.ServiceAccount, AuthMode.ServiceAccount),
            (auth.CurrentTenant.TenantId, auth.CurrentTenant.AuthKind, auth.CurrentMode));
        Assert.NotEmpty(await sp.GetRequiredService<AuthService>().GetTokenAsync());
        Assert.True(File.Exists(Path.Combine(data.Root, "tenants", StandInFixture.TenantId, DbConnectionFactory.TenantDbFileName)));
    }

    [Fact]
    public async Task A_wrong_password_is_refused_and_no_tenant_is_current()
    {
        using var sp = Services();
        var auth = sp.GetRequiredService<IAuthService>();

        await Assert.ThrowsAsync<AuthenticationFailedException>(() => auth.PrepareServiceAccountLoginAsync(
            StandInFixture.TenantId, ClientId, "", StandInFixture.User, "wrong", CancellationToken.None));

        // A failed prepare leaves the sign-in state untouched.
        Assert.Null(auth.CurrentTenant);
        Assert.Equal(AuthMode.None, auth.CurrentMode);
    }

    [Fact]
    public async Task A_licence_activation_is_refused_and_the_licence_stays_free()
    {
        using var sp = Services();
        var licence = sp.GetRequiredService<ILicenseService>();

        // No licensing section is configured, so the activation is refused and the state stays
        // Free with an error message.
        var state = await licence.ActivateAsync("PRO-0000-0000-0000");

        Assert.Equal((LicenseStatus.Free, LicenseTier.Free), (state.Status, state.Tier));
        Assert.NotNull(state.ErrorMessage);
        // A refused activation stores no licence state.
        Assert.Null(sp.GetRequiredService<LicenseRepository>().GetLicenseState());
        Assert.False(licence.IsFeatureAllowed(FeatureGate.DeepCleanup));
        // Features can also be checked by string key, and the Free tier refuses this one.
        Assert.False(licence.IsFeatureAllowed("parallel-site-index"));
        Assert.Throws<LicenseRequiredException>(() => licence.EnsureFeature(FeatureGate.SyncBidirectional));
        // The Free tier still allows Pdf.
        Assert.True(licence.IsFeatureAllowed(FeatureGate.Pdf));
    }

    [Fact]
    public async Task An_installation_setting_survives_a_new_settings_service()
    {
        // The first provider is disposed, so the second can only see the value if it was written
        // to storage under the data root.
        using (var first = Services())
            first.GetRequiredService<ISettingsService>().SetInstallation("connectMcpEnabled", "false");

        using var second = Services();
        var settings = second.GetRequiredService<ISettingsService>();
        // The read happens after warming, so the stored "false" wins over the default true.
        await settings.WarmInstallationAsync();

        Assert.False(settings.GetInstallationBool("connectMcpEnabled", true));
    }

    private sealed class LogLevel : ILogLevelController
    {
        public string CurrentLevel { get; private set; } = "Information";
        public void SetLevel(string level) => CurrentLevel = level;
    }

    /// <summary>The crash-recovery dialog's side (part 004); nothing is orphaned in a new tenant.</summary>
    private sealed class NoOrphans : IOrphanRecoverySink
    {
        /// <summary>
        /// New tenants have no orphaned jobs, so the list is dropped.
        /// </summary>
        public void Publish(IReadOnlyList<RecoveredJobInfo> jobs) { }
    }
}
